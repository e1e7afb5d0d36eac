/*
 * Tests of the appearance editor add-on, driven through Play, which runs text commands against a
 * game session and returns what they printed. Each test starts from Play.Fresh, opens the editor
 * from the F7 menu by numbered choices, edits rows with set, gender and race, and ends with call
 * ExecuteDone (apply) or call ExecuteCancel. It then checks the printed lines, the character that
 * show prints, whether the game state is disabled, and the add-on's entries in a save file. The
 * command sequences depend on the menu choice numbers and row numbers the add-on prints, so
 * renumbering a menu breaks every sequence built from EditMainHero and Troop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.InputSystem;
using TaleWorlds.MountAndBlade.View.Screens;
using TaleWorlds.MountAndBlade.ViewModelCollection.FaceGenerator;
using TaleWorlds.ScreenSystem;
using Xunit;

namespace RenbeVo.Tests
{
    public class AppearanceEditorTests
    {
        /// <summary>
        /// Press F7, then choice 1 and choice 1 again; the tests at the end of two tests show that
        /// this opens the studio screen on main_hero.
        /// </summary>
        private static readonly string[] EditMainHero = { "key F7", "1", "1" };
        /// <summary>
        /// What show main_hero prints for the main hero in a fresh session; a later show still
        /// containing it proves nothing was written to the hero.
        /// </summary>
        private const string MainHeroAsStarted = "race 0, male, age 25, weight 0.5, build 0.5, dirt 0";

        /// <summary>
        /// Opens the troop menu for id and picks an action: in these tests 1 edits the minimum
        /// body, 2 the maximum, 3 both ends at once and 9 imports the clipboard, while 8 (sent
        /// directly) copies the troop's preset.
        /// </summary>
        private static string[] Troop(string id, string action) { return new[] { "key F7", "4", id, "1", action }; }
        /// <summary>
        /// For example, With(EditMainHero, "rows", "call ExecuteCancel") gives the five commands
        /// key F7, 1, 1, rows, call ExecuteCancel.
        /// </summary>
        private static string[] With(string[] first, params string[] more) { return first.Concat(more).ToArray(); }
        /// <summary>
        /// The same body string that show prints after "body" and that a clipboard import accepts,
        /// so tests compare it as text.
        /// </summary>
        private static string HeroBody(string id) { return Play.Character(id).GetBodyProperties(Play.Character(id).Equipment).ToString(); }
        /// <summary>
        /// True while the studio is open; every close path below must make it false again.
        /// </summary>
        private static bool StateDisabled { get { return Game.Current.GameStateManager.ActiveStateDisabled; } }

        /// <summary>The add-on's saved entries of one character, read from a save file.</summary>
        private static Dictionary<string, string> Saved(string id)
        {
            // The "N" format gives 32 hex digits with no dashes, so each call writes its own file
            // and never reads an older save.
            string path = Path.Combine(Play.Home, "appearance-" + Guid.NewGuid().ToString("N") + ".xml");
            // Fails here if the save command did not run, rather than later with a missing-file
            // error.
            Assert.Contains("Saved to", Play.Run("save " + path));
            // The add-on's state is XML stored as the text of one value element; Single throws if
            // the key is missing or written twice.
            string state = XElement.Load(path).Elements("value").Single(v => (string)v.Attribute("key") == "dradato_cs_state_v1").Value;
            // ToDictionary throws on a repeated key, so an entry written twice for one id fails
            // the test.
            return XElement.Parse(state).Elements("entry").Where(e => (string)e.Attribute("id") == id).ToDictionary(e => (string)e.Attribute("key"), e => e.Value);
        }

        /// <summary>The studio screen opens on the hero, preset from its body, race and sex, with the game state disabled.</summary>
        [Fact]
        public void EditAppearanceOpensTheStudioScreenPresetFromTheHero()
        {
            // In the second menu, "2", "3" and so on pick another hero (2 is hero_maren, 3 is
            // hero_osric) and the final "1" opens the editor.
            string open = Play.Fresh("key F7", "2", "2", "1");
            Assert.Contains("[screen] StudioEditScreen open", open);
            // The very registered object, not a copy, must be the generator's character.
            Assert.Same(Play.Character("hero_maren"), Play.View.BodyGen.Character);
            Assert.True(StateDisabled);
            string rows = Play.Run("rows");
            // The header carries the preset sex and race; hero_maren gives gender 1, and gender 0
            // later turns it to male.
            Assert.StartsWith("gender 1, race 0,", rows);
            // Negative row numbers address life values (-19 age, -17 weight, -18 build, -104 dirt)
            // and positive ones morphs, as the set commands below use them.
            Assert.Contains("-19 Age = 22 ", rows);
            Assert.Contains("-17 Weight = 0.5 ", rows);
            // The preset body is the hero's body unchanged, compared as text.
            Assert.Equal(HeroBody("hero_maren"), Play.View.BodyGen.CurrentBodyProperties.ToString());
            // Exact equality, trailing newline included: no preview exists until the first tick.
            Assert.Equal("No preview is shown yet (tick first).\n", Play.Run("preview"));
            // After one tick the preview is built for the female hero.
            Assert.StartsWith("Preview: action set as_human_female_warrior, female skin", Play.Run("tick", "preview"));
            Assert.Contains("Gender 0.", Play.Run("gender 0"));
            Assert.Contains("Race 1.", Play.Run("race 1"));
            Assert.Contains("Weight = 0.8 ", Play.Run("set -17 0.8"));
            // Both the gender and race commands reach the staged edit.
            Assert.StartsWith("gender 0, race 1,", Play.Run("rows"));
            Assert.Contains("[screen] closed", Play.Run("call ExecuteCancel"));
            // Cancel closes the screen and releases the game state.
            Assert.False(StateDisabled);
        }

        /// <summary>Apply writes the edit, its undo and life values, marks the morph edited, closes and announces.</summary>
        [Fact]
        public void ApplyWritesTheEditOntoTheHeroAndAnnouncesIt()
        {
            Play.Fresh();
            string before = HeroBody("main_hero");
            // Sets age 40, weight 0.8, build 0.2, morph 70 to 0.9, dirt 0.6, female and race 1
            // before applying.
            string applied = Play.Run(With(EditMainHero, "set -19 40", "set -17 0.8", "set -18 0.2", "set 70 0.9", "set -104 0.6", "gender 1", "race 1", "call ExecuteDone"));
            // One Contains over three lines pins their order: the campaign event, then the
            // message, then the close.
            Assert.Contains("[campaign] The player's appearance changed.\n[message] [DRADATO] Appearance saved for Aldric Stonehall.\n[screen] closed", applied);
            Assert.False(StateDisabled);
            string shown = Play.Run("show main_hero");
            Assert.Contains("race 1, female, age 40, weight 0.8, build 0.2, dirt 0.6", shown);
            // Morph 70 reads back as 0.9333 rather than 0.9 when the editor reopens; the test
            // fixes that stored value.
            Assert.Contains("dradato_cs_chest_d = 0.9333 ", Play.Run(With(EditMainHero, "rows", "call ExecuteCancel")));
            var saved = Saved("main_hero");
            // The undo entries keep the values before the edit: the old body string, race 0, sex 0
            // and dirt 0.
            Assert.Equal(before, saved["edit.undo.body"]);
            Assert.Equal("0", saved["edit.undo.race"]);
            Assert.Equal("0", saved["edit.undo.sex"]);
            Assert.Equal("0", saved["edit.undo.dirt"]);
            Assert.Equal("0.6", saved["dirt"]);
            // The life entries store the applied age, weight and build as the texts 40, 0.8 and
            // 0.2.
            Assert.Equal(new[] { "40", "0.8", "0.2" }, new[] { saved["life.age"], saved["life.weight"], saved["life.build"] });
        }

        /// <summary>Only the main hero's change is announced to the campaign.</summary>
        [Fact]
        public void ASecondHerosChangeIsNotAnnouncedToTheCampaign()
        {
            string applied = Play.Fresh("key F7", "2", "3", "1", "set -17 0.7", "call ExecuteDone");
            Assert.Contains("Appearance saved for Osric Stonehall.", applied);
            // hero_osric is not the main hero, so the message appears but no campaign line.
            Assert.DoesNotContain("[campaign]", applied);
            Assert.Contains("weight 0.7", Play.Run("show hero_osric"));
        }

        /// <summary>The native save is blocked while the studio owns the generator and works again once it closes.</summary>
        [Fact]
        public void TheNativeSaveIsBlockedOnlyWhileTheStudioOwnsTheGenerator()
        {
            Play.Fresh(With(EditMainHero, "set -17 0.9", "gender 1"));
            // The game's own save, called directly while the studio is open with weight 0.9 and
            // gender 1 staged.
            Play.View.BodyGen.SaveCurrentCharacter();
            // The hero is still as started, so that save wrote nothing.
            Assert.Contains(MainHeroAsStarted, Play.Run("show main_hero"));
            // Once the studio is cancelled, the same weight applied through the bodygen command
            // does reach the hero.
            Play.Run("call ExecuteCancel", "bodygen main_hero", "set -17 0.9", "call ExecuteDone");
            Assert.Contains("weight 0.9", Play.Run("show main_hero"));
        }

        /// <summary>Cancel, or a close from elsewhere, discards the staged edit and lets the game state go.</summary>
        [Fact]
        public void CancelOrAnyOtherCloseDiscardsTheEdit()
        {
            Play.Fresh();
            // A preset whose root carries race, sex and dirt around hero_osric's body; dirt 0.8
            // makes a leak visible later.
            string preset = "<DradatoAppearance version=\"1\" race=\"0\" female=\"false\" dirt=\"0.8\">" + HeroBody("hero_osric") + "</DradatoAppearance>";
            Input.SetClipboardText(preset);
            // Main hero choice 5 imports the clipboard and opens the studio.
            Assert.Contains("[screen] StudioEditScreen open", Play.Run("key F7", "1", "5"));
            Assert.Contains("-104 Face dirt: = 0.8 ", Play.Run("rows"));
            Assert.Contains("[screen] closed", Play.Run("call ExecuteCancel"));
            Assert.False(StateDisabled);
            Assert.Contains(MainHeroAsStarted, Play.Run("show main_hero"));
            // Choice 4 copies the hero's preset and clipboard prints it; dirt 0 shows the imported
            // 0.8 was not kept.
            Assert.Contains("dirt=\"0\"", Play.Run("key F7", "1", "4", "clipboard"));
            Input.SetClipboardText(preset);
            Play.Run("key F7", "1", "5");
            // Closes the screen from outside the view model, not through Cancel.
            ScreenManager.PopScreen();
            Assert.False(StateDisabled);
            Assert.Contains("dirt=\"0\"", Play.Run("key F7", "1", "4", "clipboard"));
            // The editor opens again, so nothing left from the popped screen blocks it.
            Assert.Contains("[screen] StudioEditScreen open", Play.Run(EditMainHero));
        }

        /// <summary>After an Apply, another Apply or Cancel neither saves again nor rolls back.</summary>
        [Fact]
        public void ASecondApplyOrCancelOnlyCloses()
        {
            Play.Fresh(With(EditMainHero, "set -17 0.8"));
            // Kept so that Done and Cancel can be called again after the screen has closed.
            FaceGenVM vm = Play.View.DataSource;
            Play.Run("call ExecuteDone");
            vm.ExecuteDone();
            vm.ExecuteCancel();
            string after = Play.Run("show main_hero");
            Assert.DoesNotContain("Appearance saved", after);
            Assert.DoesNotContain("[campaign]", after);
            // Weight 0.8 remains, so the later Cancel did not roll back the first Apply.
            Assert.Contains("weight 0.8", after);
        }

        /// <summary>A failure after the hero was written restores body, weight, build, sex, birthday, race and dirt.</summary>
        [Fact]
        public void AFailureWhileApplyingRestoresEveryValue()
        {
            Play.Fresh();
            string before = HeroBody("main_hero");
            Play.Run(With(EditMainHero, "set -19 40", "set -17 0.8", "set -18 0.2", "set 70 0.9", "set -104 0.6", "gender 1", "race 1"));
            // Throws when the player's body change is announced, which the test's summary places
            // after the hero was written.
            CampaignEvents.PlayerBodyPropertiesChangedEvent.AddNonSerializedListener(this, () => throw new InvalidOperationException("A listener failed."));
            string failed = Play.Run("call ExecuteDone");
            // The exception's own message ends the text shown to the player.
            Assert.Contains("[message] [DRADATO] The appearance could not be saved. The character has been restored. A listener failed.", failed);
            Assert.Contains("[screen] closed", failed);
            Assert.False(StateDisabled);
            string shown = Play.Run("show main_hero");
            Assert.Contains(MainHeroAsStarted, shown);
            // The body string matches the one taken before the edit, besides the summary line.
            Assert.Contains(before, shown);
            // The main hero menu offers no undo entry, so a failed apply leaves none; cancel
            // leaves the menu.
            Assert.DoesNotContain("Undo last appearance edit", Play.Run("key F7", "1", "cancel"));
        }

        /// <summary>Minimum, maximum and one-for-all edits rebuild the troop's range; only the last marks it uniform.</summary>
        [Fact]
        public void TroopEndsAreStoredAndRebuildTheRange()
        {
            Play.Fresh();
            string originalMax = Play.Character("northern_recruit").GetBodyPropertiesMax().ToString();
            Assert.Contains("Appearance saved for Northern Recruit.", Play.Run(With(Troop("northern_recruit", "1"), "set -17 0.1", "call ExecuteDone")));
            string shown = Play.Run("show northern_recruit");
            // Only the weight of the minimum changed; its age 20 and build 0.3 stay.
            Assert.Contains("min <BodyProperties version=\"4\" age=\"20\" weight=\"0.1\" build=\"0.3\"", shown);
            // Editing the minimum leaves the maximum's string untouched.
            Assert.Contains("max " + originalMax, shown);
            Play.Run(With(Troop("northern_recruit", "2"), "set -17 0.95", "call ExecuteDone"));
            shown = Play.Run("show northern_recruit");
            Assert.Contains("weight=\"0.1\" build=\"0.3\"", shown);
            // The maximum gets weight 0.95, keeping its age 35 and build 0.7.
            Assert.Contains("max <BodyProperties version=\"4\" age=\"35\" weight=\"0.95\" build=\"0.7\"", shown);
            // Editing the two ends separately does not mark the troop uniform.
            Assert.Contains("uniform=\"false\"", Play.Run("key F7", "4", "northern_recruit", "1", "8", "clipboard"));
            // Choice 3 writes one body, race 1 and female to both ends.
            Play.Run(With(Troop("northern_recruit", "3"), "set -17 0.4", "race 1", "gender 1", "call ExecuteDone"));
            CharacterObject troop = Play.Character("northern_recruit");
            string body = troop.GetBodyPropertiesMin().ToString();
            shown = Play.Run("show northern_recruit");
            Assert.Contains("race 1, female, age 20, weight 0.4, build 0.3", shown);
            Assert.Contains("min " + body + "\n  max " + body, shown);
            // With both ends equal, spawning gives exactly that one body.
            Assert.Equal(body + "\n", Play.Run("spawn northern_recruit 7"));
            Assert.Contains("uniform=\"true\"", Play.Run("key F7", "4", "northern_recruit", "1", "8", "clipboard"));
            Play.Run(With(Troop("northern_recruit", "2"), "set -17 0.6", "call ExecuteDone"));
            // A later edit of one end clears the uniform mark again.
            Assert.Contains("uniform=\"false\"", Play.Run("key F7", "4", "northern_recruit", "1", "8", "clipboard"));
        }

        /// <summary>Undo reopens the editor preset with the saved body, race, sex and dirt.</summary>
        [Fact]
        public void UndoReopensTheEditorWithTheSavedBody()
        {
            Play.Fresh();
            string before = HeroBody("main_hero");
            Play.Run(With(EditMainHero, "set -17 0.8", "set -104 0.6", "gender 1", "race 1", "call ExecuteDone"));
            string undo = Play.Run("key F7", "1", "6", "rows");
            Assert.Contains("[screen] StudioEditScreen open\ngender 0, race 0,", undo);
            Assert.Contains("-17 Weight = 0.5 ", undo);
            Assert.Contains("-104 Face dirt: = 0 ", undo);
            Assert.Contains("Appearance saved for Aldric Stonehall.", Play.Run("call ExecuteDone"));
            Assert.Contains(MainHeroAsStarted + "\n  first name Aldric, body " + before, Play.Run("show main_hero"));
        }

        /// <summary>A bare body edits a hero; a range preset, also on several lines, the minimum with its maximum and tags pending; a uniform one both ends.</summary>
        [Fact]
        public void ImportOpensTheEditorAsTheClipboardAsks()
        {
            Play.Fresh();
            // A bare body string with no preset root around it.
            Input.SetClipboardText(HeroBody("hero_osric"));
            // The editor opens on hero_osric's age 47.
            Assert.Contains("-19 Age = 47 ", Play.Run("key F7", "1", "5", "rows"));
            Play.Run("call ExecuteDone");
            Assert.Contains("race 0, male, age 47", Play.Run("show main_hero"));
            // Applying an unchanged import copies the body exactly.
            Assert.Equal(HeroBody("hero_osric"), HeroBody("main_hero"));

            CharacterObject footman = Play.Character("northern_footman");
            string min = footman.GetBodyPropertiesMin().ToString(), max = footman.GetBodyPropertiesMax().ToString();
            // Copies northern_footman's range preset to the clipboard.
            Play.Run("key F7", "4", "northern_footman", "1", "8");
            // Fills the hair tags and lets XElement.ToString indent the preset over several lines,
            // so the import must accept line breaks.
            Input.SetClipboardText(XElement.Parse(Input.GetClipboardText().Replace("<HairTags></HairTags>", "<HairTags>braids</HairTags>")).ToString());
            // A range preset opens the editor on its minimum, whose weight is 0.3.
            Assert.Contains("-17 Weight = 0.3 ", Play.Run(With(Troop("northern_recruit", "9"), "rows")));
            Play.Run("set -17 0.45", "call ExecuteDone");
            string shown = Play.Run("show northern_recruit");
            // The minimum gets the edited weight 0.45, the maximum is copied as it was, and the
            // tags come with it.
            Assert.Contains("min " + min.Replace("weight=\"0.3\"", "weight=\"0.45\"") + "\n  max " + max + "\n  tags: hair \"braids\", beard \"\"", shown);

            // A uniform preset: female and uniform attributes, the body as an element parsed from
            // max, and a Maximum element holding max as text.
            Input.SetClipboardText(new XElement("DradatoAppearance", new XAttribute("version", 1), new XAttribute("female", true), new XAttribute("uniform", true),
                XElement.Parse(max), new XElement("Maximum", max)).ToString());
            Play.Run(With(Troop("western_archer", "9"), "set -17 0.45", "call ExecuteDone"));
            string both = Play.Character("western_archer").GetBodyPropertiesMin().ToString();
            // The edited body, max with weight 0.7 turned into 0.45, becomes the minimum.
            Assert.Equal(max.Replace("weight=\"0.7\"", "weight=\"0.45\""), both);
            Assert.Contains("race 0, female", shown = Play.Run("show western_archer"));
            // A uniform import writes the same body to both ends.
            Assert.Contains("min " + both + "\n  max " + both, shown);
            Assert.Contains("uniform=\"true\"", Play.Run("key F7", "4", "western_archer", "1", "8", "clipboard"));
        }

        /// <summary>An age, weight, build or race outside the limits is refused and nothing changes.</summary>
        [Fact]
        public void BodiesOutsideTheLimitsAreRefusedBeforeAnythingChanges()
        {
            Play.Fresh();
            string before = HeroBody("main_hero");
            // Each pair is a row setting out of range and the message expected for it: age 200
            // against the 0 to 128 range, and weight 1.5.
            foreach (var (row, message) in new[] { ("-19 200", "The appearance age must be between 0 and 128."), ("-17 1.5", "The appearance has invalid weight or build values.") })
            {
                // Dirt 0.6 is staged too, so a partly written edit would show in the comparison
                // below.
                string refused = Play.Fresh(With(EditMainHero, "set -104 0.6", "set " + row, "call ExecuteDone"));
                Assert.Contains("[DRADATO] The appearance could not be saved. The character has been restored. " + message, refused);
                // A refused edit announces nothing to the campaign.
                Assert.DoesNotContain("[campaign]", refused);
                Assert.Contains(MainHeroAsStarted + "\n  first name Aldric, body " + before, Play.Run("show main_hero"));
                // No undo entry is left by a refusal.
                Assert.DoesNotContain("Undo last appearance edit", Play.Run("key F7", "1", "cancel"));
            }

            // Applying race 1 leaves an undo entry that records race 0.
            Play.Fresh(With(EditMainHero, "race 1", "call ExecuteDone"));
            string path = Path.Combine(Play.Home, "race-" + Guid.NewGuid().ToString("N") + ".xml");
            Play.Run("save " + path);
            // The state is escaped inside the save file, hence the &gt; and &lt;; the undo race
            // becomes 7, a race this session lacks.
            File.WriteAllText(path, File.ReadAllText(path).Replace("key=\"edit.undo.race\"&gt;0&lt;", "key=\"edit.undo.race\"&gt;7&lt;"));
            Play.Run("load " + path);
            // Choice 6 runs the undo, which must refuse the missing race.
            string undo = Play.Run("key F7", "1", "6");
            Assert.Contains("[DRADATO] Unable to open character option. This appearance requires a race that is not installed.", undo);
            // No screen opens and the hero keeps the applied race 1.
            Assert.DoesNotContain("[screen]", undo);
            Assert.Contains("race 1, male", Play.Run("show main_hero"));
            // The refusal leaves the editor usable.
            Assert.Contains("[screen] StudioEditScreen open", Play.Run(EditMainHero));
        }

        /// <summary>A body the generator refuses leaves no editor open and no staged edit behind.</summary>
        [Fact]
        public void AFailureWhileOpeningLeavesNoEditorOpen()
        {
            Play.Fresh();
            // hero_osric's body with age 1 and dirt 0.8; age 1 lies inside Apply's 0 to 128 range,
            // yet opening refuses it with its own message.
            Input.SetClipboardText("<DradatoAppearance version=\"1\" dirt=\"0.8\">" + HeroBody("hero_osric").Replace("age=\"47\"", "age=\"1\"") + "</DradatoAppearance>");
            string failed = Play.Run("key F7", "1", "5");
            Assert.Contains("[message] [DRADATO] Unable to open the appearance editor. The appearance has invalid age, weight or build values.", failed);
            Assert.DoesNotContain("[screen]", failed);
            // No screen is left on the stack.
            Assert.Null(ScreenManager.TopScreen);
            Assert.False(StateDisabled);
            Assert.Contains(MainHeroAsStarted, Play.Run("show main_hero"));
            // The preset's dirt 0.8 was not staged or kept.
            Assert.Contains("dirt=\"0\"", Play.Run("key F7", "1", "4", "clipboard"));
            // After the failed open the editor still opens normally.
            Assert.Contains("[screen] StudioEditScreen open", Play.Run(EditMainHero));
        }
    }
}
