/*
 * Walks the F7 character editor through typed menu answers and checks the text it shows, the
 * notices it prints and the changes it leaves on heroes and troop templates. OnHero and OnTroop
 * open the chooser, search by id and pick the first match before sending further answers, so each
 * step starts from the map with no menu open. Page rebuilds the expected list layout. Clipboard
 * reads and writes the system clipboard that export and import use, so a test can edit an exported
 * preset as text before importing it. Each test starts with Play.Fresh, and later steps depend on
 * edits made earlier in the same test.
 */
using System.Linq;
using System.Text.RegularExpressions;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.Core;
using TaleWorlds.InputSystem;
using Xunit;

namespace RenbeVo.Tests
{
    public class EditorTests
    {
        /// <summary>
        /// Heading of the chooser; its absence from output means F7 was ignored.
        /// </summary>
        static readonly string Chooser = "== " + Play.Title + " ==";
        /// <summary>
        /// Every editor notice starts with this prefix.
        /// </summary>
        const string Screen = "[screen] StudioEditScreen open", Notice = "[message] [DRADATO] ";
        const string Archer = "sylvan_archer", NoMatch = Notice + "No characters matched that search.", BadName = Notice + "Use a name from 1 to 100 characters without control characters.";
        /// <summary>
        /// The troop action menu with no saved edits; restore entries are appended only when the
        /// troop has saved data.
        /// </summary>
        const string TroopActions = "  1. Edit minimum appearance\n  2. Edit maximum appearance\n  3. Set one appearance for every troop\n  4. Edit hairstyle tags\n" +
            "  5. Edit beard tags\n  6. Edit tattoo tags\n  7. Rename character\n  8. Export appearance to clipboard\n  9. Import appearance from clipboard\n";

        /// <summary>F7, "Find a hero" / "Find a troop", the id, its single match, then the given lines.</summary>
        static string OnHero(string id, params string[] then) => Play.Run(new[] { "key F7", "3", id, "1" }.Concat(then).ToArray());
        static string OnTroop(string id, params string[] then) => Play.Run(new[] { "key F7", "4", id, "1" }.Concat(then).ToArray());
        /// <summary>
        /// Export and import go through the system clipboard, so tests read the exported preset
        /// here and place crafted ones here.
        /// </summary>
        static string Clipboard { get => Input.GetClipboardText(); set => Input.SetClipboardText(value); }
        /// <summary>A page of a character list: the heading, the numbered entries ("Name" gives "Name [name]"), the answer prompt.</summary>
        static string Page(string page, params string[] entries) => "Page " + page + "\n" + string.Concat(entries.Select((e, i) => "  " + (i + 1) + ". " + (e.Contains('[') || e.EndsWith(" page") ? e : e + " [" + e.ToLowerInvariant().Replace(' ', '_') + "]") + "\n")) + "(answer";
        /// <summary>
        /// Only angle brackets are escaped, matching how the export writes the body inside Maximum.
        /// </summary>
        static string Escaped(string xml) => xml.Replace("<", "&lt;").Replace(">", "&gt;");
        /// <summary>
        /// Replaces the whole Maximum element content; the pattern does not cross line breaks,
        /// which works because the export is one line.
        /// </summary>
        static string WithMaximum(string preset, string body) => Regex.Replace(preset, "<Maximum>.*</Maximum>", "<Maximum>" + Escaped(body) + "</Maximum>");

        /// <summary>F7 opens the chooser on the campaign map; not in a mission, off the map state, under an open editor, without a campaign or main hero.</summary>
        [Fact]
        public void F7OpensTheChooserOnlyOnTheMapWithAPlayer()
        {
            // A fresh map shows the chooser with its five entries.
            Assert.Contains(Chooser + "\nChoose a character to edit.\n  1. Player character\n  2. Player clan\n  3. Find a hero\n  4. Find a troop\n  5. Campaign appearance settings\n(answer",
                Play.Fresh("key F7", "cancel"));
            // In a mission F7 shows nothing; back on the map it works again.
            Assert.DoesNotContain(Chooser, Play.Run("mission", "key F7"));
            Assert.Contains(Chooser, Play.Run("map", "key F7", "cancel"));
            GameStateManager states = Game.Current.GameStateManager;
            // A pushed character creation state takes the map off the top, and F7 stays silent
            // until that state is popped.
            states.PushState(new CharacterCreationState());
            Assert.DoesNotContain(Chooser, Play.Run("key F7"));
            states.PopState();
            // While the editor screen is open, F7 is ignored until the screen is cancelled.
            Assert.Contains(Screen, Play.Run("key F7", "1", "1"));
            Assert.DoesNotContain(Chooser, Play.Run("key F7"));
            Assert.Contains("[screen] closed", Play.Run("call ExecuteCancel"));
            Campaign campaign = Campaign.Current;
            Hero main = campaign.MainHero;
            // Clearing the main hero, and then the campaign, each block F7. The finally block puts
            // both back so the last check and later tests run on a whole campaign.
            try
            {
                campaign.MainHero = null;
                Assert.DoesNotContain(Chooser, Play.Run("key F7"));
                campaign.MainHero = main;
                Campaign.Current = null;
                Assert.DoesNotContain(Chooser, Play.Run("key F7"));
            }
            finally { campaign.MainHero = main; Campaign.Current = campaign; }
            Assert.Contains(Chooser, Play.Run("key F7", "cancel"));
        }

        /// <summary>"Player character" opens the main hero's action menu.</summary>
        [Fact]
        public void PlayerCharacterOpensTheMainHerosActions()
        {
            Assert.Contains("== Aldric Stonehall — " + Play.Title + " ==\nAppearance and identity\n  1. Edit appearance\n  2. Appearance progression\n  3. Rename character\n" +
                "  4. Export appearance to clipboard\n  5. Import appearance from clipboard\n(answer", Play.Fresh("key F7", "1"));
        }

        /// <summary>"Player clan" lists only the player clan's heroes and leads to their actions.</summary>
        [Fact]
        public void PlayerClanListsTheClansHeroes()
        {
            // Only the player clan's four heroes appear, sorted by name.
            Assert.Contains("== Choose character ==\n" + Page("1 of 1", "Aldric Stonehall [main_hero]", "Maren Stonehall [hero_maren]", "Osric Stonehall [hero_osric]", "Tobin Stonehall [hero_tobin]"),
                Play.Fresh("key F7", "2"));
            // Answer 3 picks the third entry and opens its action menu.
            Assert.Contains("== Osric Stonehall — " + Play.Title + " ==", Play.Run("3"));
        }

        /// <summary>30 a page, "Next page" only while entries remain, "Previous page" only after the first page.</summary>
        [Fact]
        public void ListsArePagedThirtyAPage()
        {
            // * matches every troop. With 36 troops, page 1 holds 30 entries plus Next page as
            // entry 31, and has no Previous page.
            string first = Play.Fresh("key F7", "4", "*");
            Assert.Contains("Page 1 of 2\n  1. Eastern Archer [eastern_archer]\n", first);
            Assert.Contains("  30. Sylvan Veteran [sylvan_veteran]\n  31. Next page\n(answer", first);
            Assert.DoesNotContain("Previous page", first);
            // Page 2 holds the six remaining troops plus Previous page as entry 7.
            Assert.Contains(Page("2 of 2", "Western Archer", "Western Footman", "Western Horseman", "Western Recruit", "Western Spearman", "Western Veteran", "Previous page"), Play.Run("31"));
            // Answer 7 chooses Previous page and returns to page 1.
            Assert.Contains("Page 1 of 2\n  1. Eastern Archer [eastern_archer]\n", Play.Run("7"));
        }

        /// <summary>Part of a name or id in any case finds troops or heroes (never both), sorted by name; a miss is noticed.</summary>
        [Fact]
        public void FindMatchesNamesOrIdsOfOneKindSortedByName()
        {
            // Search ignores case; the six archer troops come back sorted by name.
            Assert.Contains(Page("1 of 1", "Eastern Archer", "Highland Archer", "Northern Archer", "Southern Archer", "Sylvan Archer", "Western Archer"), Play.Fresh("key F7", "4", "ARCH"));
            Assert.Contains("== Sylvan Archer — " + Play.Title + " ==", Play.Run("5", "cancel"));
            // The hero search never lists troops, and the troop search never lists heroes.
            Assert.Contains(NoMatch, Play.Run("key F7", "3", "archer"));
            Assert.Contains(NoMatch, Play.Run("key F7", "4", "aldric"));
            // Mixed case and an inner space still match.
            Assert.Contains(Page("1 of 1", "Northern Recruit"), Play.Run("key F7", "4", "nORTHERN rEC", "cancel"));
            OnTroop("northern_recruit", "7", "Zealot");
            // _RECRUIT matches ids, so the renamed troop is found through northern_recruit and
            // sorted by its new name, last.
            Assert.Contains(Page("1 of 1", "Eastern Recruit", "Highland Recruit", "Southern Recruit", "Sylvan Recruit", "Western Recruit", "Zealot [northern_recruit]"),
                Play.Run("key F7", "4", "_RECRUIT", "cancel"));
        }

        /// <summary>Troop entries; restore entries only with troop.* data; undo entries only with undo data.</summary>
        [Fact]
        public void ActionMenusFollowTheCharacterAndItsSavedEdits()
        {
            // The menu shown before the rename has no restore entries.
            Assert.Contains("== Northern Recruit — " + Play.Title + " ==\nTroop appearance ranges apply to units spawned from this character template.\n" + TroopActions + "(answer",
                Play.Fresh("key F7", "4", "northern_recruit", "1", "7", "Shield Wall"));
            // The rename saved troop data, so restore entries 10 to 12 appear.
            Assert.Contains(TroopActions + "  10. Restore original troop appearance\n  11. Restore original troop name\n  12. Restore original troop\n(answer", OnTroop("northern_recruit", "cancel"));
            // Restoring the whole troop removes them again.
            OnTroop("northern_recruit", "12");
            Assert.Contains(TroopActions + "(answer", OnTroop("northern_recruit", "cancel"));
            OnHero("main_hero", "3", "Bran");
            // A name change adds its undo entry right after import.
            Assert.Contains("  5. Import appearance from clipboard\n  6. Undo last name change\n(answer", OnHero("main_hero", "cancel"));
            OnHero("main_hero", "1", "call ExecuteDone");
            // An appearance edit closed with Done adds its undo entry ahead of the name undo.
            Assert.Contains("  5. Import appearance from clipboard\n  6. Undo last appearance edit\n  7. Undo last name change\n(answer", OnHero("main_hero", "cancel"));
        }

        /// <summary>A hero's name and first name change; a troop's new name shows at once.</summary>
        [Fact]
        public void RenameChangesAHeroAndATroop()
        {
            // The prompt shows the current name, and the rename notice follows it.
            Assert.Contains("== Rename Aldric Stonehall ==\nEnter the character's new name.\n(type the text, or cancel; it reads: Aldric Stonehall)\n" + Notice + "Character renamed to Bran.",
                Play.Fresh("key F7", "1", "3", "Bran"));
            // The first name changes to Bran as well.
            Assert.Matches("^main_hero: Bran .*\n.*\n  first name Bran, body", Play.Run("show main_hero"));
            Assert.Contains(Notice + "Character renamed to Shield Wall.", OnTroop("northern_recruit", "7", "Shield Wall"));
            Assert.StartsWith("northern_recruit: Shield Wall (troop template)\n", Play.Run("show northern_recruit"));
        }

        /// <summary>An empty, over-long or control-character name is refused and changes nothing; 100 characters pass.</summary>
        [Fact]
        public void RenameRefusesBadNames()
        {
            Play.Fresh();
            // An empty name, 101 characters and a tab are each refused.
            foreach (string name in new[] { "", new string('x', 101), "Bad\tName" }) Assert.Contains(BadName, OnHero("hero_maren", "3", name));
            Assert.StartsWith("hero_maren: Maren Stonehall (hero of Stonehall)\n", Play.Run("show hero_maren"));
            // No undo entry appears, so nothing was saved.
            Assert.Contains("  5. Import appearance from clipboard\n(answer", OnHero("hero_maren", "cancel"));
            string hundred = new string('y', 100);
            Assert.Contains(Notice + "Character renamed to " + hundred + ".", OnHero("hero_maren", "3", hundred));
        }

        /// <summary>Undo, one level deep, restores name and first name, then its entry is gone.</summary>
        [Fact]
        public void UndoNameRestoresTheFormerNameOnce()
        {
            Play.Fresh();
            OnHero("hero_maren", "3", "Marla");
            // One undo restores Maren's name and first name, and its entry then disappears.
            Assert.Contains(Notice + "Previous character name restored.", OnHero("hero_maren", "6"));
            Assert.Matches("^hero_maren: Maren Stonehall .*\n.*\n  first name Maren, body", Play.Run("show hero_maren"));
            Assert.DoesNotContain("Undo last name change", OnHero("hero_maren", "cancel"));
            // Two renames and one undo give Marla, not Maren: only the last former name is kept.
            OnHero("hero_maren", "3", "Marla");
            OnHero("hero_maren", "3", "Mira");
            OnHero("hero_maren", "6");
            Assert.StartsWith("hero_maren: Marla (hero of Stonehall)\n", Play.Run("show hero_maren"));
            Assert.DoesNotContain("Undo last name change", OnHero("hero_maren", "cancel"));
        }

        /// <summary>The prompt shows the current tags or *, * clears the restriction, other text is saved.</summary>
        [Fact]
        public void TagEditsClearOrSetATroopsTags()
        {
            // The hair prompt shows the troop's current tags, short.
            Assert.Contains("(type the text, or cancel; it reads: short)", Play.Fresh("key F7", "4", "northern_veteran", "1", "4"));
            // * clears the restriction; it is saved as empty hair tags.
            Assert.Contains(Notice + "Troop hair tags saved.", Play.Run("*"));
            // Without beard tags, the prompt shows *.
            Assert.Contains("(type the text, or cancel; it reads: *)", OnTroop("northern_veteran", "5"));
            Assert.Contains(Notice + "Troop beard tags saved.", Play.Run("braid, long"));
            Assert.Contains("  tags: hair \"\", beard \"braid, long\", tattoo \"\"", Play.Run("show northern_veteran"));
        }

        /// <summary>Saving tags drops the uniform mark and rebuilds the range from the saved ends.</summary>
        [Fact]
        public void SavingTagsEndsUniformAndRebuildsTheRange()
        {
            Play.Fresh();
            CharacterObject troop = Play.Character("northern_veteran");
            MBBodyProperty original = troop.BodyPropertyRange;
            BodyProperties min = troop.GetBodyPropertiesMin();
            // Entry 3 closed with Done marks the troop uniform, as the next export shows.
            OnTroop("northern_veteran", "3", "call ExecuteDone");
            OnTroop("northern_veteran", "8");
            Assert.Contains("uniform=\"true\"", Clipboard);
            // Saving hair tags turns uniform off in the following export.
            OnTroop("northern_veteran", "4", "braids");
            OnTroop("northern_veteran", "8");
            Assert.Contains("uniform=\"false\"", Clipboard);
            // The range object is replaced, both its ends still equal the original minimum body,
            // and it carries the new hair tags.
            Assert.NotSame(original, troop.BodyPropertyRange);
            Assert.Equal(min, troop.GetBodyPropertiesMin());
            Assert.Equal(min, troop.GetBodyPropertiesMax());
            Assert.Equal("braids", troop.BodyPropertyRange.HairTags);
        }

        /// <summary>A hero exports race, sex, dirt and body; a troop adds Maximum, uniform and tags; one line each.</summary>
        [Fact]
        public void ExportWritesOneLineOfAppearanceXml()
        {
            Assert.Contains(Notice + "Appearance copied to the clipboard, including body ranges and dirt.", Play.Fresh("key F7", "3", "hero_maren", "1", "4"));
            // A hero preset is one line with race, sex, dirt and the minimum body, without Maximum
            // or tags.
            Assert.Equal("<DradatoAppearance version=\"1\" race=\"0\" female=\"true\" dirt=\"0\">" + Play.Character("hero_maren").GetBodyPropertiesMin() + "</DradatoAppearance>", Clipboard);
            OnTroop(Archer, "6", "elvish");
            OnTroop(Archer, "8");
            CharacterObject troop = Play.Character(Archer);
            // A troop preset adds uniform, the escaped maximum body and the three tag lists, here
            // with tattoo elvish.
            Assert.Equal("<DradatoAppearance version=\"1\" race=\"1\" female=\"true\" dirt=\"0\" uniform=\"false\">" + troop.GetBodyPropertiesMin() + "<Maximum>" +
                Escaped(troop.GetBodyPropertiesMax().ToString()) + "</Maximum><HairTags></HairTags><BeardTags></BeardTags><TattooTags>elvish</TattooTags></DradatoAppearance>", Clipboard);
        }

        /// <summary>Every refusal gives its notice, opens nothing and saves nothing.</summary>
        [Fact]
        public void ImportRefusesInvalidClipboardText()
        {
            // Exports sylvan_archer so that a valid preset is on the clipboard to alter.
            Play.Fresh("key F7", "4", Archer, "1", "8");
            string good = Clipboard, body = Regex.Match(good, "<BodyProperties [^>]*/>").Value;
            // Rewrites the value of every attribute with the given name in the good preset.
            string Set(string name, string value) => Regex.Replace(good, " " + name + "=\"[^\"]*\"", " " + name + "=\"" + value + "\"");
            string empty = "The clipboard does not contain a valid appearance preset.", notXml = "Copy a " + Play.Title + " preset or native BodyProperties value",
                format = "This appearance preset format is not supported.", race = "This appearance requires a race that is not installed.", dirt = "The appearance has an invalid dirt";
            // Each clipboard text is paired with the notice that must appear.
            foreach (var (clip, notice) in new[]
            {
                (" \n\t ", empty), (new string(' ', 65537 - good.Length) + good, empty),
                ("not a preset", notXml), ("<!DOCTYPE p [<!ENTITY e \"x\">]><p>&e;</p>", notXml),
                ("<Preset version=\"1\" />", format), (good.Replace("<DradatoAppearance version=\"1\"", "<DradatoAppearance version=\"2\""), format), (good.Replace(body, ""), format),
                (good.Replace(body, body.Replace("key=\"", "key=\"0")), format),
                (Set("race", "2"), race), (Set("dirt", "NaN"), dirt),
                (WithMaximum(good, "junk"), "The maximum troop appearance is invalid."),
                (Set("uniform", "yes"), "The preset has an invalid uniform-appearance setting."),
                (Set("uniform", "true"), "A uniform troop preset must have matching appearance endpoints."),
            })
            {
                Clipboard = clip;
                string shown = OnTroop(Archer, "9");
                Assert.Contains(Notice + notice, shown);
                // No refusal opens the editor screen.
                Assert.DoesNotContain("[screen]", shown);
            }
            // No restore entries appear, so no refusal saved anything.
            Assert.Contains(TroopActions + "(answer", OnTroop(Archer, "cancel"));
        }

        /// <summary>Restore appearance keeps name and tags and resets dirt; restore name; restore troop drops every saved entry and the dirt.</summary>
        [Fact]
        public void RestoreActionsPutTheTroopBack()
        {
            Play.Fresh("key F7", "4", Archer, "1", "8");
            // The edited preset raises dirt to 0.4 and changes the body's weight from 0.3 to 0.9.
            string original = Clipboard, edited = original.Replace("dirt=\"0\"", "dirt=\"0.4\"").Replace("weight=\"0.3\"", "weight=\"0.9\"");
            Clipboard = edited;
            // Import closed with Done applies the edit; the rename and hair tags then add more
            // saved data.
            OnTroop(Archer, "9", "call ExecuteDone");
            OnTroop(Archer, "7", "Wood Elf");
            OnTroop(Archer, "4", "braids");
            Assert.Contains(", dirt 0.4\n", Play.Run("show sylvan_archer"));
            // Restoring the appearance resets dirt to 0 and keeps the new name.
            Assert.Contains(Notice + "Original troop appearance restored. Name and tag choices are preserved.", OnTroop(Archer, "10"));
            Assert.Matches("^sylvan_archer: Wood Elf .*\n.*, dirt 0\n", Play.Run("show sylvan_archer"));
            OnTroop(Archer, "8");
            // The export matches the original except for the kept hair tags.
            Assert.Equal(original.Replace("<HairTags></HairTags>", "<HairTags>braids</HairTags>"), Clipboard);
            // Restoring the name keeps the tags.
            Assert.Contains(Notice + "Original troop name restored.", OnTroop(Archer, "11"));
            Assert.Matches("^sylvan_archer: Sylvan Archer (?s:.*) hair \"braids\"", Play.Run("show sylvan_archer"));
            Clipboard = edited;
            OnTroop(Archer, "9", "call ExecuteDone");
            // Restoring the whole troop removes all saved data; the export equals the original and
            // the menu loses its restore entries.
            Assert.Contains(Notice + "Original troop appearance, tags, and name restored.", OnTroop(Archer, "12"));
            OnTroop(Archer, "8");
            Assert.Equal(original, Clipboard);
            Assert.Contains(TroopActions + "(answer", OnTroop(Archer, "cancel"));
        }

        /// <summary>Ending the campaign puts every captured template back as it was.</summary>
        [Fact]
        public void EndingTheCampaignPutsCapturedTemplatesBack()
        {
            Play.Fresh();
            CharacterObject troop = Play.Character(Archer);
            // The original range object; ending the campaign must restore this exact instance.
            MBBodyProperty range = troop.BodyPropertyRange;
            // Entry 3 with gender 0 makes the troop male, checked just below.
            OnTroop(Archer, "3", "gender 0", "call ExecuteDone");
            OnTroop(Archer, "7", "Wood Elf");
            OnTroop(Archer, "6", "elvish");
            Assert.False(troop.IsFemale);
            // After the campaign ends, the same range instance, the name, the female flag and race
            // 1 are all back.
            Play.Run("end");
            Assert.Same(range, troop.BodyPropertyRange);
            Assert.Equal("Sylvan Archer", troop.Name.ToString());
            Assert.True(troop.IsFemale);
            Assert.Equal(1, troop.Race);
        }
    }
}
