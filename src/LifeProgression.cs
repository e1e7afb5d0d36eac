/*
 * Controls hero aging and body shape in a campaign through StudioStore entries keyed by character
 * StringId, with the key "$options" holding campaign-wide settings. Per-hero and campaign-wide age
 * pauses work by resetting each hero's birthday to "now minus a remembered age". This happens on
 * daily ticks, on hourly ticks while the global pause is on, on session launch, and in a prefix
 * before the native aging tick. StudioAgeModel replaces the age-stage thresholds with stored
 * values clamped into chronological order. StudioOptions builds the menus that toggle these
 * settings. The remaining classes keep a preview preference in a file shared by all campaigns,
 * skip coming-of-age handlers for a protected player, and feed a tableau's female flag into skin
 * generation.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;

namespace DRADATO.CharacterStudio
{
    /// <summary>
    /// Serializes nothing itself; all of its state comes from StudioStore.
    /// </summary>
    public sealed class Life : CampaignBehaviorBase
    {
        /// <summary>
        /// Any stored value other than "1" reads as false. The fallback is encoded as "1" or "0",
        /// so it is used as stored text when the entry is missing.
        /// </summary>
        public static bool Flag(string id, string key, bool fallback = false)
        {
            return StudioStore.Get(id, key, fallback ? "1" : "0") == "1";
        }

        /// <summary>
        /// Missing entries (null default), unparsable text, NaN and infinities all return the
        /// fallback. Parsing uses the invariant culture.
        /// </summary>
        public static float Number(string id, string key, float fallback)
        {
            float value;
            return float.TryParse(StudioStore.Get(id, key, null), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                !float.IsNaN(value) && !float.IsInfinity(value) ? value : fallback;
        }

        public static bool CampaignAgePaused { get { return Flag("$options", "freezeAllAges"); } }

        /// <summary>
        /// Snapshots age, weight and build with "R" formatting so they restore exactly. The
        /// campaign-wide age is refreshed only while the global pause is on.
        /// </summary>
        public static void Remember(Hero hero)
        {
            if (hero == null) return;
            string id = hero.CharacterObject.StringId;
            StudioStore.Set(id, "life.age", hero.Age.ToString("R", CultureInfo.InvariantCulture));
            StudioStore.Set(id, "life.weight", hero.Weight.ToString("R", CultureInfo.InvariantCulture));
            StudioStore.Set(id, "life.build", hero.Build.ToString("R", CultureInfo.InvariantCulture));
            if (CampaignAgePaused) RememberCampaignAge(hero);
        }

        private static void RememberCampaignAge(Hero hero)
        {
            if (hero != null) StudioStore.Set(hero.CharacterObject.StringId, "life.globalAge", hero.Age.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Turning the pause on records every living hero's current age, so freezing starts from
        /// that moment. Turning it off deletes every life.globalAge entry. The ids are collected
        /// first so the store is not modified while it is being enumerated.
        /// </summary>
        public static void SetCampaignAgePaused(bool paused)
        {
            StudioStore.Set("$options", "freezeAllAges", paused ? "1" : "0");
            if (paused)
            {
                foreach (Hero hero in Hero.AllAliveHeroes) RememberCampaignAge(hero);
                return;
            }
            var ids = new List<string>();
            foreach (var entry in StudioStore.Enumerate()) if (entry.Key == "life.globalAge") ids.Add(entry.Id);
            foreach (var id in ids) StudioStore.Remove(id, "life.globalAge");
        }

        /// <summary>
        /// When no life.keepBody entry exists, the default follows whether the hero's "morph" entry
        /// is "1".
        /// </summary>
        public static bool KeepBody(Hero hero)
        {
            return hero != null && Flag(hero.CharacterObject.StringId, "life.keepBody", StudioStore.Get(hero.CharacterObject.StringId, "morph") == "1");
        }

        private static void Apply(Hero hero)
        {
            if (hero == null) return;
            string id = hero.CharacterObject.StringId;
            if (KeepBody(hero))
            {
                // The hero's current value is the fallback, so a missing snapshot leaves weight
                // and build unchanged. Stored values are clamped to 0..1.
                hero.Weight = Math.Max(0, Math.Min(1, Number(id, "life.weight", hero.Weight)));
                hero.Build = Math.Max(0, Math.Min(1, Number(id, "life.build", hero.Build)));
            }
            ApplyAge(hero);
        }

        /// <summary>
        /// Moving the birthday back by the remembered age makes Age read that value again. For
        /// example, a remembered 25.5 sets the birthday 25.5 years ago. The per-hero freeze runs
        /// second, so its life.age wins when both pauses apply.
        /// </summary>
        private static void ApplyAge(Hero hero)
        {
            if (hero == null) return;
            string id = hero.CharacterObject.StringId;
            if (CampaignAgePaused)
            {
                // A hero with no global entry, such as one born after the pause began, has its
                // current age recorded first.
                if (StudioStore.Get(id, "life.globalAge") == null) RememberCampaignAge(hero);
                hero.SetBirthDay(CampaignTime.YearsFromNow(-Number(id, "life.globalAge", hero.Age)));
            }
            if (Flag(id, "life.freezeAge"))
                hero.SetBirthDay(CampaignTime.YearsFromNow(-Number(id, "life.age", hero.Age)));
        }

        [HarmonyPatch(typeof(DynamicBodyCampaignBehavior), "DailyTick")]
        private static class KeepPlayerBody
        {
            /// <summary>
            /// Returning false skips the native DailyTick entirely whenever the main hero's body is
            /// kept.
            /// </summary>
            private static bool Prefix() { return !KeepBody(Hero.MainHero); }
        }

        [HarmonyPatch(typeof(AgingCampaignBehavior), "DailyTickHero")]
        private static class ApplyAgeBeforeNativeTick
        {
            /// <summary>
            /// Restores the frozen age before the native tick for that hero runs.
            /// </summary>
            private static void Prefix(Hero hero) { ApplyAge(hero); }
        }

        public override void RegisterEvents()
        {
            CampaignEvents.DailyTickHeroEvent.AddNonSerializedListener(this, Apply);
            // Reapplies frozen ages every hour while the global pause is on, which limits drift
            // between daily ticks.
            CampaignEvents.HourlyTickEvent.AddNonSerializedListener(this, delegate {
                if (!CampaignAgePaused) return;
                foreach (Hero hero in Hero.AllAliveHeroes) ApplyAge(hero);
            });
            CampaignEvents.OnCharacterCreationIsOverEvent.AddNonSerializedListener(this, FinishCreation);
            // Reapplies stored ages and bodies to every living hero when a session launches.
            CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, delegate(CampaignGameStarter starter) {
                foreach (Hero hero in Hero.AllAliveHeroes) Apply(hero);
            });
        }

        public override void SyncData(IDataStore dataStore) { }

        private static void FinishCreation(int index)
        {
            // Acts only for index 1 with a main hero. A creation.age entry is applied once and
            // removed, then Remember snapshots the resulting age and body.
            if (index != 1 || Hero.MainHero == null) return;
            string id = Hero.MainHero.CharacterObject.StringId;
            if (StudioStore.Get(id, "creation.age") != null)
            {
                Hero.MainHero.SetBirthDay(CampaignTime.YearsFromNow(-Number(id, "creation.age", Hero.MainHero.Age)));
                StudioStore.Remove(id, "creation.age");
                Remember(Hero.MainHero);
            }
        }
    }

    public sealed class StudioAgeModel : AgeModel
    {
        /// <summary>
        /// Returns the base value unless custom ages are on. Otherwise the stored number is
        /// truncated and clamped: 12.9 becomes 12, and with child at 8 a teen value of 5 is raised
        /// to 9. Each stage's minimum is the previous stage plus one, which keeps the stages
        /// strictly increasing.
        /// </summary>
        private int Stage(string key, int fallback, int minimum, int maximum)
        {
            if (!Life.Flag("$options", "customAge")) return fallback;
            return Math.Max(minimum, Math.Min(maximum, (int)Life.Number("$options", key, fallback)));
        }
        public override int BecomeInfantAge { get { return Stage("infant", BaseModel.BecomeInfantAge, 1, 3); } }
        public override int BecomeChildAge { get { return Stage("child", BaseModel.BecomeChildAge, BecomeInfantAge + 1, 10); } }
        public override int BecomeTeenagerAge { get { return Stage("teen", BaseModel.BecomeTeenagerAge, BecomeChildAge + 1, 17); } }
        public override int HeroComesOfAge { get { return Stage("adult", BaseModel.HeroComesOfAge, BecomeTeenagerAge + 1, 30); } }
        public override int BecomeOldAge { get { return Stage("old", BaseModel.BecomeOldAge, HeroComesOfAge + 1, 100); } }
        /// <summary>
        /// Middle adulthood may equal the adult or old age, since both bounds here are inclusive.
        /// </summary>
        public override int MiddleAdultHoodAge { get {
            if (!Life.Flag("$options", "customAge")) return BaseModel.MiddleAdultHoodAge;
            return Math.Max(HeroComesOfAge, Math.Min(BecomeOldAge, Stage("middle", BaseModel.MiddleAdultHoodAge, HeroComesOfAge, BecomeOldAge)));
        } }
        public override int MaxAge { get { return Stage("maximum", BaseModel.MaxAge, BecomeOldAge + 1, 128); } }
        public override void GetAgeLimitForLocation(CharacterObject character, out int minimumAge, out int maximumAge, string additionalTags = "")
        {
            // Location age limits are always taken from the base model.
            BaseModel.GetAgeLimitForLocation(character, out minimumAge, out maximumAge, additionalTags);
        }
    }

    public static class StudioOptions
    {
        private static InquiryElement Option(string title, Action action)
        {
            return new InquiryElement(action, title, null);
        }

        /// <summary>
        /// Single-choice menu. Each option's Identifier is the action invoked on accept. The flag
        /// only switches the description text.
        /// </summary>
        private static void Choose(string title, List<InquiryElement> options, bool includesViewOption = false)
        {
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                title, includesViewOption ? "Campaign options stay with this save. The save-preview correction applies to every campaign." : "Changes are stored with this campaign.", options, true, 1, 1, "Select", "Close",
                list => ((Action)list[0].Identifier)(), null, "", false));
        }

        /// <summary>
        /// Each toggle changes its setting and then calls Show again, so the menu reopens with
        /// refreshed labels. Current ages are read from the active age model.
        /// </summary>
        public static void Show()
        {
            AgeModel age = Campaign.Current.Models.AgeModel;
            var options = new List<InquiryElement>
            {
                Option("Pause aging for every hero: " + (Life.CampaignAgePaused ? "On" : "Off"), delegate { Life.SetCampaignAgePaused(!Life.CampaignAgePaused); Show(); }),
                Option("Protect player on coming of age: " + (Life.Flag("$options", "protectPlayerAge") ? "On" : "Off"), delegate { StudioStore.Set("$options", "protectPlayerAge", Life.Flag("$options", "protectPlayerAge") ? "0" : "1"); Show(); }),
                Option("Correct young female save previews: " + (StudioViewOptions.CorrectSex ? "On" : "Off") + " (all campaigns)", delegate { StudioViewOptions.SetCorrectSex(!StudioViewOptions.CorrectSex); Show(); }),
                Option("Custom age stages: " + (Life.Flag("$options", "customAge") ? "On" : "Off"), delegate { StudioStore.Set("$options", "customAge", Life.Flag("$options", "customAge") ? "0" : "1"); Show(); })
            };
            // These fixed ranges only validate input. StudioAgeModel clamps again against
            // neighbouring stages when reading, so a child age of 2 with an infant age of 3 reads
            // as 4.
            Add(options, "Infant age", "infant", age.BecomeInfantAge, 1, 3);
            Add(options, "Child age", "child", age.BecomeChildAge, 2, 10);
            Add(options, "Teenager age", "teen", age.BecomeTeenagerAge, 3, 17);
            Add(options, "Adulthood age", "adult", age.HeroComesOfAge, 4, 30);
            Add(options, "Middle adulthood age", "middle", age.MiddleAdultHoodAge, 5, 100);
            Add(options, "Older age", "old", age.BecomeOldAge, 6, 100);
            Add(options, "Maximum age", "maximum", age.MaxAge, 7, 128);
            // Removing the keys turns customAge off, since its flag defaults to false, so the base
            // model's stages apply again.
            options.Add(Option("Restore active campaign age stages", delegate {
                foreach (var key in new[] { "customAge", "infant", "child", "teen", "adult", "middle", "old", "maximum" }) StudioStore.Remove("$options", key);
                Show();
            }));
            Choose("Campaign appearance settings", options, true);
        }

        private static void Add(List<InquiryElement> list, string label, string key, int current, int min, int max)
        {
            // Accepts only whole numbers in min..max. Applying stores the raw text, turns custom
            // ages on and reopens the main menu.
            list.Add(Option(label + ": " + current, () => InformationManager.ShowTextInquiry(new TextInquiryData(
                label, "Enter an age between " + min + " and " + max + ". Stages remain in chronological order.",
                true, true, "Apply", "Cancel", text => { StudioStore.Set("$options", key, text); StudioStore.Set("$options", "customAge", "1"); Show(); },
                null, false, text => { int value; return Tuple.Create(int.TryParse(text, out value) && value >= min && value <= max, "Enter a whole age in range."); }, "", current.ToString()))));
        }

        public static void ShowCharacter(CharacterObject target)
        {
            // Only characters with a hero get this menu.
            if (target?.HeroObject == null) return;
            string id = target.StringId;
            Choose("Appearance progression: " + target.Name, new List<InquiryElement> {
                Option("Preserve weight and build: " + (Life.KeepBody(target.HeroObject) ? "On" : "Off"), delegate {
                    // Remember runs before the toggle, so enabling stores the hero's current age,
                    // weight and build as the values to keep. The new value inverts the effective
                    // state, including the morph fallback.
                    bool value = Life.KeepBody(target.HeroObject); Life.Remember(target.HeroObject); StudioStore.Set(id, "life.keepBody", value ? "0" : "1"); ShowCharacter(target); }),
                Option("Pause chronological aging: " + (Life.Flag(id, "life.freezeAge") ? "On" : "Off"), delegate {
                    bool value = Life.Flag(id, "life.freezeAge"); Life.Remember(target.HeroObject); StudioStore.Set(id, "life.freezeAge", value ? "0" : "1"); ShowCharacter(target); })
            }, false);
        }
    }

    /// <summary>
    /// Keeps the preview preference in an XML file under the user's documents folder, shared by all
    /// campaigns. It is cached after the first read.
    /// </summary>
    internal static class StudioViewOptions
    {
        private static bool? _correctSex;
        private static string FilePath
        {
            get
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Mount and Blade II Bannerlord", "Configs", "RenbeVo", "view.xml");
            }
        }

        internal static bool CorrectSex
        {
            get
            {
                if (_correctSex.HasValue) return _correctSex.Value;
                // The cache is set to true before reading. A missing file, unreadable file or bad
                // content therefore leaves the correction on, and the file is not read again.
                _correctSex = true;
                try
                {
                    if (System.IO.File.Exists(FilePath))
                    {
                        // DTDs are rejected, no external resolver is used, and documents over 4096
                        // characters fail, which is then handled by the catch block.
                        var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4096 };
                        using (var reader = System.Xml.XmlReader.Create(FilePath, settings))
                        {
                            var root = System.Xml.Linq.XElement.Load(reader);
                            bool value;
                            // A wrong root name or a missing or invalid correctSex attribute keeps
                            // the default.
                            if (root.Name == "CharacterStudioView" && bool.TryParse((string)root.Attribute("correctSex"), out value)) _correctSex = value;
                        }
                    }
                }
                catch (Exception exception)
                {
                    StudioLog.Error("Save-preview preference could not be read; the default correction remains enabled", exception);
                }
                return _correctSex.Value;
            }
        }

        internal static void SetCorrectSex(bool enabled)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
                // The file is written to a .tmp sibling and then swapped in whole with Replace, or
                // moved if no file exists yet. The cache changes only after success, so a failed
                // save keeps the old value.
                string temp = FilePath + ".tmp";
                System.IO.File.WriteAllText(temp, new System.Xml.Linq.XElement("CharacterStudioView",
                    new System.Xml.Linq.XAttribute("version", 1), new System.Xml.Linq.XAttribute("correctSex", enabled)).ToString());
                if (System.IO.File.Exists(FilePath)) System.IO.File.Replace(temp, FilePath, null);
                else System.IO.File.Move(temp, FilePath);
                _correctSex = enabled;
            }
            catch (Exception exception)
            {
                StudioLog.Error("Save-preview preference could not be saved", exception);
                InformationManager.DisplayMessage(new InformationMessage("Character Studio could not save the preview option. See the mod log for details."));
            }
        }
    }

    [HarmonyPatch]
    internal static class PlayerAgeProtection
    {
        /// <summary>
        /// Patches OnHeroComesOfAge(Hero) on each listed behavior. A type without that method is
        /// skipped.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (Type type in new[] { typeof(AgingCampaignBehavior), typeof(BannerCampaignBehavior), typeof(HeroSpawnCampaignBehavior), typeof(TeleportationCampaignBehavior) })
            {
                MethodInfo method = AccessTools.Method(type, "OnHeroComesOfAge", new[] { typeof(Hero) });
                if (method != null) yield return method;
            }
        }

        private static bool Prefix(Hero hero)
        {
            // Skips the original handler only for the human player while protectPlayerAge is on.
            return hero == null || !hero.IsHumanPlayerCharacter || !Life.Flag("$options", "protectPlayerAge");
        }
    }

    internal static class SavePreviewSex
    {
        /// <summary>
        /// Thread-static, so the override affects only the refreshing thread. Null means no
        /// override.
        /// </summary>
        [ThreadStatic] private static int? _gender;
        private static readonly System.Reflection.FieldInfo Female = AccessTools.Field(typeof(TaleWorlds.MountAndBlade.View.Tableaus.BasicCharacterTableau), "_isFemale");

        [HarmonyPatch(typeof(TaleWorlds.MountAndBlade.View.Tableaus.BasicCharacterTableau), "RefreshCharacterTableau")]
        private static class PreviewScope
        {
            private static void Prefix(TaleWorlds.MountAndBlade.View.Tableaus.BasicCharacterTableau __instance, out int? __state)
            {
                // The previous value is saved in __state so a nested refresh restores the outer
                // one. The Finalizer restores it even on exceptions and returns the exception
                // unchanged, so it still propagates.
                __state = _gender;
                int? gender = null;
                // A female tableau maps to 1 and a male one to 0. With the correction off or the
                // field missing, no override is set.
                if (StudioViewOptions.CorrectSex && Female != null) gender = (bool)Female.GetValue(__instance) ? 1 : 0;
                _gender = gender;
            }
            private static Exception Finalizer(Exception __exception, int? __state) { _gender = __state; return __exception; }
        }

        [HarmonyPatch(typeof(TaleWorlds.MountAndBlade.MBAgentVisuals), "FillEntityWithBodyMeshesWithoutAgentVisuals")]
        private static class SkinSex
        {
            private static void Prefix(ref TaleWorlds.MountAndBlade.SkinGenerationParams skinParams)
            {
                // Overrides the skin gender only while a refresh scope has set a value.
                if (_gender.HasValue) skinParams._gender = _gender.Value;
            }
        }
    }
}
