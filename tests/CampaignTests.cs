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
using TaleWorlds.ObjectSystem;
using Xunit;

namespace RenbeVo.Tests;

public class CampaignTests
{
    const string S = "dradato_cs_state_v1", C = S + "_chunks", K = S + "_chunk_", Preview = "Correct young female save previews: ", Protect = "Protect player on coming of age: ", Tableau = "Save preview of hero_maren: ";
    const int Limit = 16384;
    static readonly int[] Studio = Enumerable.Range(63, 33).Concat(Enumerable.Range(104, 3)).ToArray();
    static Type T(string name) => AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "RenbeVo").GetType("DRADATO.CharacterStudio." + name);
    static string ViewFile => Path.Combine(Play.Documents, "RenbeVo", "view.xml");
    static void ViewCache(bool? value) => AccessTools.Field(T("StudioViewOptions"), "_correctSex").SetValue(null, value);
    static void ViewOption(bool on) => AccessTools.Method(T("StudioViewOptions"), "SetCorrectSex").Invoke(null, new object[] { on });
    static Hero H(string id) => Campaign.Current.Heroes.Single(h => h.CharacterObject.StringId == id);
    static MBBodyProperty Range(string id) => MBObjectManager.Instance.GetObject<CharacterObject>(id).BodyPropertyRange;
    static CampaignBehaviorBase Store => Play.Host.Starter.CampaignBehaviors.Single(b => b.GetType().Name == "StudioStore");
    static string Settings() => Run("key F7", "5", "cancel");
    static string Temp(string name) => Path.Combine(Play.Home, name + ".xml");
    static string Entry(string id, string key, string value) => new XElement("entry", new XAttribute("id", id), new XAttribute("key", key), value).ToString(SaveOptions.DisableFormatting);
    static string State(params string[] entries) => "<studio version=\"1\">" + string.Concat(entries) + "</studio>";
    static Dictionary<string, string> Saved(string path) => XElement.Load(path).Elements("value").ToDictionary(v => (string)v.Attribute("key"), v => v.Value);
    static string Key(string output, string label = "body") => Regex.Match(output, label + @"\s*<BodyProperties [^>]*key=""([0-9A-F]{128})""").Groups[1].Value;
    static int Spot(int field) => (1 + field / 16) * 16 + 15 - field % 16;
    static int Nibble(string key, int field) => Convert.ToInt32(key.Substring(Spot(field), 1), 16);
    static string Fill(string key, char value) { char[] c = key.ToCharArray(); foreach (int i in Studio) c[Spot(i)] = value; return new string(c); }
    static string Raw(BodyProperties body) => body.StaticProperties.ToString();
    static BodyProperties Plain(char rest, char studio) => Body(Fill(new string(rest, 128), studio));
    static BodyProperties Body(string key) => BodyProperties.FromString("<BodyProperties version=\"4\" age=\"21\" weight=\"0.3\" build=\"0.7\" key=\"" + key + "\" />", out BodyProperties body) ? body : default;

    static string Restore(BodyProperties min, BodyProperties max, BodyProperties generated, int seed, float variation) => AccessTools.Method(T("RandomAppearance"), "RestoreProportions").Invoke(null, new object[] { min, max, generated, seed, variation }).ToString();

    // A hand-made save: no heroes, the clock at 0 and the given SyncData values.
    static string SaveFile(string name, params (string Key, object Value)[] values)
    {
        new XElement("save", new XAttribute("time", 0), values.Select(v => new XElement("value", new XAttribute("key", v.Key),
            new XAttribute("type", v.Value is int ? "int" : "string"), v.Value))).Save(Temp(name));
        return Temp(name);
    }

    static Data D(params object[] pairs) => new Data(pairs);
    static string Run(params string[] lines) => Play.Run(lines);
    static string Since(string before) => Play.Log.Substring(before.Length);
    static string SaveFileAfter(string name) { Run("save " + Temp(name)); return Temp(name); }

    sealed class Data : IDataStore
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Data(object[] pairs) { for (int i = 0; i < pairs.Length; i += 2) _values[(string)pairs[i]] = pairs[i + 1]; }
        public bool IsSaving => false;
        public bool IsLoading => true;
        public bool SyncData<TValue>(string key, ref TValue data) { bool found = _values.TryGetValue(key, out object v); if (found) data = (TValue)v; return found; }
    }

    // Job 1: options and dirt go into one direct state and come back.
    [Fact]
    public void TheStoreGoesIntoTheSaveAndComesBack()
    {
        Play.Fresh("key F7", "5", "2", "cancel", "key F7", "1", "1", "set -104 0.4", "call ExecuteDone", "save " + Temp("roundtrip"));
        var saved = Saved(Temp("roundtrip"));
        Assert.Contains(Entry("$options", "protectPlayerAge", "1"), saved[S]);
        Assert.Equal("0", saved[C]);
        Assert.Contains(Protect + "Off", Run("new", "key F7", "5", "cancel"));
        Assert.Contains("dirt 0.4\n", Run("load " + Temp("roundtrip"), "show main_hero"));
        Assert.Contains(Protect + "On", Settings());
    }

    // Job 1: a large state is chunked by UTF-8 bytes, never inside a pair, and reloads.
    [Fact]
    public void ALargeStoreIsChunkedByBytesAndComesBack()
    {
        string prefix = "<studio version=\"1\"><entry id=\"sylvan_archer\" key=\"troop.name\">";
        string name = new string('x', ((Limit - Encoding.UTF8.GetByteCount(prefix) - 2) % 4 + 4) % 4) + string.Concat(Enumerable.Repeat("\U0001F600", 5000));
        Play.Fresh("load " + SaveFile("big", (S, State(Entry("sylvan_archer", "troop.name", name))), (C, 0)), "save " + Temp("chunked"));
        var saved = Saved(Temp("chunked"));
        Assert.Equal(("", "2"), (saved[S], saved[C]));
        Assert.Equal(Limit - 2, Encoding.UTF8.GetByteCount(saved[K + "0"]));
        Assert.Equal(prefix + name + "</entry></studio>", saved[K + "0"] + saved[K + "1"]);
        Assert.Contains("sylvan_archer: " + name + " (troop template)", Run("new", "load " + Temp("chunked"), "show sylvan_archer"));
    }

    // Job 1: each corrupt form fails the load; values and dirt stay until a valid load.
    [Fact]
    public void ACorruptSaveFailsAndLeavesTheStore()
    {
        string before = Play.Log;
        Assert.Contains("[error] InvalidDataException: " + Play.Title + " saved chunk count is out of range.", Play.Fresh("load " + SaveFile("corrupt", (S, ""), (C, -1))));
        Assert.Contains("Could not load saved character edits", Since(before));
        Play.Fresh("key F7", "5", "2", "cancel", "key F7", "1", "1", "set -104 0.4", "call ExecuteDone");
        string valid = State(Entry("$options", "customAge", "1"));
        var cases = new (Data Data, string Reason)[]
        {
            (D(S, "", C, -1), "count is out of range"), (D(S, "", C, 4097), "count is out of range"),
            (D(C, 1, K + "0", valid), "manifest is missing"), (D(S, ""), "manifest is missing"), (D(S, "", C, 0), "manifest is missing"),
            (D(S, valid, C, 1, K + "0", valid), "both direct and chunked"), (D(S, "", C, 2, K + "0", valid), "chunk 1 is missing"),
            (D(S, "", C, 1, K + "0", new string(' ', Limit + 1)), "chunk 0 is missing"), (D(S, "", C, 1, K + "0", ""), "chunk 0 is missing"),
            (D(S, "<studio version=\"1\">"), "Unexpected end of file"), (D(S, "<save version=\"1\" />"), "unsupported format"),
            (D(S, "<studio version=\"2\" />"), "unsupported format"), (D(S, State("<item id=\"a\" key=\"b\" />")), "malformed entry"),
            (D(S, State(Entry(" ", "b", "1"))), "malformed entry"), (D(S, State("<entry id=\"a\" key=\"b\"><x /></entry>")), "malformed entry"),
            (D(S, State(Entry("a", "b", "1"), Entry("a", "b", "2"))), "duplicate entries")
        };
        foreach (var corrupt in cases) Assert.Contains(corrupt.Reason, Record.Exception(() => Store.SyncData(corrupt.Data))?.Message ?? "loaded");
        Assert.Contains("dirt 0.4\n", Run("show main_hero"));
        Assert.Contains(Protect + "On", Settings());
        Store.SyncData(D(S, "", C, 2, K + "0", valid.Substring(0, 20), K + "1", valid.Substring(20)));
        Assert.Contains("dirt 0\n", Run("show main_hero"));
        Assert.Contains(Protect + "Off", Settings());
        Assert.Contains("Custom age stages: On", Settings());
    }

    // Job 2: session launch restores captured troops, reapplies entries and dirt, skips heroes, bad troops and bad dirt.
    [Fact]
    public void SessionLaunchRestoresTroopsAndDirtAndDiscardsBadEntries()
    {
        Assert.Contains("Character renamed to Bran.", Play.Fresh("key F7", "4", "sylvan_archer", "1", "7", "Bran"));
        string before = Play.Log, kept = Entry("northern_recruit", "troop.min", "bad") + Entry("northern_archer", "troop.beard", "braids") +
            Entry("hero_maren", "troop.name", "Nobody") + Entry("hero_maren", "dirt", "0.25") + Entry("ghost", "dirt", "0.5");
        Store.SyncData(D(S, State(kept, Entry("hero_osric", "dirt", "1.5"), Entry("hero_tobin", "dirt", "abc"))));
        CampaignEvents.OnSessionLaunchedEvent.Invoke(Play.Host.Starter);
        Assert.Contains("sylvan_archer: Sylvan Archer (troop template)", Run("show sylvan_archer"));
        Assert.Contains("beard \"braids\"", Run("show northern_archer"));
        Assert.Matches("hero_maren: Maren Stonehall .*\n.*dirt 0.25\n", Run("show hero_maren"));
        Assert.Contains("dirt 0\n", Run("show hero_osric"));
        foreach (string line in new[] { "Unable to restore troop northern_recruit", "Discarded invalid saved face dirt for hero_osric.",
            "Discarded invalid saved face dirt for hero_tobin.", "Campaign character overrides restored: 5 entries." })
            Assert.Contains(line, Since(before));
        Assert.Equal(State(kept), Saved(SaveFileAfter("session"))[S]);
    }

    // Job 3: pausing holds every age through hourly and daily ticks; off drops the records.
    [Fact]
    public void PausedAgingHoldsEveryHeroAndOffDropsTheRecords()
    {
        Assert.Contains("Pause aging for every hero: On", Play.Fresh("key F7", "5", "1"));
        Assert.Contains("age 25,", Run("cancel", "hours 5", "days 2", "show main_hero"));
        Assert.Contains("age 12,", Run("show hero_tobin"));
        Assert.Contains("Pause aging for every hero: Off", Run("key F7", "5", "1"));
        Assert.Contains("age 25.0083,", Run("cancel", "hours 24", "show main_hero"));
        Assert.DoesNotContain("life.globalAge", Saved(SaveFileAfter("paused"))[S]);
    }

    // Job 3: the four handlers skip a protected player but not other heroes.
    [Fact]
    public void AProtectedPlayerSkipsTheComingOfAgeHandlers()
    {
        Assert.Contains(Protect + "On", Play.Fresh("key F7", "5", "2"));
        Assert.DoesNotContain("Aldric", Run("8", "26", "cancel", "days 121"));
        string maren = Run("key F7", "5", "8", "23", "cancel", "days 1");
        foreach (string handler in new[] { " has come of age.", " receives a banner.", " leaves home to lead a party.", " moves to the clan's home settlement." })
            Assert.Contains("[message] Maren Stonehall" + handler, maren);
    }

    // Jobs 3 and 6: the preview correction and its campaign-wide off switch.
    [Fact]
    public void ThePreviewCorrectionHoldsForEveryCampaign()
    {
        try
        {
            Play.Fresh("key F7", "2", "2", "1", "set -19 10", "call ExecuteDone");
            Assert.Contains(Tableau + "female skin.", Run("tableau hero_maren"));
            Assert.Contains(Preview + "Off (all campaigns)", Run("key F7", "5", "3", "cancel"));
            Assert.Contains("correctSex=\"false\"", File.ReadAllText(ViewFile));
            Assert.Contains(Tableau + "male skin.", Run("tableau hero_maren"));
            Play.Fresh();
            Assert.Contains(Preview + "Off", Settings());
            Assert.Contains(Preview + "On", Run("key F7", "5", "3", "cancel"));
        }
        finally { ViewOption(true); }
    }

    // The view file is read once; unreadable or unknown content leaves the correction on.
    [Fact]
    public void AnUnreadableViewFileLeavesTheCorrectionOn()
    {
        const string off = "<CharacterStudioView version=\"1\" correctSex=\"false\" />";
        try
        {
            Play.Fresh();
            Directory.CreateDirectory(Path.GetDirectoryName(ViewFile));
            File.WriteAllText(ViewFile, off);
            ViewCache(null);
            Assert.Contains(Preview + "Off", Settings());
            foreach (var (text, unreadable) in new[] { ("not xml", true), ("<CharacterStudioView correctSex=\"false\">" + new string(' ', 5000) + "</CharacterStudioView>", true), ("<Other correctSex=\"false\" />", false) })
            {
                string before = Play.Log;
                File.WriteAllText(ViewFile, text);
                ViewCache(null);
                Assert.Contains(Preview + "On", Settings());
                Assert.Equal(unreadable, Since(before).Contains("Save-preview preference could not be read; the default correction remains enabled"));
            }
            File.WriteAllText(ViewFile, off);
            Assert.Contains(Preview + "On", Settings());
        }
        finally { ViewOption(true); }
    }

    // Job 3: whole ages in range only; stages turn on, clamp in order and restore.
    [Fact]
    public void CustomAgeStagesValidateClampAndRestore()
    {
        Play.Fresh("key F7", "5", "6");
        foreach (string refused in new[] { "abc", "2.5", "1", "11" }) Assert.Contains("Enter a whole age in range.", Run(refused));
        string menu = Run("2");
        Assert.Contains("Custom age stages: On", menu);
        Assert.Contains("Child age: 4\n", menu);
        Assert.Contains("Teenager age: 5\n", Run("7", "3"));
        menu = Run("4");
        Assert.Contains("Custom age stages: Off", menu);
        Assert.Contains("Child age: 6\n", menu);
        Assert.Contains("Child age: 4\n", Run("4"));
        Assert.Contains("Custom age stages: Off", Run("12"));
        menu = Run("4", "cancel");
        Assert.Contains("Child age: 6\n", menu);
        Assert.Contains("Teenager age: 14\n", menu);
    }

    // Job 4: kept bodies get weight and build back; a kept player skips the native drift.
    [Fact]
    public void KeptBodiesHoldWeightAndBuild()
    {
        Assert.Contains("Preserve weight and build: On", Play.Fresh("key F7", "2", "2", "2", "1"));
        Assert.Contains("weight 0.5, build 0.5,", Run("cancel", "days 3", "show hero_maren"));
        Assert.Contains("weight 0.53, build 0.47,", Run("show main_hero"));
        Run("key F7", "1", "2", "1", "cancel", "days 2");
        Assert.Contains("weight 0.53, build 0.47,", Run("show main_hero"));
        Assert.Contains("weight 0.53, build 0.47,", Run("show hero_osric"));
    }

    // Job 4: a paused hero keeps the remembered age, also for the native aging tick.
    [Fact]
    public void APausedAgeWinsBeforeTheNativeAgingTick()
    {
        Play.Fresh("key F7", "5", "8", "23", "cancel", "days 119", "hours 12", "key F7", "2", "2", "2");
        Assert.Contains("Pause chronological aging: On", Run("2"));
        string frozen = Run("cancel", "hours 12", "days 2", "show hero_maren");
        Assert.DoesNotContain("Maren Stonehall has come of age.", frozen);
        Assert.Contains("age 22.9958,", frozen);
        Assert.Contains("[message] Maren Stonehall has come of age.", Run("key F7", "2", "2", "2", "2", "cancel", "days 1"));
    }

    // Job 5: the creation age is applied once and remembered.
    [Fact]
    public void TheCreationAgeIsAppliedOnceAndRemembered()
    {
        Assert.Contains("age 30,", Play.Fresh("create", "set -19 30", "call ExecuteDone", "show main_hero"));
        string state = Saved(SaveFileAfter("created"))[S];
        Assert.Contains(Entry("main_hero", "life.age", "30"), state);
        Assert.DoesNotContain("creation.age", state);
        Run("days 120");
        CampaignEvents.OnCharacterCreationIsOverEvent.Invoke(1);
        Assert.Contains("age 31,", Run("show main_hero"));
    }

    // Job 7: neutral studio keys unless edited; no engine keys leave the body.
    [Fact]
    public void StudioKeysAreNeutralUnlessEdited()
    {
        Play.Fresh();
        Assert.Equal(Fill(H("hero_maren").StaticBodyProperties.ToString(), '8'), Key(Run("show hero_maren")));
        string troop = Run("show northern_recruit");
        Assert.Equal(Fill(Raw(Range("northern_recruit").BodyPropertyMin), '8'), Key(troop, "min"));
        Assert.Equal(Fill(Raw(Range("northern_recruit").BodyPropertyMax), '8'), Key(troop, "max"));
        Assert.Equal(3, Nibble(Key(Run("key F7", "2", "2", "1", "set 63 0.2", "call ExecuteDone", "show hero_maren")), 63));
        string raw = H("hero_tobin").StaticBodyProperties.ToString();
        H("hero_tobin").SetBirthDay(CampaignTime.YearsFromNow(-2f));
        Assert.Equal(raw, Key(Run("show hero_tobin")));
        H("hero_tobin").SetBirthDay(CampaignTime.YearsFromNow(-4f));
        Assert.Equal(Fill(raw, '8'), Key(Run("show hero_tobin")));
    }

    // Job 8: without the pack, spawn postfixes keep an edited troop's generated body.
    [Fact]
    public void SpawnKeepsTheGeneratedBodyWithoutThePack()
    {
        Play.Fresh();
        BodyProperties min = Body(Fill(Raw(Range("sylvan_archer").BodyPropertyMin), '0')), max = Body(Fill(Raw(Range("sylvan_archer").BodyPropertyMax), 'F'));
        Run("load " + SaveFile("spawn", (S, State(Entry("sylvan_archer", "morph", "1"), Entry("sylvan_archer", "troop.min", min.ToString()),
            Entry("sylvan_archer", "troop.max", max.ToString()))), (C, 0)));
        Assert.True(BodyProperties.FromString(Run("spawn sylvan_archer 7").Trim(), out BodyProperties spawned));
        Assert.Equal(MBBodyProperties.GetRandomBodyProperties(1, true, min, max, 7, 0f).ToString(), spawned.ToString());
        Assert.NotEqual(Restore(min, max, spawned, 7, 0f), spawned.ToString());
    }

    // RestoreProportions rewrites only the studio fields with its sampling rules.
    [Fact]
    public void RestoreProportionsRewritesOnlyStudioFields()
    {
        string R(char low, char high, int seed, float variation) => Restore(Plain('0', low), Plain('F', high), Plain('A', 'A'), seed, variation);
        Assert.Equal(Plain('A', '2').ToString(), R('2', '2', 5, 0f));
        Assert.Equal(Plain('A', '3').ToString(), R('7', 'F', -1, .5f));
        Assert.Equal(Plain('A', '4').ToString(), R('9', '5', -1, .25f));
        Assert.Equal(Plain('A', '7').ToString(), R('7', 'F', -1, float.NaN));
        Assert.Equal(Plain('A', '7').ToString(), R('7', 'F', -1, -2f));
        string sampled = R('4', 'A', 12345, .2f), key = Key(sampled, "");
        int[] fields = Studio.Select(i => Nibble(key, i)).ToArray();
        Assert.All(fields, value => Assert.InRange(value, 3, 12));
        Assert.True(fields.Distinct().Count() > 1);
        Assert.Equal(Plain('A', 'A').ToString(), sampled.Replace(key, Fill(key, 'A')));
        Assert.Equal(sampled, R('4', 'A', 12345, .2f));
        Assert.NotEqual(sampled, R('4', 'A', 12346, .2f));
    }
}
