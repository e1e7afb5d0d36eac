using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.GauntletUI;
using TaleWorlds.MountAndBlade.GauntletUI.BodyGenerator;
using TaleWorlds.MountAndBlade.View.Screens;
using TaleWorlds.MountAndBlade.ViewModelCollection.FaceGenerator;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;
using Xunit;

namespace RenbeVo.Tests;

public class FaceToolsTests
{
    private const string Idle = "-, progress -, speed -, parameter -; face - at 0";
    private static string Presets => Path.Combine(Play.Documents, "RenbeVo", "Presets");
    private static int Faults => Regex.Matches(Play.Log,
        "Character preview could not update; change a preview control to retry.: .*: The current race has no character preview action set.").Count;
    private static string Unique(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 8);
    private static string Shown(string set, string action) => "Preview: action set as_human_" + set + ", dirt 0; channel 1: action " + action;

    private static XElement[] Panel(string movie) => XElement.Parse(Play.Run("prefab " + movie)).Descendants("Children").First().Elements().ToArray();
    private static string[] Values(XElement element, params string[] names) => names.Select(a => (string)element.Attribute(a)).ToArray();

    private static string Key()
    {
        Play.Run("call ExecuteCsExport");
        return (string)XElement.Parse(Input.GetClipboardText()).Element("BodyProperties").Attribute("key");
    }
    private static string Body(string key, string age = "30", string weight = "0.2") => $"<BodyProperties version=\"4\" age=\"{age}\" weight=\"{weight}\" build=\"0.8\" key=\"{key}\" />";
    private static string Preset(string key, string version = "1", string race = "0", string dirt = "0.5", string age = "30", string weight = "0.2") =>
        $"<DradatoAppearance version=\"{version}\" race=\"{race}\" female=\"false\" dirt=\"{dirt}\">{Body(key, age, weight)}</DradatoAppearance>";

    // Export copies race, sex, dirt and body; Import puts the same appearance on another character.
    [Fact]
    public void ExportCopiesTheAppearanceAndImportAppliesIt()
    {
        Assert.Contains("[message] Appearance copied, including colors, proportions and dirt.", Play.Fresh("bodygen hero_maren", "set -104 0.25", "call ExecuteCsExport"));
        string copied = Input.GetClipboardText();
        var root = XElement.Parse(copied);
        Assert.Equal(new[] { "1", "0", "true", "0.25" }, Values(root, "version", "race", "female", "dirt"));
        string body = Play.Run("show hero_maren").Split(new[] { "body " }, StringSplitOptions.None)[1].Trim();
        Assert.Equal(XElement.Parse(body).ToString(), root.Element("BodyProperties").ToString());

        string rows = Play.Fresh("bodygen main_hero", "call ExecuteCsImport", "rows");
        Assert.Contains("gender 1, race 0, undo True", rows);
        Assert.Contains("BodyProperties -104 Face dirt: = 0.25 ", rows);
        Play.Run("call ExecuteCsExport");
        Assert.Equal(copied, Input.GetClipboardText());
    }

    // Every refusal is shown as a message and leaves the face generator as it was; a bare body keeps race, sex and dirt.
    [Fact]
    public void ImportRefusesBadAppearancesBeforeAnyChange()
    {
        Play.Fresh("bodygen main_hero", "set -17 0.9", "set -104 0.3");
        string key = Key(), before = Play.Run("rows");
        var refusals = new Dictionary<string, string>
        {
            [""] = "The appearance data is empty or too large.",
            ["<Look />"] = "The appearance preset format is not supported.",
            [Preset(key, version: "2")] = "The appearance preset format is not supported.",
            [Preset(key, race: "2")] = "The appearance uses a race that is not installed.",
            [Preset(key, age: "2.5")] = "Appearance age must be a finite value between 3 and 128.",
            [Preset(key, weight: "1.5")] = "Appearance weight must be a finite number between 0 and 1.",
            [Preset(key, dirt: "1.5")] = "Appearance dirt must be a finite value between 0 and 1.",
            [Preset(key, dirt: "NaN")] = "Appearance dirt must be a finite value between 0 and 1.",
            ["<!DOCTYPE x [<!ENTITY e \"e\">]><x>&e;</x>"] = "DTD is prohibited",
        };
        foreach (var refusal in refusals)
        {
            Input.SetClipboardText(refusal.Key);
            Assert.Matches("^\\[message\\] " + Play.Title + ": .*" + Regex.Escape(refusal.Value), Play.Run("call ExecuteCsImport"));
            Assert.Equal(before, Play.Run("rows"));
        }

        Input.SetClipboardText(Body(key));
        string rows = Play.Run("call ExecuteCsImport", "rows");
        Assert.StartsWith("gender 0, race 0", rows);
        Assert.Contains("BodyProperties -17 Weight = 0.2 ", rows);
        Assert.Contains("BodyProperties -104 Face dirt: = 0.3 ", rows);
    }

    private static bool _failArmed;

    private static void FailWhenDirtShown(BodyGeneratorView __instance)
    {
        if (_failArmed && __instance.DataSource.BodyProperties.Any(r => r.KeyNo == -104 && r.Value == 0.625f))
        {
            _failArmed = false;
            throw new InvalidOperationException("The preview could not be rebuilt.");
        }
    }

    // A failure after the body was applied rolls the whole appearance back.
    [Fact]
    public void ImportRollsBackWhenApplyingFails()
    {
        Play.Fresh("bodygen main_hero", "set -17 0.9", "set -104 0.3");
        string key = Key(), before = Play.Run("rows");
        var harmony = new Harmony("renbevo.tests.facetools");
        harmony.Patch(AccessTools.Method(typeof(BodyGeneratorView), "RefreshCharacterEntity"), prefix: new HarmonyMethod(typeof(FaceToolsTests), nameof(FailWhenDirtShown)));
        try
        {
            _failArmed = true;
            Input.SetClipboardText(Preset(key, dirt: "0.625"));
            Assert.Equal("[message] " + Play.Title + ": The preview could not be rebuilt.\n", Play.Run("call ExecuteCsImport").Replace("\r", ""));
            Assert.Equal(before, Play.Run("rows"));
        }
        finally
        {
            _failArmed = false;
            harmony.UnpatchAll("renbevo.tests.facetools");
        }
    }

    // Save asks a name and writes the appearance to Presets/name.xml.
    [Fact]
    public void SaveWritesANamedPresetFile()
    {
        string name = Unique("Saved"), output = Play.Fresh("bodygen hero_maren", "set -104 0.4", "call ExecuteCsSave", name);
        Assert.Contains("== Save appearance preset ==", output);
        Assert.Contains("[message] Saved appearance preset: " + name, output);
        Play.Run("call ExecuteCsExport");
        Assert.Equal(Input.GetClipboardText(), File.ReadAllText(Path.Combine(Presets, name + ".xml")));
    }

    // Bad names keep the prompt open; a name is trimmed; replacing asks first and Cancel keeps the file.
    [Fact]
    public void SaveRefusesBadNamesAndAsksBeforeReplacing()
    {
        string name = Unique("Replace").PadRight(50, 'x');
        Play.Fresh("bodygen main_hero", "call ExecuteCsSave");
        foreach (string bad in new[] { " ", "a/b", "a..b", name + "y" })
        {
            Assert.Equal("Use 1–50 characters without file-name symbols.\n", Play.Run(bad).Replace("\r", ""));
            Assert.IsType<TextInquiryData>(InformationManager.OpenInquiry);
        }
        Assert.Contains("Saved appearance preset: " + name, Play.Run("  " + name + "  "));
        string path = Path.Combine(Presets, name + ".xml"), first = File.ReadAllText(path);

        string output = Play.Run("set -17 0.9", "call ExecuteCsSave", name);
        Assert.Contains("== Replace preset? ==\nA preset with this name already exists.", output.Replace("\r", ""));
        Assert.DoesNotContain("Saved", Play.Run("2"));
        Assert.Equal(first, File.ReadAllText(path));
        Play.Run("call ExecuteCsSave", name);
        Assert.Contains("Saved appearance preset: " + name, Play.Run("1"));
        Assert.Contains("weight=\"0.9\"", File.ReadAllText(path));
    }

    // Load says when nothing is saved, lists presets sorted by name and applies the chosen one.
    [Fact]
    public void LoadListsPresetsByNameAndAppliesTheChosenOne()
    {
        string aside = Unique(Presets);
        if (Directory.Exists(Presets)) Directory.Move(Presets, aside);
        try
        {
            Assert.Contains("[message] No appearance presets have been saved yet.", Play.Fresh("bodygen main_hero", "call ExecuteCsLoad"));
            string zed = Unique("Zed"), alpha = Unique("Alpha");
            Play.Run("set -17 0.2", "call ExecuteCsSave", zed, "set -17 0.9", "call ExecuteCsSave", alpha);
            string list = Play.Run("call ExecuteCsLoad").Replace("\r", "");
            Assert.Contains("== Load appearance preset ==\nSelect a saved appearance.\n  1. " + alpha + "\n  2. " + zed + "\n(answer", list);
            Assert.Contains("BodyProperties -17 Weight = 0.2 ", Play.Run("2", "rows"));
        }
        finally
        {
            if (Directory.Exists(aside))
            {
                if (Directory.Exists(Presets)) Directory.Delete(Presets, true);
                Directory.Move(aside, Presets);
            }
        }
    }

    // Expression and pose rows name their entry, toggles read On/Off, discrete rows whole numbers, others four decimals.
    [Fact]
    public void ValueLabelsShowNamesTogglesAndNumbers()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            string output = Play.Fresh("bodygen main_hero", "set -110 3", "set -113 4", "set -112 0", "set -115 0", "set -103 1", "set -17 0.7");
            foreach (string label in new[] { "Expression: = 3 CsValue=Suspicious (3)", "Pose: = 4 CsValue=Turn 3 (4)", "Automatic blinking: = 0 CsValue=Off (0)",
                "Animation playback: = 0 CsValue=Off (0)", "Mirror hairstyle: = 1 CsValue=On (1)", "Weight = 0.7 CsValue=0.7000" })
                Assert.Contains(label, output);
            Assert.Contains("CsPreview -111 Expression phase: = 0.5 CsValue=0.5000", Play.Run("rows"));

            var discrete = new FaceGenPropertyVM(1, 0f, 10f, new TextObject("Count"), 0, 0, 3.6f, 3.6f, null, null, null, true, true, true);
            object mixin = Bannerlord.UIExtenderEx.UIExtender.GetMixins(discrete).Single();
            Assert.Equal("4", mixin.GetType().GetProperty("CsValue").GetValue(mixin));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    // The label is raised again on every slider move and on each refresh.
    [Fact]
    public void ValueLabelFollowsSliderChangesAndRefreshes()
    {
        Play.Fresh("bodygen main_hero");
        FaceGenPropertyVM weight = Play.View.DataSource.BodyProperties.Single(r => r.KeyNo == -17);
        var raised = new List<string>();
        weight.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);
        Play.Run("set -17 0.7");
        Assert.Contains("CsValue", raised);
        raised.Clear();
        Play.Run("call RefreshValues");
        Assert.Contains("CsValue", raised);
    }

    // The row prefab is replaced, the body list takes it with new attributes, the hair panel gains the bound rows.
    [Fact]
    public void PrefabPatchesReshapeRowsBodyListAndHairPanel()
    {
        Play.Fresh();
        XElement row = XElement.Parse(Play.Run("prefab FaceGenProperty")).Elements().Single();
        Assert.Equal(new[] { "@Name", "@CsValue" }, row.Descendants("TextWidget").Select(t => (string)t.Attribute("Text")));
        XElement slider = row.Descendants("SliderWidget").Single();
        Assert.Equal(new[] { "@Min", "@Max", "@Value", "@IsDiscrete", "AddCommand" }, Values(slider, "MinValueFloat", "MaxValueFloat", "ValueFloat", "IsDiscrete", "Command.MousePressed"));

        XElement list = XElement.Parse(Play.Run("prefab FaceGenBody")).Descendants("NavigatableListPanel").Single();
        Assert.Equal(new[] { "{BodyProperties}", "0", "0", "15", "10000" }, Values(list, "DataSource", "PositionYOffset", "PositionXOffset", "MarginTop", "MaxIndex"));
        Assert.Equal("<FaceGenProperty HorizontalAlignment=\"Center\" MarginTop=\"14\" />", list.Element("ItemTemplate").Elements().Single().ToString());

        XElement[] hair = Panel("FaceGenHair");
        Assert.Equal(new[] { "FaceGenColorSelector", "NavigationScopeTargeter", "NavigatableListPanel" }, hair.Select(e => e.Name.LocalName));
        Assert.Equal("@CsEnabled", (string)hair[2].Attribute("IsVisible"));
        Assert.Equal(new[] { "{CsHair}", "{CsHairFlip}" }, hair[2].Descendants("FaceGenProperty").Select(e => (string)e.Attribute("DataSource")));
        string rows = Play.Run("bodygen main_hero", "rows");
        Assert.Contains("  CsHair -101 Hair color blend: = ", rows);
        Assert.Contains("  CsHairFlip -103 Mirror hairstyle: = ", rows);
    }

    // The tattoo row and the tools panel, shown while CsEnabled, bind the mixin's rows and commands.
    [Fact]
    public void ToolViewsBindTheMixinRowsAndCommands()
    {
        Play.Fresh();
        XElement[] taint = Panel("FaceGenTaint");
        Assert.Equal("TattooColor", (string)taint[0].Attribute("Id"));
        Assert.Equal("@CsEnabled", (string)taint[1].Attribute("IsVisible"));
        Assert.Equal("{CsTattoo}", (string)taint[1].Descendants("FaceGenProperty").Single().Attribute("DataSource"));

        XElement[] gen = Panel("FaceGen");
        Assert.Equal(new[] { "UndoRedoButtons", "CsTools" }, gen.Select(e => (string)e.Attribute("Id")));
        Assert.Equal("@CsEnabled", (string)gen[1].Attribute("IsVisible"));
        XElement preview = gen[1].Descendants("NavigatableListPanel").Single();
        Assert.Equal("{CsPreview}", (string)preview.Attribute("DataSource"));
        Assert.Equal("FaceGenProperty", preview.Element("ItemTemplate").Elements().Single().Name.LocalName);
        Assert.Equal(new[] { "ExecuteCsResetPreview", "ExecuteCsSave", "ExecuteCsLoad", "ExecuteCsImport", "ExecuteCsExport" },
            gen[1].Descendants("ButtonWidget").Select(b => (string)b.Attribute("Command.Click")));

        string rows = Play.Run("bodygen main_hero", "rows");
        Assert.Contains("  CsTattoo -102 Tattoo color blend: = ", rows);
        Assert.Equal(6, Regex.Matches(rows, "  CsPreview -11[0-5] ").Count);
    }

    // Without the studio (a multiplayer face generator) the tool rows carry no data and CsEnabled hides them.
    [Fact]
    public void ToolRowsAreEmptyWithoutTheStudio()
    {
        Play.Fresh();
        ScreenManager.PushScreen(new GauntletBodyGeneratorScreen(MBObjectManager.Instance.GetObject<CharacterObject>("main_hero"), true, null));
        string rows = Play.Run("rows");
        Assert.StartsWith("gender 0, race 0, undo False, redo False, CsEnabled=False", rows);
        Assert.DoesNotContain("  Cs", rows);
    }

    // Moving preview controls swaps in the facegen set and plays the chosen face animation and pose.
    [Fact]
    public void PreviewPlaysTheChosenExpressionAndPose()
    {
        string pose = Shown("female_facegen, female skin", "act_character_creation_female_default_side_to_side_2, progress 0, speed 1, parameter -; face cs_prev_");
        Assert.Contains(pose + "female_facegen_blink at 0", Play.Fresh("bodygen hero_maren", "tick", "set -113 3", "tick", "preview"));
        Assert.Contains(pose + "happy_still at 0", Play.Run("set -110 1", "set -112 0", "tick", "preview"));
    }

    // Moving a phase pauses playback, and the phases are applied while paused.
    [Fact]
    public void MovingAPhasePausesPlaybackAndAppliesThePhases()
    {
        string output = Play.Fresh("bodygen main_hero", "tick", "set -114 0.6", "rows", "tick", "preview");
        Assert.Contains("  CsPreview -115 Animation playback: = 0 ", output);
        string paused = Shown("facegen, male skin", "act_inventory_idle, progress 0.6, speed 0, parameter 0.6; face cs_prev_male_facegen_blink at 0.");
        Assert.Contains(paused + "5", output);
        Assert.Contains(paused + "25", Play.Run("set -111 0.25", "tick", "preview"));
    }

    // Reset puts the controls back, returns to the native set and starts the idle action once.
    [Fact]
    public void ResetRestoresTheControlsAndStartsTheIdleActionOnce()
    {
        Play.Fresh("bodygen main_hero", "tick", "set -110 2", "set -112 0", "set -113 2", "set -114 0.3", "set -111 0.9", "tick");
        string rows = Play.Run("call ExecuteCsResetPreview", "rows");
        foreach (string row in new[] { "-110 Expression: = 0 ", "-111 Expression phase: = 0.5 ", "-112 Automatic blinking: = 1 ", "-113 Pose: = 0 ", "-114 Pose phase: = 0 ", "-115 Animation playback: = 1 " })
            Assert.Contains("  CsPreview " + row, rows);
        Assert.Contains(Shown("warrior, male skin", "act_inventory_idle_start, progress 0, speed 1, parameter -; face - at 0"), Play.Run("tick", "preview"));
        Assert.Contains(Shown("warrior, male skin", Idle), Play.Run("set -17 0.7", "tick", "preview"));
    }

    // A race without the facegen set faults the preview once; it stays idle until a control changes.
    [Fact]
    public void AFailedTickFaultsThePreviewUntilAControlChanges()
    {
        int faults = Faults;
        Play.Fresh("create", "tick", "set -110 1", "tick", "race 1", "tick 3");
        Assert.Equal(faults + 1, Faults);
        Assert.Contains(Shown("warrior, male skin", Idle), Play.Run("race 0", "tick 3", "preview"));
        Assert.Equal(faults + 1, Faults);
        Assert.Contains(Shown("facegen, male skin", "act_inventory_idle, progress 0, speed 1, parameter -; face cs_prev_happy_still at 0"), Play.Run("set -112 0", "tick 2", "preview"));
        Assert.Equal(faults + 1, Faults);
    }

    // The face dirt reaches the skin built by a preview refresh and no other skin.
    [Fact]
    public void FaceDirtReachesSkinOnlyDuringAPreviewRefresh()
    {
        Assert.Contains("Preview: action set as_human_warrior, male skin, dirt 0.4;", Play.Fresh("bodygen main_hero", "set -104 0.4", "tick", "preview"));
        var other = new MBAgentVisuals();
        other.AddSkinMeshes(new SkinGenerationParams { _faceDirtAmount = 0.1f }, Play.View.BodyGen.CurrentBodyProperties, true, true);
        Assert.Equal(0.1f, other.SkinParams._faceDirtAmount);
    }
}
