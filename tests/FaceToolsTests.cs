/*
 * Drives the face generator through the shared Play host with text commands such as bodygen, set,
 * call, tick, preview and rows, then checks what the host printed, the clipboard, the preset files
 * and the log. Each test starts with Play.Fresh, so it begins on a new campaign with no open
 * inquiry, and later commands act on the screen that bodygen opened. Helpers build preset XML and
 * read back the exported key, so an import can be compared against the state before it. One test
 * patches BodyGeneratorView with Harmony and another moves the Presets folder aside, and both undo
 * this in finally blocks because the host and folders are shared by every test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using HarmonyLib;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.GauntletUI.BodyGenerator;
using TaleWorlds.MountAndBlade.ViewModelCollection.FaceGenerator;
using TaleWorlds.ScreenSystem;
using Xunit;

namespace RenbeVo.Tests
{
    public class FaceToolsTests
    {
        /// <summary>
        /// The expected preview action text when no action parameter or face animation is active.
        /// It is passed to Shown to describe the idle state.
        /// </summary>
        private const string Idle = "-, progress -, speed -, parameter -; face - at 0";
        /// <summary>
        /// Recomputed on each read because Documents searches the temporary home folder for the
        /// game's documents folder.
        /// </summary>
        private static string Presets => Path.Combine(Play.Documents, "RenbeVo", "Presets");
        /// <summary>
        /// Counts the preview-fault lines in the log. The log accumulates over the whole test
        /// process, so tests compare the count before and after rather than expecting a fixed
        /// number.
        /// </summary>
        private static int Faults => Regex.Matches(Play.Log,
            "Character preview could not update; change a preview control to retry.: .*: The current race has no character preview action set.").Count;
        /// <summary>
        /// Appends the first eight hex digits of a new GUID so preset names do not collide in the
        /// shared Presets folder. For example, "Saved" becomes a 13-character name.
        /// </summary>
        private static string Unique(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Builds the expected preview line. The set is appended to "as_human_", and dirt is fixed
        /// at 0, so it only fits previews without face dirt; Shown("warrior, male skin", Idle)
        /// matches the idle human warrior set.
        /// </summary>
        private static string Shown(string set, string action) => "Preview: action set as_human_" + set + ", dirt 0; channel 1: action " + action;

        /// <summary>
        /// Parses the prefab XML the host printed and returns the direct children of the first
        /// Children element, so callers pick panels by position, e.g. [2] for the third.
        /// </summary>
        private static XElement[] Panel(string movie) => XElement.Parse(Play.Run("prefab " + movie)).Descendants("Children").First().Elements().ToArray();
        /// <summary>
        /// Reads the named attributes in order; a missing attribute becomes null through the string
        /// cast, which makes the array comparison fail.
        /// </summary>
        private static string[] Values(XElement element, params string[] names) => names.Select(a => (string)element.Attribute(a)).ToArray();

        /// <summary>
        /// Runs the export and pulls the key attribute from its BodyProperties element. This
        /// overwrites the clipboard, so callers set it again before importing.
        /// </summary>
        private static string Key()
        {
            Play.Run("call ExecuteCsExport");
            return (string)XElement.Parse(Input.GetClipboardText()).Element("BodyProperties").Attribute("key");
        }
        /// <summary>
        /// Defaults are all accepted by Import, so each refusal case overrides exactly one argument
        /// to make just that field invalid.
        /// </summary>
        private static string Preset(string key, string version = "1", string race = "0", string dirt = "0.5", string age = "30", string weight = "0.2") =>
            $"<DradatoAppearance version=\"{version}\" race=\"{race}\" female=\"false\" dirt=\"{dirt}\">{Play.BodyXml(key, age, weight)}</DradatoAppearance>";

        /// <summary>Export copies race, sex, dirt and body; Import puts the same appearance on another character.</summary>
        [Fact]
        public void ExportCopiesTheAppearanceAndImportAppliesIt()
        {
            // Row -104 is face dirt, so the exported dirt should read 0.25.
            Assert.Contains("[message] Appearance copied, including colors, proportions and dirt.", Play.Fresh("bodygen hero_maren", "set -104 0.25", "call ExecuteCsExport"));
            string copied = Input.GetClipboardText();
            var root = XElement.Parse(copied);
            Assert.Equal(new[] { "1", "0", "true", "0.25" }, Values(root, "version", "race", "female", "dirt"));
            // Takes the text after "body " in the show output. Parsing both sides and calling
            // ToString compares the elements regardless of formatting.
            string body = Play.Run("show hero_maren").Split(new[] { "body " }, StringSplitOptions.None)[1].Trim();
            Assert.Equal(XElement.Parse(body).ToString(), root.Element("BodyProperties").ToString());

            // A new campaign and another character, so the import has to carry sex, race and dirt
            // across from the copied text alone.
            string rows = Play.Fresh("bodygen main_hero", "call ExecuteCsImport", "rows");
            Assert.Contains("gender 1, race 0, undo True", rows);
            Assert.Contains("BodyProperties -104 Face dirt: = 0.25 ", rows);
            // Exporting again must give exactly the copied text, so Import followed by Export
            // loses nothing.
            Play.Run("call ExecuteCsExport");
            Assert.Equal(copied, Input.GetClipboardText());
        }

        /// <summary>Every refusal is shown as a message and leaves the face generator as it was; a bare body keeps race, sex and dirt.</summary>
        [Fact]
        public void ImportRefusesBadAppearancesBeforeAnyChange()
        {
            // Weight and dirt are moved off their defaults so any change made by a refused import
            // shows up in rows.
            Play.Fresh("bodygen main_hero", "set -17 0.9", "set -104 0.3");
            // The key comes from the current character, so in each Preset case only the overridden
            // field is wrong.
            string key = Key(), before = Play.Run("rows");
            // Values are substrings matched after the title; the last case checks that the XML
            // parser rejects a document type definition before expanding the entity.
            var refusals = new Dictionary<string, string>
            {
                [""] = "The appearance data is empty or too large.",
                ["<Look />"] = "The appearance preset format is not supported.",
                [Preset(key, version: "2")] = "The appearance preset format is not supported.",
                [Preset(key, race: "2")] = "The appearance uses a race that is not installed.",
                [Preset(key, age: "2.5")] = "Appearance age must be a finite value between 3 and 128.",
                [Preset(key, weight: "1.5")] = "Appearance weight must be a finite number between 0 and 1.",
                [Preset(key, dirt: "NaN")] = "Appearance dirt must be a finite value between 0 and 1.",
                ["<!DOCTYPE x [<!ENTITY e \"e\">]><x>&e;</x>"] = "DTD is prohibited",
            };
            foreach (var refusal in refusals)
            {
                Input.SetClipboardText(refusal.Key);
                Assert.Matches("^\\[message\\] " + Play.Title + ": .*" + Regex.Escape(refusal.Value), Play.Run("call ExecuteCsImport"));
                // The whole rows output must equal the earlier snapshot, so even a partial change
                // counts as a failure.
                Assert.Equal(before, Play.Run("rows"));
            }

            // A bare BodyProperties element with no wrapper; its weight 0.2 comes from BodyXml's
            // default.
            Input.SetClipboardText(Play.BodyXml(key));
            string rows = Play.Run("call ExecuteCsImport", "rows");
            // Sex and race stay as they were while weight takes the body's 0.2 and dirt keeps the
            // earlier 0.3.
            Assert.StartsWith("gender 0, race 0", rows);
            Assert.Contains("BodyProperties -17 Weight = 0.2 ", rows);
            Assert.Contains("BodyProperties -104 Face dirt: = 0.3 ", rows);
        }

        /// <summary>
        /// Static because the Harmony prefix is a static method; it arms a single failure and is
        /// cleared again in finally.
        /// </summary>
        private static bool _failArmed;

        /// <summary>
        /// Harmony prefix on RefreshCharacterEntity; Harmony supplies the patched view through the
        /// __instance parameter. It throws only once the dirt row shows the imported 0.625, that is
        /// after the body was applied. It disarms before throwing so the rollback's own refresh
        /// runs normally.
        /// </summary>
        private static void FailWhenDirtShown(BodyGeneratorView __instance)
        {
            if (_failArmed && __instance.DataSource.BodyProperties.Any(r => r.KeyNo == -104 && r.Value == 0.625f))
            {
                _failArmed = false;
                throw new InvalidOperationException("The preview could not be rebuilt.");
            }
        }

        /// <summary>A failure after the body was applied rolls the whole appearance back.</summary>
        [Fact]
        public void ImportRollsBackWhenApplyingFails()
        {
            Play.Fresh("bodygen main_hero", "set -17 0.9", "set -104 0.3");
            string key = Key(), before = Play.Run("rows");
            var harmony = new Harmony("renbevo.tests.facetools");
            // The prefix runs before every RefreshCharacterEntity call while the patch is in
            // place.
            harmony.Patch(AccessTools.Method(typeof(BodyGeneratorView), "RefreshCharacterEntity"), prefix: new HarmonyMethod(typeof(FaceToolsTests), nameof(FailWhenDirtShown)));
            try
            {
                _failArmed = true;
                // 0.625 is 5/8 and exact as a float, so the equality test in FailWhenDirtShown can
                // match it.
                Input.SetClipboardText(Preset(key, dirt: "0.625"));
                Assert.Equal("[message] " + Play.Title + ": The preview could not be rebuilt.\n", Play.Run("call ExecuteCsImport"));
                Assert.Equal(before, Play.Run("rows"));
            }
            finally
            {
                _failArmed = false;
                // Removes only patches owned by this id, leaving the module's own patches on the
                // same methods.
                harmony.UnpatchAll("renbevo.tests.facetools");
            }
        }

        /// <summary>Save asks a name and writes the appearance to Presets/name.xml.</summary>
        [Fact]
        public void SaveWritesANamedPresetFile()
        {
            // The name is typed as the next line, answering the text prompt that Save opens.
            string name = Unique("Saved"), output = Play.Fresh("bodygen hero_maren", "set -104 0.4", "call ExecuteCsSave", name);
            Assert.Contains("== Save appearance preset ==", output);
            Assert.Contains("[message] Saved appearance preset: " + name, output);
            Play.Run("call ExecuteCsExport");
            // The saved file must be byte-for-byte the text Export produces for the same
            // appearance.
            Assert.Equal(Input.GetClipboardText(), File.ReadAllText(Path.Combine(Presets, name + ".xml")));
        }

        /// <summary>Bad names keep the prompt open; a name is trimmed; replacing asks first and Cancel keeps the file.</summary>
        [Fact]
        public void SaveRefusesBadNamesAndAsksBeforeReplacing()
        {
            // Unique gives "Replace" plus eight hex digits, 15 characters, and padding makes
            // exactly 50, the longest allowed; name + "y" is 51 and must be refused.
            string name = Unique("Replace").PadRight(50, 'x');
            Play.Fresh("bodygen main_hero", "call ExecuteCsSave");
            foreach (string bad in new[] { " ", "a/b", "a..b", name + "y" })
            {
                Assert.Equal("Use 1–50 characters without file-name symbols.\n", Play.Run(bad));
                // After each refusal the text prompt is still the open inquiry, so the next line
                // is read as another name.
                Assert.IsType<TextInquiryData>(InformationManager.OpenInquiry);
            }
            // Surrounding spaces are trimmed, so the file is saved under the 50-character name.
            Assert.Contains("Saved appearance preset: " + name, Play.Run("  " + name + "  "));
            string path = Path.Combine(Presets, name + ".xml"), first = File.ReadAllText(path);

            // Weight changes to 0.9 before saving again under the same name, so a replaced file is
            // detectable.
            string output = Play.Run("set -17 0.9", "call ExecuteCsSave", name);
            Assert.Contains("== Replace preset? ==\nA preset with this name already exists.", output);
            // Answer 2 declines the replacement, leaving the first file unchanged.
            Assert.DoesNotContain("Saved", Play.Run("2"));
            Assert.Equal(first, File.ReadAllText(path));
            Play.Run("call ExecuteCsSave", name);
            // Answer 1 confirms, and the file then holds the new weight.
            Assert.Contains("Saved appearance preset: " + name, Play.Run("1"));
            Assert.Contains("weight=\"0.9\"", File.ReadAllText(path));
        }

        /// <summary>Load says when nothing is saved, lists presets sorted by name and applies the chosen one.</summary>
        [Fact]
        public void LoadListsPresetsByNameAndAppliesTheChosenOne()
        {
            // A sibling path with a random suffix; existing presets are moved there so the
            // empty-folder message can be checked.
            string aside = Unique(Presets);
            if (Directory.Exists(Presets)) Directory.Move(Presets, aside);
            try
            {
                Assert.Contains("[message] No appearance presets have been saved yet.", Play.Fresh("bodygen main_hero", "call ExecuteCsLoad"));
                string zed = Unique("Zed"), alpha = Unique("Alpha");
                // Zed is saved first with weight 0.2 and Alpha second with 0.9. The list must
                // still put Alpha first, since "Alpha" sorts before "Zed" whatever suffixes Unique
                // adds.
                Play.Run("set -17 0.2", "call ExecuteCsSave", zed, "set -17 0.9", "call ExecuteCsSave", alpha);
                string list = Play.Run("call ExecuteCsLoad");
                Assert.Contains("== Load appearance preset ==\nSelect a saved appearance.\n  1. " + alpha + "\n  2. " + zed + "\n(answer", list);
                // Choosing 2 applies Zed, so weight returns to 0.2.
                Assert.Contains("BodyProperties -17 Weight = 0.2 ", Play.Run("2", "rows"));
            }
            finally
            {
                // Restores only if something was moved aside, first deleting the presets this test
                // created.
                if (Directory.Exists(aside))
                {
                    if (Directory.Exists(Presets)) Directory.Delete(Presets, true);
                    Directory.Move(aside, Presets);
                }
            }
        }

        /// <summary>Expression and pose rows name their entry, toggles read On/Off, discrete rows whole numbers, others four decimals.</summary>
        [Fact]
        public void ValueLabelsShowNamesTogglesAndNumbers()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Invariant culture makes four-decimal labels use a dot, as in "0.7000".
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                string output = Play.Fresh("bodygen main_hero", "set -110 3", "set -113 4", "set -112 0", "set -115 0", "set -103 1", "set -17 0.7");
                foreach (string label in new[] { "Expression: = 3 CsValue=Suspicious (3)", "Pose: = 4 CsValue=Turn 3 (4)", "Automatic blinking: = 0 CsValue=Off (0)",
                    "Animation playback: = 0 CsValue=Off (0)", "Mirror hairstyle: = 1 CsValue=On (1)", "Weight = 0.7 CsValue=0.7000" })
                    Assert.Contains(label, output);
                // Expression phase keeps its starting 0.5 and is shown with four decimals.
                Assert.Contains("CsPreview -111 Expression phase: = 0.5 CsValue=0.5000", Play.Run("rows"));

                // A row built outside any screen with value 3.6; its label must read "4", so
                // discrete labels round rather than truncate, which would give 3.
                var discrete = new FaceGenPropertyVM(1, 0f, 10f, new TextObject("Count"), 0, 0, 3.6f, 3.6f, null, null, null, true, true, true);
                // Single also asserts that exactly one mixin is attached. The mixin's type lives
                // in the module, so its CsValue is read through reflection.
                object mixin = Bannerlord.UIExtenderEx.UIExtender.GetMixins(discrete).Single();
                Assert.Equal("4", mixin.GetType().GetProperty("CsValue").GetValue(mixin));
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        /// <summary>The label is raised again on every slider move and on each refresh.</summary>
        [Fact]
        public void ValueLabelFollowsSliderChangesAndRefreshes()
        {
            Play.Fresh("bodygen main_hero");
            FaceGenPropertyVM weight = Play.View.DataSource.BodyProperties.Single(r => r.KeyNo == -17);
            var raised = new List<string>();
            // Records every property name raised on the weight row.
            weight.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);
            Play.Run("set -17 0.7");
            Assert.Contains("CsValue", raised);
            raised.Clear();
            // A refresh with no slider move must raise CsValue too.
            Play.Run("call RefreshValues");
            Assert.Contains("CsValue", raised);
        }

        /// <summary>Each prefab patch lands at its target: the row shows CsValue, the body list takes that row, and the hair, tattoo and tools panels, shown while CsEnabled, bind the mixin's rows and commands.</summary>
        [Fact]
        public void PrefabPatchesLandAtTheirTargets()
        {
            Play.Fresh();
            Assert.Contains("Text=\"@CsValue\"", Play.Run("prefab FaceGenProperty"));
            XElement list = XElement.Parse(Play.Run("prefab FaceGenBody")).Descendants("NavigatableListPanel").Single();
            // The body list's item template must be the FaceGenProperty row, with MaxIndex raised
            // to 10000.
            Assert.Equal(new[] { "FaceGenProperty", "10000" }, new[] { list.Element("ItemTemplate").Elements().Single().Name.LocalName, (string)list.Attribute("MaxIndex") });
            // Panels are chosen by position among each prefab's top children.
            XElement hair = Panel("FaceGenHair")[2], taint = Panel("FaceGenTaint")[1], tools = Panel("FaceGen")[1];
            Assert.All(new[] { hair, taint, tools }, panel => Assert.Equal("@CsEnabled", (string)panel.Attribute("IsVisible")));
            // Order matters: the hair rows, then the tattoo row, then the preview list.
            Assert.Equal(new[] { "{CsHair}", "{CsHairFlip}", "{CsTattoo}", "{CsPreview}" },
                hair.Descendants("FaceGenProperty").Concat(taint.Descendants("FaceGenProperty")).Concat(tools.Descendants("NavigatableListPanel")).Select(e => (string)e.Attribute("DataSource")));
            Assert.Equal(new[] { "ExecuteCsResetPreview", "ExecuteCsSave", "ExecuteCsLoad", "ExecuteCsImport", "ExecuteCsExport" },
                tools.Descendants("ButtonWidget").Select(b => (string)b.Attribute("Command.Click")));
            string rows = Play.Run("bodygen main_hero", "rows");
            // The two leading spaces match the indentation rows uses for each row.
            foreach (string row in new[] { "CsHair -101 ", "CsHairFlip -103 ", "CsTattoo -102 " }) Assert.Contains("  " + row, rows);
        }

        /// <summary>Moving preview controls swaps in the facegen set and plays the chosen face animation and pose.</summary>
        [Fact]
        public void PreviewPlaysTheChosenExpressionAndPose()
        {
            // The face animation name is completed in each assertion below.
            string pose = Shown("female_facegen, female skin", "act_character_creation_female_default_side_to_side_2, progress 0, speed 1, parameter -; face cs_prev_");
            // Only the pose is set, with blinking on by default, so the face plays the blink
            // animation.
            Assert.Contains(pose + "female_facegen_blink at 0", Play.Fresh("bodygen hero_maren", "tick", "set -113 3", "tick", "preview"));
            // Choosing an expression with blinking off makes the face play that expression's still
            // animation instead.
            Assert.Contains(pose + "happy_still at 0", Play.Run("set -110 1", "set -112 0", "tick", "preview"));
        }

        /// <summary>Moving a phase pauses playback, and the phases are applied while paused.</summary>
        [Fact]
        public void MovingAPhasePausesPlaybackAndAppliesThePhases()
        {
            // Setting pose phase -114 turns playback -115 off, so the action runs at speed 0 with
            // progress 0.6.
            string output = Play.Fresh("bodygen main_hero", "tick", "set -114 0.6", "rows", "tick", "preview");
            Assert.Contains("  CsPreview -115 Animation playback: = 0 ", output);
            string paused = Shown("facegen, male skin", "act_inventory_idle, progress 0.6, speed 0, parameter 0.6; face cs_prev_male_facegen_blink at 0.");
            // The face is held at the expression phase's starting 0.5.
            Assert.Contains(paused + "5", output);
            // Moving expression phase -111 to 0.25 moves the paused face there.
            Assert.Contains(paused + "25", Play.Run("set -111 0.25", "tick", "preview"));
        }

        /// <summary>Reset puts the controls back, returns to the native set and starts the idle action once.</summary>
        [Fact]
        public void ResetRestoresTheControlsAndStartsTheIdleActionOnce()
        {
            Play.Fresh("bodygen main_hero", "tick", "set -110 2", "set -112 0", "set -113 2", "set -114 0.3", "set -111 0.9", "tick");
            string rows = Play.Run("call ExecuteCsResetPreview", "rows");
            foreach (string row in new[] { "-110 Expression: = 0 ", "-111 Expression phase: = 0.5 ", "-112 Automatic blinking: = 1 ", "-113 Pose: = 0 ", "-114 Pose phase: = 0 ", "-115 Animation playback: = 1 " })
                Assert.Contains("  CsPreview " + row, rows);
            // The first tick after a reset plays the idle start action on the native warrior set.
            Assert.Contains(Shown("warrior, male skin", "act_inventory_idle_start, progress 0, speed 1, parameter -; face - at 0"), Play.Run("tick", "preview"));
            // A change to a non-preview row leaves the preview idle, so the start action is not
            // replayed.
            Assert.Contains(Shown("warrior, male skin", Idle), Play.Run("set -17 0.7", "tick", "preview"));
        }

        /// <summary>A race without the facegen set faults the preview once; it stays idle until a control changes.</summary>
        [Fact]
        public void AFailedTickFaultsThePreviewUntilAControlChanges()
        {
            // Baseline count, because earlier tests may already have logged faults.
            int faults = Faults;
            // Race 1 lacks the facegen action set. Three ticks after switching still log only one
            // fault.
            Play.Fresh("create", "tick", "set -110 1", "tick", "race 1", "tick 3");
            Assert.Equal(faults + 1, Faults);
            // Switching the race back is not a preview control change, so the preview stays idle
            // and logs nothing new.
            Assert.Contains(Shown("warrior, male skin", Idle), Play.Run("race 0", "tick 3", "preview"));
            Assert.Equal(faults + 1, Faults);
            // Changing a preview control clears the fault and plays the expression again.
            Assert.Contains(Shown("facegen, male skin", "act_inventory_idle, progress 0, speed 1, parameter -; face cs_prev_happy_still at 0"), Play.Run("set -112 0", "tick 2", "preview"));
            Assert.Equal(faults + 1, Faults);
        }

        /// <summary>The face dirt reaches the skin built by a preview refresh and no other skin.</summary>
        [Fact]
        public void FaceDirtReachesSkinOnlyDuringAPreviewRefresh()
        {
            Assert.Contains("Preview: action set as_human_warrior, male skin, dirt 0.4;", Play.Fresh("bodygen main_hero", "set -104 0.4", "tick", "preview"));
            // Skin built outside a preview refresh must keep its own dirt of 0.1 instead of the
            // face generator's 0.4.
            var other = new MBAgentVisuals();
            other.AddSkinMeshes(new SkinGenerationParams { _faceDirtAmount = 0.1f }, Play.View.BodyGen.CurrentBodyProperties, true, true);
            Assert.Equal(0.1f, other.SkinParams._faceDirtAmount);
        }
    }
}
