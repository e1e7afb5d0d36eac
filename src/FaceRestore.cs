/*
 * Checks an appearance key against the limits for its race, gender and age, then rebuilds the face
 * generator view model to match it, rolling back to a captured snapshot if anything throws. When
 * the studio is enabled, Harmony replaces FaceGenVM.SetBodyProperties with Apply, and the
 * character's own appearance is re-applied right after the native body generator and barber
 * screens are built. Apply decodes first, so bad input fails before any state changes. It then
 * captures a RestorePoint, rebuilds under a guard, and finishes by saving selections, syncing the
 * displays and refreshing the entity. The thread-static _restoring marker lets FeedbackPatch skip
 * the view model's own change handlers during a rebuild.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.GauntletUI;
using TaleWorlds.MountAndBlade.GauntletUI.BodyGenerator;
using TaleWorlds.MountAndBlade.ViewModelCollection.FaceGenerator;
using TaleWorlds.ScreenSystem;

namespace DRADATO.CharacterStudio
{
    internal static class FaceRestore
    {
        /// <summary>
        /// Holds the view model being rebuilt on the current thread, or null. Only RebuildGuarded
        /// sets it, and it puts back the earlier value afterwards, so nested rebuilds unwind
        /// correctly.
        /// </summary>
        [ThreadStatic]
        private static FaceGenVM _restoring;

        /// <summary>
        /// Private FaceGenVM members reached through reflection, because the rebuild must write
        /// state that the public API only changes through its own side effects.
        /// </summary>
        private static readonly FieldInfo RefreshEnabled = AccessTools.Field(typeof(FaceGenVM), "_characterRefreshEnabled");
        private static readonly FieldInfo Constraints = AccessTools.Field(typeof(FaceGenVM), "_enforceConstraints");
        private static readonly FieldInfo Gender = AccessTools.Field(typeof(FaceGenVM), "_selectedGender");
        private static readonly FieldInfo Race = AccessTools.Field(typeof(FaceGenVM), "_selectedRace");
        private static readonly FieldInfo Height = AccessTools.Field(typeof(FaceGenVM), "_heightSlider");
        private static readonly FieldInfo Selections = AccessTools.Field(typeof(FaceGenVM), "genderBasedSelectedValues");
        private static readonly MethodInfo SaveSelections = AccessTools.Method(typeof(FaceGenVM), "SaveGenderBasedSelectedValues");
        private static readonly MethodInfo AgeChanged = AccessTools.Method(typeof(FaceGenVM), "OnAgeChanged");
        private static readonly MethodInfo HeightChanged = AccessTools.Method(typeof(FaceGenVM), "OnHeightChanged");
        private static readonly FieldInfo Handler = AccessTools.Field(typeof(FaceGenVM), "_faceGeneratorScreen");

        internal static bool IsRestoring(FaceGenVM vm)
        {
            return ReferenceEquals(vm, _restoring);
        }

        /// <summary>
        /// Accepts finite values from 0 to 1 inclusive, so NaN, infinity, -0.01 and 1.01 all fail.
        /// </summary>
        private static bool Unit(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f && value <= 1f;
        }

        /// <summary>
        /// Rejects an index outside 0..count-1; for example, value 5 with count 5 throws, since the
        /// last valid index is 4.
        /// </summary>
        private static void Index(string name, int value, int count, bool optional = false)
        {
            // An optional slot may have no choices at all, so hair 0 with a maximum of 0 passes,
            // while voice 0 with a maximum of 0 still throws.
            if (optional && count == 0 && value == 0)
                return;

            if (count <= 0 || value < 0 || value >= count)
                throw new FormatException("The appearance contains an invalid " + name + " index (" + value + "; available " + count + ").");
        }

        /// <summary>
        /// Decodes the body key into a fresh FaceGenerationParams and throws FormatException on
        /// anything out of range, so callers can validate before touching the view model.
        /// </summary>
        internal static FaceGenerationParams Decode(FaceGenVM vm, BodyProperties body, int race, int gender)
        {
            if (race < 0 || race >= FaceGen.GetRaceCount() || gender < 0 || gender > 1)
                throw new FormatException("The appearance uses an unavailable race or gender.");

            // The age must lie within 3..128 inclusive and weight and build must be unit values;
            // the same age bounds are used again in RestoreNativeView.
            if (float.IsNaN(body.Age) || float.IsInfinity(body.Age) || body.Age < 3f || body.Age > 128f ||
                !Unit(body.Weight) || !Unit(body.Build))
            {
                throw new FormatException("The appearance has invalid age, weight or build values.");
            }

            var current = Face.Parameters(vm);
            var expected = FaceGenerationParams.Create();
            expected.CurrentRace = race;
            expected.CurrentGender = gender;
            expected.CurrentAge = body.Age;
            // Cache and GPU morph flags are carried over from the live parameters rather than
            // taken from the key.
            expected.UseCache = current.UseCache;
            expected.UseGpuMorph = current.UseGpuMorph;
            var equipment = Face.Body(vm).Character.Equipment;
            // Ears and mouth count as hidden only when the preview is dressed and the equipment
            // hides them.
            MBBodyProperties.GetParamsFromKey(ref expected, body, vm.IsDressed && equipment.EarsAreHidden, vm.IsDressed && equipment.MouthIsHidden);

            int maxHair = 0;
            int maxBeard = 0;
            int maxSkin = 0;
            int maxTeeth = 0;
            int maxTattoo = 0;
            int maxVoice = 0;
            int maxEyebrow = 0;
            float maxAge = 0f;
            // The per-slot counts depend on race, gender and the age truncated to an integer, so
            // the same index can be valid at one age and invalid at another.
            MBBodyProperties.GetParamsMax(race, gender, (int)body.Age,
                ref maxHair, ref maxBeard, ref maxSkin, ref maxTeeth,
                ref maxTattoo, ref maxVoice, ref maxEyebrow, ref maxAge);

            Index("voice", expected.CurrentVoice, maxVoice);
            Index("hairstyle", expected.CurrentHair, maxHair, true);
            Index("beard", expected.CurrentBeard, maxBeard, true);
            Index("skin texture", expected.CurrentFaceTexture, maxSkin);
            Index("teeth", expected.CurrentMouthTexture, maxTeeth);
            Index("tattoo", expected.CurrentFaceTattoo, maxTattoo, true);
            Index("eyebrow", expected.CurrentEyebrow, maxEyebrow);

            // Colour offsets, height multiplier and voice pitch must all be unit values.
            if (!Unit(expected.CurrentSkinColorOffset) || !Unit(expected.CurrentHairColorOffset) ||
                !Unit(expected.CurrentEyeColorOffset) || !Unit(expected.CurrentFaceTattooColorOffset1) ||
                !Unit(expected.HeightMultiplier) || !Unit(expected.VoicePitch))
            {
                throw new FormatException("The appearance contains invalid color, height or voice pitch values.");
            }
            return expected;
        }

        /// <summary>
        /// Validates, snapshots, applies, and on any failure restores the snapshot and rethrows the
        /// original exception.
        /// </summary>
        internal static void Apply(FaceGenVM vm, BodyProperties body, int race, int gender, bool recordChange)
        {
            // A gender of -1 keeps the gender currently selected.
            if (gender == -1)
                gender = vm.SelectedGender;

            // Runs before Capture and the try block, so a FormatException leaves the view model
            // untouched and triggers no rollback.
            var target = Decode(vm, body, race, gender);
            var previous = Capture(vm);
            try
            {
                // The command is recorded before the rebuild, so it comes before the new
                // appearance.
                if (recordChange)
                    vm.AddCommand();
                RebuildGuarded(vm, Face.Body(vm), body, target);
                CompleteRestore(vm, target);
            }
            catch
            {
                // TryRestore swallows its own errors, so the rethrow below always reports the
                // original failure.
                TryRestore(previous);
                throw;
            }
        }

        internal static RestorePoint Capture(FaceGenVM vm)
        {
            return new RestorePoint(vm);
        }

        /// <summary>
        /// Logs and suppresses rollback errors so the caller's exception is not replaced.
        /// </summary>
        internal static void TryRestore(RestorePoint previous)
        {
            try
            {
                previous.Restore();
            }
            catch (Exception ex)
            {
                StudioLog.Error("The previous appearance controls could not be fully restored", ex);
            }
        }

        /// <summary>
        /// Snapshot of everything Rebuild and CompleteRestore write, taken before a change so it
        /// can be put back.
        /// </summary>
        internal sealed class RestorePoint
        {
            private readonly FaceGenVM _vm;
            private readonly BodyGenerator _generator;
            private readonly FaceGenerationParams _parameters;
            private readonly BodyProperties _body;
            private readonly int _race;
            private readonly int _gender;
            private readonly bool _constraints;
            private readonly bool _refresh;
            private readonly Array _selections;
            private readonly float _dirt;
            private readonly FaceHistory.Snapshot _history;

            internal RestorePoint(FaceGenVM vm)
            {
                _vm = vm;
                _generator = Face.Body(vm);
                _parameters = Face.Parameters(vm);
                // Clones the weight array so the snapshot keeps its own copy of the weights.
                _parameters.KeyWeights = (float[])_parameters.KeyWeights.Clone();
                _body = _generator.CurrentBodyProperties;
                _race = _generator.Race;
                _gender = _generator.IsFemale ? 1 : 0;
                _constraints = (bool)Constraints.GetValue(vm);
                _refresh = (bool)RefreshEnabled.GetValue(vm);
                // The selection array is cloned here and again on restore, so one snapshot can be
                // restored more than once.
                _selections = (Array)((Array)Selections.GetValue(vm)).Clone();
                _dirt = Face.GetDirt(vm);
                _history = FaceHistory.Capture(vm);
            }

            /// <summary>
            /// Replays the snapshot through the normal rebuild path. The finally block then writes
            /// the raw fields directly, so they end at the snapshot values even if the rebuild
            /// throws partway.
            /// </summary>
            internal void Restore()
            {
                try
                {
                    // Dirt is set before the rebuild and again afterwards, because the rebuild
                    // runs between the two.
                    BodyLinks.Display(Face.State(_vm).Dirt, _dirt);
                    RebuildGuarded(_vm, _generator, _body, _parameters);
                    CompleteRestore(_vm, _parameters);
                }
                finally
                {
                    _generator.CurrentBodyProperties = _body;
                    _generator.Race = _race;
                    _generator.IsFemale = _gender == 1;
                    Face.ParamsField.SetValue(_vm, _parameters);
                    Gender.SetValue(_vm, _parameters.CurrentGender);
                    Race.SetValue(_vm, _parameters.CurrentRace);
                    Selections.SetValue(_vm, _selections.Clone());
                    BodyLinks.Display(Face.State(_vm).Dirt, _dirt);
                    _history.Restore();
                    // Constraint and refresh flags are written last, after RebuildGuarded's
                    // finally has already forced refresh on.
                    Constraints.SetValue(_vm, _constraints);
                    RefreshEnabled.SetValue(_vm, _refresh);
                }
            }
        }

        /// <summary>
        /// Marks the view model as restoring and forces constraints on for the rebuild. It always
        /// puts back the previous constraint flag and marker and leaves refresh enabled, even when
        /// Rebuild throws after disabling it.
        /// </summary>
        private static void RebuildGuarded(FaceGenVM vm, BodyGenerator generator, BodyProperties body, FaceGenerationParams parameters)
        {
            var previous = _restoring;
            var hadConstraints = (bool)Constraints.GetValue(vm);
            _restoring = vm;
            Constraints.SetValue(vm, true);
            try
            {
                Rebuild(vm, generator, body, parameters);
            }
            finally
            {
                Constraints.SetValue(vm, hadConstraints);
                RefreshEnabled.SetValue(vm, true);
                _restoring = previous;
            }
        }

        /// <summary>
        /// Must follow a rebuild: it saves the rebuilt selections, pushes the target colour and
        /// hair-flip values into the extra rows when face state exists, syncs the linked displays,
        /// replays the age and height handlers, and then redraws the character entity.
        /// </summary>
        private static void CompleteRestore(FaceGenVM vm, FaceGenerationParams target)
        {
            SaveSelections.Invoke(vm, null);
            Face.Changed(vm);
            FaceState state;
            if (Face.TryState(vm, out state))
            {
                BodyLinks.Display(state.Skin, target.CurrentSkinColorOffset);
                BodyLinks.Display(state.Hair, target.CurrentHairColorOffset);
                BodyLinks.Display(state.Tattoo, target.CurrentFaceTattooColorOffset1);
                BodyLinks.Display(state.HairFlip, target.IsHairFlipped ? 1f : 0f);
            }
            BodyLinks.Sync(vm);
            AgeChanged.Invoke(vm, null);
            HeightChanged.Invoke(vm, null);
            ((IFaceGeneratorHandler)Handler.GetValue(vm)).RefreshCharacterEntity();
        }

        /// <summary>
        /// Refresh stays off while gender, race, parameters and generator are written together, so
        /// no partial mix triggers an update. Then Refresh(true) rebuilds the rows.
        /// </summary>
        private static void Rebuild(FaceGenVM vm, BodyGenerator generator, BodyProperties body, FaceGenerationParams parameters)
        {
            RefreshEnabled.SetValue(vm, false);
            Gender.SetValue(vm, parameters.CurrentGender);
            Race.SetValue(vm, parameters.CurrentRace);
            Face.ParamsField.SetValue(vm, parameters);
            generator.CurrentBodyProperties = body;
            generator.Race = parameters.CurrentRace;
            generator.IsFemale = parameters.CurrentGender == 1;
            // Clears the height slider reference before Refresh(true) runs.
            Height.SetValue(vm, null);
            RefreshEnabled.SetValue(vm, true);
            vm.Refresh(true);
            // Writes the parameters and generator fields again after Refresh, so they end at the
            // target even if Refresh changed them.
            Face.ParamsField.SetValue(vm, parameters);
            generator.CurrentBodyProperties = body;
            generator.Race = parameters.CurrentRace;
            generator.IsFemale = parameters.CurrentGender == 1;
            // Weight and build rows are set from the decoded parameters, not from whatever Refresh
            // produced.
            RestoreBodyReadouts(vm.BodyProperties, parameters.CurrentWeight, parameters.CurrentBuild);
            vm.OnPropertyChanged("SelectedGender");
            vm.OnPropertyChanged("IsFemale");
            vm.OnPropertyChanged("FlipHairCb");
        }

        /// <summary>
        /// Rows with KeyNo -17 get the weight and rows with -18 get the build; all other rows are
        /// left alone.
        /// </summary>
        internal static void RestoreBodyReadouts(IEnumerable<FaceGenPropertyVM> rows, float weight, float build)
        {
            foreach (var row in rows)
            {
                if (row.KeyNo == -17)
                {
                    BodyLinks.Display(row, weight);
                }
                else if (row.KeyNo == -18)
                {
                    BodyLinks.Display(row, build);
                }
            }
        }

        /// <summary>
        /// Re-applies the character's own body properties through SetBodyProperties, which SetPatch
        /// routes into Apply. It does nothing when the view is missing, the studio is disabled,
        /// there is no character, the age is outside 3..128, or NativePack does not support the
        /// race, gender and age.
        /// </summary>
        private static void RestoreNativeView(BodyGeneratorView view)
        {
            if (view == null || !Face.Enabled(view.DataSource))
                return;

            var character = view.BodyGen.Character;
            if (character == null)
                return;

            var body = character.GetBodyProperties(character.Equipment);
            if (body.Age < 3f || body.Age > 128f ||
                !NativePack.SupportsVariant(character.Race, character.IsFemale ? 1 : 0, body.Age))
            {
                return;
            }

            // recordChange is false, so this initial load adds no command.
            view.DataSource.SetBodyProperties(body, false, character.Race, character.IsFemale ? 1 : 0, false);
        }

        [HarmonyPatch(typeof(FaceGenVM), "SetBodyProperties")]
        private static class SetPatch
        {
            /// <summary>
            /// Returning false skips the native SetBodyProperties; when the studio is disabled the
            /// native method runs unchanged.
            /// </summary>
            private static bool Prefix(FaceGenVM __instance, BodyProperties bodyProperties, int race, int gender, bool recordChange)
            {
                if (!Face.Enabled(__instance))
                    return true;

                Apply(__instance, bodyProperties, race, gender, recordChange);
                return false;
            }
        }

        [HarmonyPatch]
        private static class NativeScreenPatch
        {
            private static MethodBase TargetMethod()
            {
                // Patches the first declared constructor, so the postfix runs once the screen and
                // its handler exist.
                return AccessTools.GetDeclaredConstructors(typeof(GauntletBodyGeneratorScreen))[0];
            }

            private static void Postfix(GauntletBodyGeneratorScreen __instance, BasicCharacterObject character, bool openedFromMultiplayer)
            {
                // Multiplayer screens and screens without a character are left as built.
                if (openedFromMultiplayer || character == null)
                    return;

                RestoreNativeView(__instance.Handler as BodyGeneratorView);
            }
        }

        [HarmonyPatch]
        private static class BarberScreenPatch
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.GetDeclaredConstructors(typeof(SandBox.GauntletUI.GauntletBarberScreen))[0];
            }

            private static void Postfix(SandBox.GauntletUI.GauntletBarberScreen __instance)
            {
                RestoreNativeView(__instance.Handler as BodyGeneratorView);
            }
        }

        /// <summary>
        /// Handlers that would react to the fields Rebuild writes; their prefix skips them while
        /// that view model is restoring.
        /// </summary>
        [HarmonyPatch]
        private static class FeedbackPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return Face.UpdateMethod;
                yield return AccessTools.Method(typeof(FaceGenVM), "OnSelectSkinColor");
                yield return AccessTools.Method(typeof(FaceGenVM), "OnSelectHairColor");
                yield return AccessTools.Method(typeof(FaceGenVM), "OnSelectTattooColor");
                yield return AccessTools.Method(typeof(FaceGenVM), "OnSelectRace");
            }

            private static bool Prefix(FaceGenVM __instance)
            {
                return !IsRestoring(__instance);
            }
        }
    }
}
