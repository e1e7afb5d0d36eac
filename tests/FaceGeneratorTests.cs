/*
 * xUnit tests that drive the body generator screen through Play's text commands ("bodygen", "set",
 * "call", "rows", "preview", "show") and then check the printed rows or the face parameters
 * decoded from the current body key. Key and Body build input appearances from hair, beard and
 * voice picks. Row and BodyKeys parse the rows dump, and Decoded reads the live key. Every helper
 * reads Play.View, so a test must open an editor, usually through Play.Fresh, before calling them.
 * Each test builds its own state, and history, saving and dirt are checked only through commands
 * and the dump.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.InputSystem;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.GauntletUI;
using TaleWorlds.MountAndBlade.GauntletUI.BodyGenerator;
using TaleWorlds.MountAndBlade.ViewModelCollection.FaceGenerator;
using TaleWorlds.ScreenSystem;
using Xunit;

namespace RenbeVo.Tests
{
    public class FaceGeneratorTests
    {
        /// <summary>
        /// Fills a fresh parameter set from the open view's current key, so slider values can be
        /// checked after the key has quantized them, not just as the rows show them.
        /// </summary>
        private static FaceGenerationParams Decoded()
        {
            FaceGenerationParams p = FaceGenerationParams.Create();
            MBBodyProperties.GetParamsFromKey(ref p, Play.View.BodyGen.CurrentBodyProperties, false, false);
            return p;
        }

        /// <summary>A key with the given picks (hair in bits 0-4, beard 5-9, voice 24-26) and every deform weight at 8/15.</summary>
        private static string Key(ulong picks) { return picks.ToString("X16") + new string('8', 112); }

        /// <summary>A body with the given picks and age, weight 0.2 and build 0.7.</summary>
        private static BodyProperties Body(ulong picks, string age = "30")
        {
            // For example, Key(25) gives 0000000000000019 followed by 112 eights, 128 hex digits
            // in all. Parsing must succeed here even for refused input such as age 2.9, because
            // the refusal tests expect the FormatException from SetBodyProperties and not from
            // this assertion.
            Assert.True(BodyProperties.FromString(Play.BodyXml(Key(picks), age), out BodyProperties body));
            return body;
        }

        /// <summary>
        /// The row line starts with two spaces, a collection name and the key, and the value is the
        /// first token after " = ". The space required after the key keeps key 7 from matching row
        /// 77. Multiline makes ^ anchor at each line.
        /// </summary>
        private static float Row(string rows, int key)
        {
            Match match = Regex.Match(rows, @"^  \w+ " + key + @" .*? = (\S+) ", RegexOptions.Multiline);
            Assert.True(match.Success, "No row " + key + " in:\n" + rows);
            return float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns only the BodyProperties keys, in the order the dump lists them, so order
        /// assertions can compare whole arrays.
        /// </summary>
        private static int[] BodyKeys(string rows)
        {
            return Regex.Matches(rows, @"^  BodyProperties (-?\d+) ", RegexOptions.Multiline).Select(m => int.Parse(m.Groups[1].Value)).ToArray();
        }

        /// <summary>
        /// The extra rows are age -19, weight -17, build -18, dirt -104 and the hair and tattoo
        /// blends. Each colour blend lands on 63 steps: 0.3 × 63 = 18.9 gives 19, 0.6 gives 38 and
        /// 0.9 gives 57. Mirror is on at 0.5 and off at 0.4. The preview shows new dirt only after
        /// a tick.
        /// </summary>
        [Fact]
        public void ExtraRowsLeadTheBodyListAndDriveTheFace()
        {
            string rows = Play.Fresh("bodygen main_hero", "tick", "rows");
            Assert.Equal(new[] { -19, -16, -17, -18, -100, -104 }, BodyKeys(rows).Take(6));
            Assert.Contains("  HairProperties -101 Hair color blend: = ", rows);
            Assert.Contains("  HairProperties -103 Mirror hairstyle: = 0 ", rows);
            Assert.Contains("  TaintProperties -102 Tattoo color blend: = ", rows);
            Play.Run("set -100 0.3", "set -101 0.6", "set -102 0.9", "set -103 0.5");
            FaceGenerationParams p = Decoded();
            Assert.Equal(19 / 63f, p.CurrentSkinColorOffset, 4);
            Assert.Equal(38 / 63f, p.CurrentHairColorOffset, 4);
            Assert.Equal(57 / 63f, p.CurrentFaceTattooColorOffset1, 4);
            Assert.True(p.IsHairFlipped);
            Play.Run("set -103 0.4");
            Assert.False(Decoded().IsHairFlipped);
            Assert.Contains("dirt 0;", Play.Run("preview"));
            Assert.Contains("dirt 0.7;", Play.Run("set -104 0.7", "tick", "preview"));
        }

        /// <summary>
        /// A troop outside character creation still gets the age row and accepts race and gender.
        /// ExecuteDone then stores both, as show reports.
        /// </summary>
        [Fact]
        public void AgeRaceAndGenderAreOpenForATroopOutsideCreation()
        {
            Assert.Contains(-19, BodyKeys(Play.Fresh("bodygen northern_recruit", "rows")));
            Assert.Contains("Race 1.", Play.Run("race 1"));
            Assert.Contains("Gender 1.", Play.Run("gender 1"));
            Assert.Contains("race 1, female,", Play.Run("call ExecuteDone", "show northern_recruit"));
        }

        /// <summary>
        /// Passing true builds the screen in the multiplayer mode this test checks, so the view
        /// model must keep native behaviour. Only the three native negative rows appear, the hair
        /// and taint lists stay empty, and gender and race changes are ignored. Row 44 drags row 45
        /// with it, and age 2 is accepted.
        /// </summary>
        [Fact]
        public void AViewModelFromMultiplayerKeepsTheNativeBehaviour()
        {
            Play.Fresh();
            ScreenManager.PushScreen(new GauntletBodyGeneratorScreen(Hero.MainHero.CharacterObject, true, null));
            string rows = Play.Run("rows");
            Assert.StartsWith("gender 0, race 0, undo False, redo False, CsEnabled=False", rows);
            Assert.DoesNotContain("  Cs", rows);
            BodyGeneratorView view = Play.View;
            FaceGenVM vm = view.DataSource;
            Assert.Equal(new[] { -16, -17, -18 }, vm.BodyProperties.Select(r => r.KeyNo).Where(k => k < 0));
            Assert.Empty(vm.HairProperties);
            Assert.Empty(vm.TaintProperties);
            vm.SelectedGender = 1;
            vm.OnSelectRace(1);
            Assert.Equal(0, vm.SelectedGender);
            Assert.Equal(0, view.BodyGen.Race);
            vm.FaceProperties.Single(r => r.KeyNo == 44).Value = 0.2f;
            Assert.Equal(0.2f, vm.FaceProperties.Single(r => r.KeyNo == 45).Value);
            vm.SetBodyProperties(Body(25, "2"), false, 0, 0, false);
            Assert.Equal(2f, view.BodyGen.CurrentBodyProperties.Age);
        }

        /// <summary>
        /// The combined rows -200 to -210 sit at fixed places among the native rows and show the
        /// mean of their pair: 0.8 and 0.4 give 0.6. Setting 0.9 adds 0.3, which would put 77 at
        /// 1.1, so 77 clamps to 1 and the extra 0.1 goes to 78 (0.8), keeping the mean. Setting
        /// 0.05 subtracts 0.85, so 78 clamps to 0 and 77 ends at 0.1. The key stores 2/15 for that
        /// 0.1.
        /// </summary>
        [Fact]
        public void CombinedRowsStartAtTheMeanFollowTheOrderAndKeepBothSidesInRange()
        {
            Play.Fresh("bodygen main_hero", "set 77 0.8", "set 78 0.4", "call ExecuteDone");
            string rows = Play.Run("bodygen main_hero", "rows");
            int[] expected = new[] { -19, -16, -17, -18, -100, -104 }.Concat(Enumerable.Range(53, 13)).Concat(new[] { -200, -201, -202 })
                .Concat(Enumerable.Range(66, 9)).Concat(new[] { -203, -204, -205, -206, 75, 76, -207, -208, -209, -210 })
                .Concat(Enumerable.Range(77, 19)).Concat(new[] { 104, 105, 106 }).ToArray();
            Assert.Equal(expected, BodyKeys(rows));
            string[] labels = { "Thighs", "Calves", "Feet", "Shoulders", "Biceps", "Forearms", "Hands", "Upper arm length", "Forearm length", "Thigh length", "Calf length" };
            for (int m = 0; m < labels.Length; m++) Assert.Contains("  BodyProperties " + (-200 - m) + " " + labels[m] + ": = ", rows);
            Assert.Equal(0.6f, Row(rows, -200), 4);
            Assert.Equal(0.8f, Row(rows, 77), 4);
            Assert.Equal(0.4f, Row(rows, 78), 4);
            rows = Play.Run("set -200 0.9", "rows");
            Assert.Equal(0.9f, Row(rows, -200), 4);
            Assert.Equal(1f, Row(rows, 77), 4);
            Assert.Equal(0.8f, Row(rows, 78), 4);
            rows = Play.Run("set -200 0.05", "rows");
            Assert.Equal(0.1f, Row(rows, 77), 4);
            Assert.Equal(0f, Row(rows, 78), 4);
            Assert.Equal(2 / 15f, Decoded().KeyWeights[77], 4);
        }

        /// <summary>
        /// For an adult, 44 and 45 move alone: 45 keeps its 1/15, and the key stores 0.2 and 0.8 as
        /// 3/15 and 12/15. For hero_tobin, 45 still follows 44.
        /// </summary>
        [Fact]
        public void HeadScalingAndOldFaceMoveAloneForAdultsOnly()
        {
            string rows = Play.Fresh("bodygen main_hero", "set 44 0.2", "rows");
            Assert.Equal(0.2f, Row(rows, 44), 4);
            Assert.Equal(1 / 15f, Row(rows, 45), 3);
            rows = Play.Run("set 45 0.8", "rows");
            Assert.Equal(0.2f, Row(rows, 44), 4);
            Assert.Equal(0.8f, Row(rows, 45), 4);
            Assert.Equal(3 / 15f, Decoded().KeyWeights[44], 4);
            Assert.Equal(12 / 15f, Decoded().KeyWeights[45], 4);
            Assert.Equal(0.2f, Row(Play.Fresh("bodygen hero_tobin", "set 44 0.2", "rows"), 45), 4);
        }

        /// <summary>
        /// Each set is one history step. The first undo only reverts row 0 to 1/3 and keeps dirt at
        /// 0.4. The second undo clears dirt, and the first redo shows it again in the preview after
        /// a tick.
        /// </summary>
        [Fact]
        public void UndoAndRedoCarryTheFaceDirt()
        {
            string rows = Play.Fresh("bodygen main_hero", "set -104 0.4", "set 0 0.8", "call ExecuteUndo", "rows");
            Assert.Contains("undo True, redo True", rows);
            Assert.Equal(1 / 3f, Row(rows, 0), 3);
            Assert.Equal(0.4f, Row(rows, -104), 4);
            rows = Play.Run("call ExecuteUndo", "rows");
            Assert.Contains("undo False, redo True", rows);
            Assert.Equal(0f, Row(rows, -104));
            Assert.Contains("dirt 0.4;", Play.Run("call ExecuteRedo", "tick", "preview"));
            rows = Play.Run("call ExecuteRedo", "rows");
            Assert.Contains("undo True, redo False", rows);
            Assert.Equal(0.8f, Row(rows, 0), 4);
            Assert.Equal(0.4f, Row(rows, -104), 4);
        }

        /// <summary>
        /// Three identical sets make one entry, so the second undo finds nothing more to undo. 120
        /// alternating sets are all changes, yet only 99 undos are possible: after 98 undo is still
        /// available, after 99 it is not. A new edit then empties redo, so ExecuteRedo leaves row 1
        /// at 0.1.
        /// </summary>
        [Fact]
        public void HistoryDropsRepeatsKeepsNinetyNineEntriesAndANewEditClearsRedo()
        {
            Play.Fresh("bodygen main_hero", "set 0 0.9", "set 0 0.9", "set 0 0.9");
            Assert.Contains("undo False, redo True", Play.Run("call ExecuteUndo", "call ExecuteUndo", "rows"));
            Play.Fresh("bodygen main_hero");
            Play.Run(Enumerable.Range(0, 120).Select(i => "set 0 " + i % 2).ToArray());
            Assert.Contains("undo True, redo True", Play.Run(Enumerable.Repeat("call ExecuteUndo", 98).Append("rows").ToArray()));
            Assert.Contains("undo False, redo True", Play.Run("call ExecuteUndo", "rows"));
            string rows = Play.Run("set 1 0.1", "call ExecuteRedo", "rows");
            Assert.Contains("undo True, redo False", rows);
            Assert.Equal(0.1f, Row(rows, 1), 4);
        }

        /// <summary>
        /// The weight of 1.5 is out of range, so redoing it fails with a message. The rows,
        /// including the undo and redo flags, must match the dump taken before the redo.
        /// </summary>
        [Fact]
        public void AHistoryEntryThatCannotBeAppliedLeavesBothListsAsTheyWere()
        {
            Play.Fresh("bodygen main_hero", "set -17 1.5", "call ExecuteUndo");
            string before = Play.Run("rows");
            Assert.Contains("undo False, redo True", before);
            Assert.Contains("[message] " + Play.Title + " could not restore this appearance: The appearance has invalid age, weight or build values.",
                Play.Run("call ExecuteRedo"));
            Assert.Equal(before, Play.Run("rows"));
        }

        /// <summary>
        /// ExecuteCsImport reads the clipboard XML, rebuilds every row from it (age 30, weight 0.2,
        /// build 0.7, deforms 8/15, dirt 0.3) and records an undo entry. A direct SetBodyProperties
        /// with false as its last argument rebuilds the rows the same way but leaves history empty.
        /// </summary>
        [Fact]
        public void ACheckedApplyRebuildsTheRowsAndRecordsACommandOnlyWhenAsked()
        {
            Play.Fresh("bodygen main_hero");
            Input.SetClipboardText("<DradatoAppearance version=\"1\" race=\"1\" female=\"true\" dirt=\"0.3\">" + Play.BodyXml(Key(5)) + "</DradatoAppearance>");
            string rows = Play.Run("call ExecuteCsImport", "rows");
            Assert.Contains("gender 1, race 1, undo True, redo False", rows);
            Assert.Equal(30f, Row(rows, -19));
            Assert.Equal(0.2f, Row(rows, -17), 4);
            Assert.Equal(0.7f, Row(rows, -18), 4);
            Assert.Equal(8 / 15f, Row(rows, 0), 3);
            Assert.Equal(0.3f, Row(rows, -104), 4);
            Play.Fresh("bodygen main_hero");
            Play.View.DataSource.SetBodyProperties(Body(5), false, 1, 1, false);
            rows = Play.Run("rows");
            Assert.Contains("gender 1, race 1, undo False, redo False", rows);
            Assert.Equal(30f, Row(rows, -19));
            Assert.Equal(8 / 15f, Row(rows, 0), 3);
        }

        [Fact]
        public void AnInvalidIndexAgeRaceOrGenderChangesNothing()
        {
            Play.Fresh("bodygen main_hero", "set 0 0.9");
            string before = Play.Run("rows");
            BodyProperties body = Play.View.BodyGen.CurrentBodyProperties;
            // Picks follow the bit layout in Key's comment. 5 | 1 << 5 is hair 5 with beard 1, and
            // 5 | 5 << 24 is hair 5 with voice 5. The available counts depend on race and gender,
            // for example 20 hairstyles for race 0 and 12 for race 1.
            var refused = new (ulong Picks, string Age, int Race, int Gender, string Message)[]
            {
                (25, "30", 0, 0, "invalid hairstyle index (25; available 20)"),
                (13, "30", 1, 0, "invalid hairstyle index (13; available 12)"),
                (5 | 1 << 5, "30", 0, 1, "invalid beard index (1; available 0)"),
                (5 | 5 << 24, "30", 0, 0, "invalid voice index (5; available 4)"),
                (5, "2.9", 0, 0, "invalid age, weight or build"),
                (5, "30", 2, 0, "unavailable race or gender"),
                (5, "30", 0, 2, "unavailable race or gender"),
            };
            foreach (var r in refused)
                Assert.Contains(r.Message, Assert.Throws<FormatException>(() => Play.View.DataSource.SetBodyProperties(Body(r.Picks, r.Age), false, r.Race, r.Gender, true)).Message);
            // Every refusal throws before any change, so the key and the dump stay exactly as
            // captured.
            Assert.Equal(body, Play.View.BodyGen.CurrentBodyProperties);
            Assert.Equal(before, Play.Run("rows"));
        }

        [Fact]
        public void AFailurePartWayRestoresTheCapturedPoint()
        {
            Play.Fresh("bodygen main_hero", "set -104 0.4", "set 0 0.9");
            string before = Play.Run("rows");
            BodyProperties body = Play.View.BodyGen.CurrentBodyProperties;
            FaceGenVM vm = Play.View.DataSource;
            bool thrown = false;
            // Throws on the first SelectedGender change, partway through the apply. The flag lets
            // any later change of that property, such as during restoring, go through.
            PropertyChangedEventHandler fail = (sender, e) =>
            {
                if (e.PropertyName != "SelectedGender" || thrown) return;
                thrown = true;
                throw new InvalidOperationException("A binding failed.");
            };
            vm.PropertyChanged += fail;
            try { Assert.Equal("A binding failed.", Assert.Throws<InvalidOperationException>(() => vm.SetBodyProperties(Body(5), false, 1, 1, true)).Message); }
            finally { vm.PropertyChanged -= fail; }
            Assert.Equal(body, Play.View.BodyGen.CurrentBodyProperties);
            Assert.Equal(before, Play.Run("rows"));
            // The failed apply added no entry, so undo still reverts the set of row 0 to 1/3 and
            // keeps dirt at 0.4.
            string rows = Play.Run("call ExecuteUndo", "rows");
            Assert.Equal(1 / 3f, Row(rows, 0), 3);
            Assert.Equal(0.4f, Row(rows, -104), 4);
        }

        [Fact]
        public void FaceDirtIsStoredOnceOnDoneAndDroppedOnCancel()
        {
            Assert.Matches(@"dirt 0\.6\n", Play.Fresh("bodygen hero_maren", "set -104 0.6", "call ExecuteDone", "show hero_maren"));
            // A unique file name under Play.Home keeps save files from colliding.
            string save = Path.Combine(Play.Home, "dirt-" + Guid.NewGuid().ToString("N") + ".xml");
            Assert.Matches(@"dirt 0\.6\n", Play.Run("save " + save, "load " + save, "show hero_maren"));
            CharacterObject maren = Play.Character("hero_maren");
            // Two editors are opened on the same character to compare Done with Cancel.
            FaceGenVM done = ((BodyGeneratorView)new GauntletBodyGeneratorScreen(maren, false, null).Handler).DataSource;
            FaceGenVM cancelled = ((BodyGeneratorView)new GauntletBodyGeneratorScreen(maren, false, null).Handler).DataSource;
            Func<FaceGenVM, FaceGenPropertyVM> dirt = vm => vm.BodyProperties.Single(r => r.KeyNo == -104);
            dirt(done).Value = 0.2f;
            done.ExecuteDone();
            dirt(done).Value = 0.9f;
            // The second Done on the same editor does not replace 0.2 with 0.9.
            done.ExecuteDone();
            dirt(cancelled).Value = 0.4f;
            cancelled.ExecuteCancel();
            // After ExecuteCancel, a Done stores nothing, so show still reports 0.2.
            cancelled.ExecuteDone();
            Assert.Matches(@"dirt 0\.2\n", Play.Run("show hero_maren"));
        }

        [Fact]
        public void FaceDirtIsPutBackWhenTheNativeDoneThrows()
        {
            Play.Fresh();
            // A second listener on the creation-over event throws, so the native Done fails after
            // dirt was set. Dirt must then read 0 both on the hero and in a new editor.
            CampaignEvents.OnCharacterCreationIsOverEvent.AddNonSerializedListener(this, index => throw new InvalidOperationException("Another listener failed."));
            Assert.Contains("[error] InvalidOperationException: Another listener failed.", Play.Run("create", "set -104 0.6", "call ExecuteDone"));
            Assert.Matches(@"dirt 0\n", Play.Run("show main_hero"));
            Assert.Equal(0f, Row(Play.Run("bodygen main_hero", "rows"), -104));
        }

        [Fact]
        public void ANativeSaveMarksTheCharacterEditedAndRemembersTheHero()
        {
            // ExecuteDone stores age 40 and weight 0.9 and marks the hero as edited. A day later
            // hero_maren keeps weight 0.9 and build 0.5 while hero_osric reports 0.51 and 0.49,
            // and row 63 still reads 0.2 when the editor is reopened.
            Play.Fresh("bodygen hero_maren", "set 63 0.2", "set -17 0.9", "set -19 40", "call ExecuteDone");
            Assert.Contains("female, age 40, weight 0.9, build 0.5,", Play.Run("show hero_maren"));
            string later = Play.Run("days 1", "show hero_maren", "show hero_osric");
            Assert.Contains("weight 0.9, build 0.5,", later);
            Assert.Contains("weight 0.51, build 0.49,", later);
            Assert.Equal(0.2f, Row(Play.Run("bodygen hero_maren", "rows"), 63), 4);
        }
    }
}
