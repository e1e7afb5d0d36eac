/*
 * Fills a fresh campaign: two clans, five heroes and one troop template for each culture and rank.
 * Every body comes from Body with a fixed seed, so each new campaign looks the same. Characters
 * are registered with the object manager, where commands later find them by id, and heroes are
 * also added to the campaign. GameHost calls Populate once per campaign, after the Campaign exists
 * and before the module's OnGameStart.
 */
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace RenbeVo.Host
{
    /// <summary>
    /// The small campaign the host plays: the player's clan (one of its heroes still a child), a
    /// hero of another clan, and 36 troop templates with appearance ranges.
    /// </summary>
    internal static class Sandbox
    {
        private static readonly string[] Cultures = { "northern", "southern", "eastern", "western", "highland", "sylvan" };
        private static readonly string[] Ranks = { "recruit", "footman", "archer", "spearman", "horseman", "veteran" };

        internal static void Populate(Campaign campaign)
        {
            var objects = MBObjectManager.Instance;
            var player = new Clan(new TextObject("Stonehall"));
            var rival = new Clan(new TextObject("Ravenmoor"));
            campaign.PlayerClan = player;
            // Each hero gets its own seed, 1 to 5, so no two share a face. At 12, Tobin is the one
            // below the adult age.
            campaign.MainHero = AddHero(campaign, objects, "main_hero", "Aldric", player, false, 25f, 1);
            AddHero(campaign, objects, "hero_maren", "Maren", player, true, 22f, 2);
            AddHero(campaign, objects, "hero_osric", "Osric", player, false, 47f, 3);
            AddHero(campaign, objects, "hero_tobin", "Tobin", player, false, 12f, 4);
            AddHero(campaign, objects, "hero_ysolde", "Ysolde", rival, true, 31f, 5);
            // Each template uses seed for its minimum body and seed + 1 for its maximum. The seed
            // then steps by 2, so the first template gets 100 and 101 and the thirty-sixth gets
            // 170 and 171.
            int seed = 100;
            foreach (string culture in Cultures)
                foreach (string rank in Ranks)
                {
                    // Only the sylvan culture gives race 1 and female templates. All others are
                    // race 0 and male.
                    bool sylvan = culture == "sylvan";
                    // Veterans get the "short" hair tag and recruits the "stubble" beard tag.
                    // Every other tag is empty.
                    var range = new MBBodyProperty { HairTags = rank == "veteran" ? "short" : "", BeardTags = rank == "recruit" ? "stubble" : "" };
                    // The range runs from a body aged 20 with weight and build 0.3 to one aged 35
                    // with both at 0.7.
                    range.Init(Body(seed, sylvan ? 1 : 0, sylvan, 20f, .3f, .3f), Body(seed + 1, sylvan ? 1 : 0, sylvan, 35f, .7f, .7f));
                    // Ids join culture and rank, such as "highland_archer", with the name
                    // "Highland Archer".
                    var troop = new CharacterObject(culture + "_" + rank, new TextObject(Title(culture) + " " + Title(rank)), range) { Race = sylvan ? 1 : 0, IsFemale = sylvan };
                    objects.RegisterObject(troop);
                    seed += 2;
                }
        }

        /// <summary>
        /// Upper-cases only the first letter: "sylvan" becomes "Sylvan".
        /// </summary>
        private static string Title(string word) { return char.ToUpperInvariant(word[0]) + word.Substring(1); }

        private static Hero AddHero(Campaign campaign, MBObjectManager objects, string id, string first, Clan clan, bool female, float age, int seed)
        {
            // Heroes are all race 0, with weight and build 0.5. Only the seed, sex and age differ.
            BodyProperties body = Body(seed, 0, female, age, .5f, .5f);
            var character = new CharacterObject(id, new TextObject(first), new MBBodyProperty()) { IsFemale = female };
            var hero = new Hero(character, new TextObject(first), new TextObject(first + " " + clan.Name), clan)
            {
                StaticBodyProperties = body.StaticProperties, Weight = body.Weight, Build = body.Build
            };
            // The birthday is placed the hero's age before the current time, so Age reads back
            // that age. At hour 0, age 25 gives a birthday 25 years in the past.
            hero.SetBirthDay(CampaignTime.YearsFromNow(-age));
            objects.RegisterObject(character);
            campaign.AddHero(hero);
            return hero;
        }

        /// <summary>A body whose picks are valid for its race, sex and age, the same for the same seed.</summary>
        internal static BodyProperties Body(int seed, int race, bool female, float age, float weight, float build)
        {
            var random = new Random(seed);
            int hair = 0, beard = 0, texture = 0, teeth = 0, tattoo = 0, voice = 0, eyebrow = 0;
            float scale = 0f;
            // Fills in how many hair, beard, texture, teeth, tattoo, voice and eyebrow choices
            // exist for this race, sex and whole-year age. Each pick below stays under its count.
            MBBodyProperties.GetParamsMax(race, female ? 1 : 0, (int)age, ref hair, ref beard, ref texture, ref teeth, ref tattoo, ref voice, ref eyebrow, ref scale);
            FaceGenerationParams p = FaceGenerationParams.Create();
            p.CurrentRace = race;
            p.CurrentGender = female ? 1 : 0;
            p.CurrentAge = age;
            p.CurrentWeight = weight;
            p.CurrentBuild = build;
            p.CurrentHair = random.Next(hair);
            // When no beard exists, 0 is used and no random draw is taken.
            p.CurrentBeard = beard == 0 ? 0 : random.Next(beard);
            p.CurrentFaceTexture = random.Next(texture);
            p.CurrentMouthTexture = random.Next(teeth);
            p.CurrentFaceTattoo = random.Next(tattoo);
            p.CurrentVoice = random.Next(voice);
            p.CurrentEyebrow = random.Next(eyebrow);
            // Each offset takes one of 64 steps from 0 to 1: 0/63 is 0 and 63/63 is 1.
            p.CurrentSkinColorOffset = random.Next(64) / 63f;
            p.CurrentHairColorOffset = random.Next(64) / 63f;
            p.CurrentEyeColorOffset = random.Next(64) / 63f;
            p.HeightMultiplier = random.Next(64) / 63f;
            p.VoicePitch = random.Next(64) / 63f;
            // Every key weight takes one of 16 steps from 0 to 1, one draw per weight in the
            // array.
            p.KeyWeights = Enumerable.Range(0, p.KeyWeights.Length).Select(_ => random.Next(16) / 15f).ToArray();
            var body = default(BodyProperties);
            // Turns the chosen parameters into the body's numeric keys, written into body through
            // the ref.
            MBBodyProperties.ProduceNumericKeyWithParams(p, false, false, ref body);
            return body;
        }
    }
}
