/*
 * Drives a running campaign through console-style lines and reflection to check how the
 * character-studio add-on saves and reloads its state, splits large state into chunks, rejects
 * corrupt loads, and handles aging, save previews, age stages, body keys and proportion sampling.
 * Most tests start from Play.Fresh, send menu answers and commands through Run, and assert on the
 * returned text or on save files read back with Saved. The save helpers build XML in the same key,
 * chunk-count and entry shape that the store writes. A test can therefore hand-craft a save, or
 * pass an in-memory Data store straight to StudioStore.SyncData. The body-key helpers map studio
 * field numbers onto digit positions in the 128-digit hex key. The preview tests change a
 * preference shared across campaigns, so they turn it back on in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace RenbeVo.Tests
{
    public class CampaignTests
    {
        /// <summary>
        /// StateKey holds the state directly. When the state is chunked, that value is empty, and
        /// ChunkCountKey with numbered ChunkKey values holds the pieces. The other strings are line
        /// prefixes from the settings menu and the tableau output that the tests search for.
        /// </summary>
        const string StateKey = "dradato_cs_state_v1", ChunkCountKey = StateKey + "_chunks", ChunkKey = StateKey + "_chunk_", Preview = "Correct young female save previews: ", Protect = "Protect player on coming of age: ", Tableau = "Save preview of hero_maren: ";
        /// <summary>
        /// Byte limit per chunk as these tests use it: chunk 0 of a large state holds Limit - 2
        /// UTF-8 bytes, and a chunk of Limit + 1 characters is refused.
        /// </summary>
        const int Limit = 16384;
        /// <summary>
        /// Studio field numbers 63 through 95 and 104 through 106, 36 fields in all.
        /// </summary>
        static readonly int[] Studio = Enumerable.Range(63, 33).Concat(Enumerable.Range(104, 3)).ToArray();
        /// <summary>
        /// Single throws unless exactly one loaded assembly is named RenbeVo, so every reflection
        /// helper fails at once when the add-on is not loaded.
        /// </summary>
        static Type AddOnType(string name) => AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "RenbeVo").GetType("DRADATO.CharacterStudio." + name);
        static string ViewFile => Path.Combine(Play.Documents, "RenbeVo", "view.xml");
        /// <summary>
        /// Setting the cached value to null makes the next settings read load the view file again;
        /// AnUnreadableViewFileLeavesTheCorrectionOn relies on this between cases.
        /// </summary>
        static void ViewCache(bool? value) => AccessTools.Field(AddOnType("StudioViewOptions"), "_correctSex").SetValue(null, value);
        /// <summary>
        /// Used in finally blocks to switch the preview correction back on, because the choice is
        /// kept across campaigns and would leak into later tests.
        /// </summary>
        static void ViewOption(bool on) => AccessTools.Method(AddOnType("StudioViewOptions"), "SetCorrectSex").Invoke(null, new object[] { on });
        static Hero HeroOf(string id) => Campaign.Current.Heroes.Single(h => h.CharacterObject.StringId == id);
        static MBBodyProperty Range(string id) => Play.Character(id).BodyPropertyRange;
        static CampaignBehaviorBase Store => Play.Host.Starter.CampaignBehaviors.Single(b => b.GetType().Name == "StudioStore");
        /// <summary>
        /// Opens the campaign settings (F7, entry 5) and cancels, returning the text that lists
        /// each option's state.
        /// </summary>
        static string Settings() => Run("key F7", "5", "cancel");
        static string Temp(string name) => Path.Combine(Play.Home, name + ".xml");
        static string Entry(string id, string key, string value) => new XElement("entry", new XAttribute("id", id), new XAttribute("key", key), value).ToString(SaveOptions.DisableFormatting);
        static string State(params string[] entries) => "<studio version=\"1\">" + string.Concat(entries) + "</studio>";
        /// <summary>
        /// Reads a save written as value elements keyed by their key attribute; a repeated key
        /// would make ToDictionary throw.
        /// </summary>
        static Dictionary<string, string> Saved(string path) => XElement.Load(path).Elements("value").ToDictionary(v => (string)v.Attribute("key"), v => v.Value);
        /// <summary>
        /// Captures the 128-digit uppercase hex key of the first BodyProperties element after the
        /// label. An empty label matches the first such element anywhere, and no match gives an
        /// empty string.
        /// </summary>
        static string Key(string output, string label = "body") => Regex.Match(output, label + @"\s*<BodyProperties [^>]*key=""([0-9A-F]{128})""").Groups[1].Value;
        /// <summary>
        /// Maps a field number to its digit position. The first 16 digits are skipped and each
        /// block of 16 is read from its end: field 0 lands at 31, field 63 at (1 + 3) * 16 + 15 -
        /// 15 = 64, and field 106 at 7 * 16 + 15 - 10 = 117.
        /// </summary>
        static int Spot(int field) => (1 + field / 16) * 16 + 15 - field % 16;
        static int Nibble(string key, int field) => Convert.ToInt32(key.Substring(Spot(field), 1), 16);
        /// <summary>
        /// Overwrites every studio field digit with one value and leaves all other digits alone, so
        /// two keys can be compared with the studio part set to the same value.
        /// </summary>
        static string Fill(string key, char value) { char[] characters = key.ToCharArray(); foreach (int i in Studio) characters[Spot(i)] = value; return new string(characters); }
        static string Raw(BodyProperties body) => body.StaticProperties.ToString();
        /// <summary>
        /// Builds a body whose non-studio digits all equal rest and whose studio digits all equal
        /// studio; Body falls back to default when the key does not parse.
        /// </summary>
        static BodyProperties Plain(char rest, char studio) => Body(Fill(new string(rest, 128), studio));
        static BodyProperties Body(string key) => BodyProperties.FromString(Play.BodyXml(key), out BodyProperties body) ? body : default;

        /// <summary>
        /// Invokes the add-on's RestoreProportions by reflection and returns its result as text, so
        /// callers compare strings rather than structs.
        /// </summary>
        static string Restore(BodyProperties min, BodyProperties max, BodyProperties generated, int seed, float variation) => AccessTools.Method(AddOnType("RandomAppearance"), "RestoreProportions").Invoke(null, new object[] { min, max, generated, seed, variation }).ToString();

        /// <summary>A hand-made save: no heroes, the clock at 0 and the given SyncData values.</summary>
        static string SaveFile(string name, params (string Key, object Value)[] values)
        {
            // Int values are tagged type int and everything else type string, so the chunk count
            // must be passed as an int to be read as a count.
            new XElement("save", new XAttribute("time", 0), values.Select(v => new XElement("value", new XAttribute("key", v.Key),
                new XAttribute("type", v.Value is int ? "int" : "string"), v.Value))).Save(Temp(name));
            return Temp(name);
        }

        static Data DataOf(params object[] pairs) => new Data(pairs);
        static string Run(params string[] lines) => Play.Run(lines);
        /// <summary>
        /// Returns only the log text written after the snapshot; this assumes the log only grows
        /// between the two reads.
        /// </summary>
        static string Since(string before) => Play.Log.Substring(before.Length);
        static string SaveFileAfter(string name) { Run("save " + Temp(name)); return Temp(name); }

        /// <summary>A loading store holding the given key and value pairs.</summary>
        sealed class Data : IDataStore
        {
            readonly Dictionary<string, object> _values = new Dictionary<string, object>();
            /// <summary>
            /// Keys and values alternate, so DataOf(a, 1, b, "x") stores a as 1 and b as "x"; a
            /// repeated key keeps the later value.
            /// </summary>
            public Data(object[] pairs) { for (int i = 0; i < pairs.Length; i += 2) _values[(string)pairs[i]] = pairs[i + 1]; }
            public bool IsSaving => false;
            public bool IsLoading => true;
            /// <summary>
            /// An absent key returns false and leaves data unchanged, so a case can omit StateKey
            /// or ChunkCountKey entirely.
            /// </summary>
            public bool SyncData<TValue>(string key, ref TValue data) { bool found = _values.TryGetValue(key, out object value); if (found) data = (TValue)value; return found; }
        }

        /// <summary>Options and dirt go into one direct state and come back.</summary>
        [Fact]
        public void TheStoreGoesIntoTheSaveAndComesBack()
        {
            // Turns player protection on (settings entry 2), then in the player's editor sets the
            // value that later reads back as dirt 0.4, and saves.
            Play.Fresh("key F7", "5", "2", "cancel", "key F7", "1", "1", "set -104 0.4", "call ExecuteDone", "save " + Temp("roundtrip"));
            var saved = Saved(Temp("roundtrip"));
            Assert.Contains(Entry("$options", "protectPlayerAge", "1"), saved[StateKey]);
            // A count of 0 means the whole state sits directly under StateKey.
            Assert.Equal("0", saved[ChunkCountKey]);
            // A new campaign starts with protection off, so the On seen after loading can only
            // come from the save.
            Assert.Contains(Protect + "Off", Run("new", "key F7", "5", "cancel"));
            Assert.Contains("dirt 0.4\n", Run("load " + Temp("roundtrip"), "show main_hero"));
            Assert.Contains(Protect + "On", Settings());
        }

        /// <summary>A large state is chunked by UTF-8 bytes, never inside a pair, and reloads.</summary>
        [Fact]
        public void ALargeStoreIsChunkedByBytesAndComesBack()
        {
            string prefix = "<studio version=\"1\"><entry id=\"sylvan_archer\" key=\"troop.name\">";
            // The x padding, kept within 0 to 3 by the double modulo, lets the prefix plus padding
            // leave room for a whole number of 4-byte characters up to Limit - 2 bytes. Each of
            // the 5000 characters is a UTF-16 surrogate pair, giving 20000 bytes and forcing a
            // second chunk.
            string name = new string('x', ((Limit - Encoding.UTF8.GetByteCount(prefix) - 2) % 4 + 4) % 4) + string.Concat(Enumerable.Repeat("\U0001F600", 5000));
            Play.Fresh("load " + SaveFile("big", (StateKey, State(Entry("sylvan_archer", "troop.name", name))), (ChunkCountKey, 0)), "save " + Temp("chunked"));
            var saved = Saved(Temp("chunked"));
            // After resaving, the direct value is empty and the state is split into two chunks.
            Assert.Equal(("", "2"), (saved[StateKey], saved[ChunkCountKey]));
            // Chunk 0 fills exactly Limit - 2 bytes, and the joined chunks give back the original
            // text, so the split point fell between whole characters.
            Assert.Equal(Limit - 2, Encoding.UTF8.GetByteCount(saved[ChunkKey + "0"]));
            Assert.Equal(prefix + name + "</entry></studio>", saved[ChunkKey + "0"] + saved[ChunkKey + "1"]);
            Assert.Contains("sylvan_archer: " + name + " (troop template)", Run("new", "load " + Temp("chunked"), "show sylvan_archer"));
        }

        /// <summary>A corrupt save fails the load and the game starts afresh; each corrupt form fails, and values and dirt stay until a valid load.</summary>
        [Fact]
        public void ACorruptSaveFailsAndLeavesTheStore()
        {
            Play.Fresh("days 3");
            string before = Play.Log, corrupt = SaveFileAfter("corrupt");
            // Rewrites the saved int value 0 to -1, which the load reports as a chunk count out of
            // range.
            File.WriteAllText(corrupt, File.ReadAllText(corrupt).Replace("type=\"int\">0<", "type=\"int\">-1<"));
            // Day 0, hour 1, after the 3 days played before saving, shows that the failed load
            // started a fresh game.
            Assert.Contains("[error] InvalidDataException: " + Play.Title + " saved chunk count is out of range.\nDay 0, hour 1.", Run("load " + corrupt, "hours 1"));
            Assert.Contains("Could not load saved character edits", Since(before));
            // A fresh campaign with protection on and dirt 0.4, so the cases below can show that
            // failed loads leave both in place.
            Play.Fresh("key F7", "5", "2", "cancel", "key F7", "1", "1", "set -104 0.4", "call ExecuteDone");
            string valid = State(Entry("$options", "customAge", "1"));
            // Each case gives SyncData a loading store and a fragment of the expected exception
            // message. The cases cover counts out of range (including 4097), missing or doubled
            // manifests, missing, oversize or empty chunks, truncated XML, a wrong root or
            // version, and malformed or duplicate entries.
            var cases = new (Data Data, string Reason)[]
            {
                (DataOf(StateKey, "", ChunkCountKey, -1), "count is out of range"), (DataOf(StateKey, "", ChunkCountKey, 4097), "count is out of range"),
                (DataOf(ChunkCountKey, 1, ChunkKey + "0", valid), "manifest is missing"), (DataOf(StateKey, ""), "manifest is missing"), (DataOf(StateKey, "", ChunkCountKey, 0), "manifest is missing"),
                (DataOf(StateKey, valid, ChunkCountKey, 1, ChunkKey + "0", valid), "both direct and chunked"), (DataOf(StateKey, "", ChunkCountKey, 2, ChunkKey + "0", valid), "chunk 1 is missing"),
                (DataOf(StateKey, "", ChunkCountKey, 1, ChunkKey + "0", new string(' ', Limit + 1)), "chunk 0 is missing"), (DataOf(StateKey, "", ChunkCountKey, 1, ChunkKey + "0", ""), "chunk 0 is missing"),
                (DataOf(StateKey, "<studio version=\"1\">"), "Unexpected end of file"), (DataOf(StateKey, "<save version=\"1\" />"), "unsupported format"),
                (DataOf(StateKey, "<studio version=\"2\" />"), "unsupported format"), (DataOf(StateKey, State("<item id=\"a\" key=\"b\" />")), "malformed entry"),
                (DataOf(StateKey, State(Entry(" ", "b", "1"))), "malformed entry"), (DataOf(StateKey, State("<entry id=\"a\" key=\"b\"><x /></entry>")), "malformed entry"),
                (DataOf(StateKey, State(Entry("a", "b", "1"), Entry("a", "b", "2"))), "duplicate entries")
            };
            // Record.Exception returns null when nothing throws, and the "loaded" fallback never
            // contains a reason, so any case that loads fails the test.
            foreach (var bad in cases) Assert.Contains(bad.Reason, Record.Exception(() => Store.SyncData(bad.Data))?.Message ?? "loaded");
            Assert.Contains("dirt 0.4\n", Run("show main_hero"));
            Assert.Contains(Protect + "On", Settings());
            // The valid state is split after its 20th character across two chunks. Loading it
            // replaces everything: dirt goes back to 0, protection turns off and custom age stages
            // turn on.
            Store.SyncData(DataOf(StateKey, "", ChunkCountKey, 2, ChunkKey + "0", valid.Substring(0, 20), ChunkKey + "1", valid.Substring(20)));
            Assert.Contains("dirt 0\n", Run("show main_hero"));
            Assert.Contains(Protect + "Off", Settings());
            Assert.Contains("Custom age stages: On", Settings());
        }

        /// <summary>A load reapplies saved troop entries and dirt; it skips heroes and unknown ids, logs a broken troop and drops bad dirt.</summary>
        [Fact]
        public void LoadingRestoresTroopsAndDirtAndDiscardsBadEntries()
        {
            Play.Fresh();
            // These six entries survive a resave unchanged: an unparseable troop.min, a hero
            // troop.name, a hero's dirt and the unknown ghost id. This matches the six entries in
            // the restore log line.
            string before = Play.Log, kept = Entry("northern_recruit", "troop.min", "bad") + Entry("northern_archer", "troop.beard", "braids") +
                Entry("hero_maren", "troop.name", "Nobody") + Entry("hero_maren", "dirt", "0.25") + Entry("ghost", "troop.name", "Ghost") + Entry("ghost", "dirt", "0.5");
            // The dirt values 1.5 for hero_osric and abc for hero_tobin are the invalid ones that
            // the load drops and logs.
            Run("load " + SaveFile("session", (StateKey, State(kept, Entry("hero_osric", "dirt", "1.5"), Entry("hero_tobin", "dirt", "abc"))), (ChunkCountKey, 0)));
            Assert.Contains("beard \"braids\"", Run("show northern_archer"));
            // The hero's troop.name Nobody is not applied, while its dirt 0.25 is.
            Assert.Matches("hero_maren: Maren Stonehall .*\n.*dirt 0.25\n", Run("show hero_maren"));
            Assert.Contains("dirt 0\n", Run("show hero_osric"));
            string log = Since(before);
            foreach (string line in new[] { "Unable to restore troop northern_recruit", "Discarded invalid saved face dirt for hero_osric.",
                "Discarded invalid saved face dirt for hero_tobin.", "Campaign character overrides restored: 6 entries." })
                Assert.Contains(line, log);
            // Unknown ids are skipped without any log line.
            Assert.DoesNotContain("ghost", log);
            // The resaved state holds exactly the kept entries, so dropped dirt does not return
            // and skipped entries are not lost.
            Assert.Equal(State(kept), Saved(SaveFileAfter("session"))[StateKey]);
            // The unrestorable troop.min still blocks later edits of that troop, and the editor
            // reports it with a notice.
            Assert.Contains("[DRADATO] Unable to apply character change. The saved minimum appearance is invalid.", Run("key F7", "4", "northern_recruit", "1", "4", "braids"));
        }

        /// <summary>Pausing holds every age through hourly and daily ticks; off drops the records.</summary>
        [Fact]
        public void PausedAgingHoldsEveryHeroAndOffDropsTheRecords()
        {
            // Settings entry 1 toggles the campaign-wide pause; Fresh returns the menu text
            // showing its new state.
            Assert.Contains("Pause aging for every hero: On", Play.Fresh("key F7", "5", "1"));
            // Hourly and daily ticks both leave the player at age 25.
            Assert.Contains("age 25,", Run("cancel", "hours 5", "days 2", "show main_hero"));
            Assert.Contains("age 12,", Run("show hero_tobin"));
            Assert.Contains("Pause aging for every hero: Off", Run("key F7", "5", "1"));
            // 24 hours add 0.0083, about 1/120, which matches 120 days to a year as seen in
            // TheCreationAgeIsAppliedOnceAndRemembered.
            Assert.Contains("age 25.0083,", Run("cancel", "hours 24", "show main_hero"));
            // Turning the pause off drops the held ages, so no life.globalAge entry is saved.
            Assert.DoesNotContain("life.globalAge", Saved(SaveFileAfter("paused"))[StateKey]);
        }

        /// <summary>The four handlers skip a protected player but not other heroes.</summary>
        [Fact]
        public void AProtectedPlayerSkipsTheComingOfAgeHandlers()
        {
            // Settings entry 2 turns player protection on.
            Assert.Contains(Protect + "On", Play.Fresh("key F7", "5", "2"));
            // Settings entry 8 takes an age (26 here); 121 days later no message names the player.
            Assert.DoesNotContain("Aldric", Run("8", "26", "cancel", "days 121"));
            // With 23 given to entry 8, a day later hero_maren still receives all four
            // coming-of-age messages.
            string maren = Run("key F7", "5", "8", "23", "cancel", "days 1");
            foreach (string handler in new[] { " has come of age.", " receives a banner.", " leaves home to lead a party.", " moves to the clan's home settlement." })
                Assert.Contains("[message] Maren Stonehall" + handler, maren);
        }

        /// <summary>The preview correction and its campaign-wide off switch.</summary>
        [Fact]
        public void ThePreviewCorrectionHoldsForEveryCampaign()
        {
            // The preview preference is shared by every campaign, so finally always switches it
            // back on.
            try
            {
                // Player clan entry 2 (hero_maren), edit appearance, field -19 set to age 10, then
                // Done.
                Play.Fresh("key F7", "2", "2", "1", "set -19 10", "call ExecuteDone");
                Assert.Contains(Tableau + "female skin.", Run("tableau hero_maren"));
                // Entry 3 turns the correction off for all campaigns and writes the choice to the
                // view file.
                Assert.Contains(Preview + "Off (all campaigns)", Run("key F7", "5", "3", "cancel"));
                Assert.Contains("correctSex=\"false\"", File.ReadAllText(ViewFile));
                Assert.Contains(Tableau + "male skin.", Run("tableau hero_maren"));
                // A fresh campaign reads the same preference, so the correction stays off until
                // toggled back on.
                Play.Fresh();
                Assert.Contains(Preview + "Off", Settings());
                Assert.Contains(Preview + "On", Run("key F7", "5", "3", "cancel"));
            }
            finally { ViewOption(true); }
        }

        /// <summary>The view file is read once; unreadable or unknown content leaves the correction on.</summary>
        [Fact]
        public void AnUnreadableViewFileLeavesTheCorrectionOn()
        {
            // A valid file that turns the correction off, used to show that the first read applies
            // it.
            const string off = "<CharacterStudioView version=\"1\" correctSex=\"false\" />";
            try
            {
                Play.Fresh();
                Directory.CreateDirectory(Path.GetDirectoryName(ViewFile));
                File.WriteAllText(ViewFile, off);
                ViewCache(null);
                Assert.Contains(Preview + "Off", Settings());
                // Each case gives the file text and whether the "could not be read" line must be
                // logged. Non-XML text and an oversize file with the right root count as
                // unreadable; a different root is ignored silently; all three leave the correction
                // on.
                foreach (var (text, unreadable) in new[] { ("not xml", true), ("<CharacterStudioView correctSex=\"false\">" + new string(' ', 5000) + "</CharacterStudioView>", true), ("<Other correctSex=\"false\" />", false) })
                {
                    string before = Play.Log;
                    File.WriteAllText(ViewFile, text);
                    ViewCache(null);
                    Assert.Contains(Preview + "On", Settings());
                    Assert.Equal(unreadable, Since(before).Contains("Save-preview preference could not be read; the default correction remains enabled"));
                }
                // The cache is not reset here, so the file is not read again and the correction
                // stays on.
                File.WriteAllText(ViewFile, off);
                Assert.Contains(Preview + "On", Settings());
            }
            finally { ViewOption(true); }
        }

        /// <summary>Whole ages in range only; stages turn on, clamp in order and restore.</summary>
        [Fact]
        public void CustomAgeStagesValidateClampAndRestore()
        {
            // Settings entry 6 asks for a whole age; text, a fraction, 1 and 11 are each refused.
            Play.Fresh("key F7", "5", "6");
            foreach (string refused in new[] { "abc", "2.5", "1", "11" }) Assert.Contains("Enter a whole age in range.", Run(refused));
            // 2 is accepted and turns the stages on; the menu then shows child age 4.
            string menu = Run("2");
            Assert.Contains("Custom age stages: On", menu);
            Assert.Contains("Child age: 4\n", menu);
            // Entry 7 with 3 gives teenager age 5, one above the child age of 4, so the stages
            // stay in order.
            Assert.Contains("Teenager age: 5\n", Run("7", "3"));
            // Entry 4 turns the stages off and shows the native child age 6; turning them on again
            // brings back 4.
            menu = Run("4");
            Assert.Contains("Custom age stages: Off", menu);
            Assert.Contains("Child age: 6\n", menu);
            Assert.Contains("Child age: 4\n", Run("4"));
            // Entry 12 turns the stages off. Turning them on again now shows 6 and 14, so the
            // custom values were cleared.
            Assert.Contains("Custom age stages: Off", Run("12"));
            menu = Run("4", "cancel");
            Assert.Contains("Child age: 6\n", menu);
            Assert.Contains("Teenager age: 14\n", menu);
        }

        /// <summary>Kept bodies get weight and build back; a kept player skips the native drift.</summary>
        [Fact]
        public void KeptBodiesHoldWeightAndBuild()
        {
            // Player clan entry 2 (hero_maren), then Appearance progression, where entry 1 turns
            // preserve weight and build on.
            Assert.Contains("Preserve weight and build: On", Play.Fresh("key F7", "2", "2", "2", "1"));
            // After 3 days the kept hero still has 0.5 and 0.5, while the player has drifted to
            // 0.53 and 0.47.
            Assert.Contains("weight 0.5, build 0.5,", Run("cancel", "days 3", "show hero_maren"));
            Assert.Contains("weight 0.53, build 0.47,", Run("show main_hero"));
            // Turning the same option on for the player holds 0.53 and 0.47 through 2 more days.
            Run("key F7", "1", "2", "1", "cancel", "days 2");
            Assert.Contains("weight 0.53, build 0.47,", Run("show main_hero"));
            Assert.Contains("weight 0.53, build 0.47,", Run("show hero_osric"));
        }

        /// <summary>A paused hero keeps the remembered age, also for the native aging tick.</summary>
        [Fact]
        public void APausedAgeWinsBeforeTheNativeAgingTick()
        {
            // Waits 119 days and 12 hours after entry 8 is set to 23, then opens hero_maren's
            // progression menu; the age asserted below is held from here on.
            Play.Fresh("key F7", "5", "8", "23", "cancel", "days 119", "hours 12", "key F7", "2", "2", "2");
            Assert.Contains("Pause chronological aging: On", Run("2"));
            string frozen = Run("cancel", "hours 12", "days 2", "show hero_maren");
            Assert.DoesNotContain("Maren Stonehall has come of age.", frozen);
            // 22.9958 is 1/240 of a year, half a day, short of 23. It holds through 2.5 days, and
            // no coming-of-age message appears.
            Assert.Contains("age 22.9958,", frozen);
            // Turning the pause off lets her come of age within a day.
            Assert.Contains("[message] Maren Stonehall has come of age.", Run("key F7", "2", "2", "2", "2", "cancel", "days 1"));
        }

        /// <summary>The creation age is applied once and remembered.</summary>
        [Fact]
        public void TheCreationAgeIsAppliedOnceAndRemembered()
        {
            // During creation, field -19 set to 30 gives the player age 30.
            Assert.Contains("age 30,", Play.Fresh("create", "set -19 30", "call ExecuteDone", "show main_hero"));
            string state = Saved(SaveFileAfter("created"))[StateKey];
            // The creation age is saved as the hero's life.age and is not kept as a separate
            // creation entry.
            Assert.Contains(Entry("main_hero", "life.age", "30"), state);
            Assert.DoesNotContain("creation.age", state);
            Run("days 120");
            // A second creation-over event after 120 days, one year, does not reset the age to 30;
            // the player reaches 31.
            CampaignEvents.OnCharacterCreationIsOverEvent.Invoke(1);
            Assert.Contains("age 31,", Run("show main_hero"));
        }

        /// <summary>Neutral studio keys unless edited; no engine keys leave the body.</summary>
        [Fact]
        public void StudioKeysAreNeutralUnlessEdited()
        {
            Play.Fresh();
            // In show output, unedited studio digits always read 8, whatever the stored key holds
            // there.
            Assert.Equal(Fill(HeroOf("hero_maren").StaticBodyProperties.ToString(), '8'), Key(Run("show hero_maren")));
            string troop = Run("show northern_recruit");
            Assert.Equal(Fill(Raw(Range("northern_recruit").BodyPropertyMin), '8'), Key(troop, "min"));
            Assert.Equal(Fill(Raw(Range("northern_recruit").BodyPropertyMax), '8'), Key(troop, "max"));
            // Setting field 63 to 0.2 shows as digit 3 at that field.
            Assert.Equal(3, Nibble(Key(Run("key F7", "2", "2", "1", "set 63 0.2", "call ExecuteDone", "show hero_maren")), 63));
        }

        /// <summary>Without the pack, spawn postfixes keep an edited troop's generated body.</summary>
        [Fact]
        public void SpawnKeepsTheGeneratedBodyWithoutThePack()
        {
            Play.Fresh();
            // The minimum has every studio digit at 0 and the maximum every studio digit at F, the
            // widest studio range.
            BodyProperties min = Body(Fill(Raw(Range("sylvan_archer").BodyPropertyMin), '0')), max = Body(Fill(Raw(Range("sylvan_archer").BodyPropertyMax), 'F'));
            Run("load " + SaveFile("spawn", (StateKey, State(Entry("sylvan_archer", "morph", "1"), Entry("sylvan_archer", "troop.min", min.ToString()),
                Entry("sylvan_archer", "troop.max", max.ToString()))), (ChunkCountKey, 0)));
            Assert.True(BodyProperties.FromString(Run("spawn sylvan_archer 7").Trim(), out BodyProperties spawned));
            // The spawned body equals the native generator's result for the same range, seed 7 and
            // variation 0.
            Assert.Equal(MBBodyProperties.GetRandomBodyProperties(1, true, min, max, 7, 0f).ToString(), spawned.ToString());
            // It also differs from what RestoreProportions would give, so the studio fields were
            // not resampled on spawn.
            Assert.NotEqual(Restore(min, max, spawned, 7, 0f), spawned.ToString());
        }

        /// <summary>RestoreProportions rewrites only the studio fields with its sampling rules.</summary>
        [Fact]
        public void RestoreProportionsRewritesOnlyStudioFields()
        {
            // The minimum has non-studio digits 0 and studio digits low, the maximum F and high,
            // and the generated body is all A, so only studio digits may change.
            string Restored(char low, char high, int seed, float variation) => Restore(Plain('0', low), Plain('F', high), Plain('A', 'A'), seed, variation);
            // Equal ends give that digit, whatever the seed.
            Assert.Equal(Plain('A', '2').ToString(), Restored('2', '2', 5, 0f));
            Assert.Equal(Plain('A', '3').ToString(), Restored('7', 'F', -1, .5f));
            Assert.Equal(Plain('A', '4').ToString(), Restored('9', '5', -1, .25f));
            // A NaN or negative variation gives the low end, 7.
            Assert.Equal(Plain('A', '7').ToString(), Restored('7', 'F', -1, float.NaN));
            Assert.Equal(Plain('A', '7').ToString(), Restored('7', 'F', -1, -2f));
            // Seed 12345, range 4 to A and variation 0.2 sample each studio digit separately.
            string sampled = Restored('4', 'A', 12345, .2f), key = Key(sampled, "");
            int[] fields = Studio.Select(i => Nibble(key, i)).ToArray();
            // Samples stay within 3 to 12, and not all fields get the same value.
            Assert.All(fields, value => Assert.InRange(value, 3, 12));
            Assert.True(fields.Distinct().Count() > 1);
            // Setting the studio digits back to A gives exactly the generated body, so no other
            // digit changed.
            Assert.Equal(Plain('A', 'A').ToString(), sampled.Replace(key, Fill(key, 'A')));
            // The same seed gives the same result, and the next seed a different one.
            Assert.Equal(sampled, Restored('4', 'A', 12345, .2f));
            Assert.NotEqual(sampled, Restored('4', 'A', 12346, .2f));
        }
    }
}
