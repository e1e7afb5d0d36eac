/*
 * Opens a full appearance editor on one character, either saving the previewed body, race, gender
 * and face dirt or restoring every value it snapshotted. StudioEditScreen hosts the native body
 * generator view and wires its Apply and Cancel buttons to Accept and Cancel. A Harmony prefix
 * blocks the native save while Editor.Current owns the generator. Face patches the native face
 * generator view model outside multiplayer: age and race are always available, gender can change,
 * and head scaling and old face stay independent. Face also keeps a per-view-model FaceState whose
 * dirt is committed once on Done and closed on Cancel.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Core.ViewModelCollection;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.GauntletUI.BodyGenerator;
using TaleWorlds.MountAndBlade.View.Screens;
using TaleWorlds.ScreenSystem;
using FaceGenerator = TaleWorlds.MountAndBlade.ViewModelCollection.FaceGenerator;

namespace DRADATO.CharacterStudio
{
    // Full appearance screen, with age/build/race/height/weight and everything
    // native, on a preview of the real character rather than on a spawn.
    //
    // For a hero the original body, gender and birthday are snapshotted and
    // put back explicitly if the player cancels.
    internal sealed class StudioEditScreen : ScreenBase, IFaceGeneratorScreen
    {
        /// <summary>
        /// Every original value below is read from this character in the constructor, before the
        /// view is built.
        /// </summary>
        internal readonly CharacterObject Target;
        /// <summary>
        /// Selects which end of the body range is edited. With no initial properties, 2 starts the
        /// preview from the max and any other value from the min; it is passed unchanged to
        /// Editor.ApplyAppearance.
        /// </summary>
        private readonly int _endpoint;

        /// <summary>
        /// Its DataSource is the face generator view model that Face.Commit and Face.Cancel work
        /// on, and its BodyGen holds the preview values read on Apply.
        /// </summary>
        private readonly BodyGeneratorView _view;

        /// <summary>
        /// For a hero these are the hero's own properties; otherwise the range min. RestoreOriginal
        /// reads them only for heroes.
        /// </summary>
        private readonly BodyProperties _originalBody;
        /// <summary>
        /// Min and max from before the edit are handed to ApplyAppearance as the previous range.
        /// </summary>
        private readonly BodyProperties _originalMin;
        private readonly BodyProperties _originalMax;
        /// <summary>
        /// Put back through a non-public setter for non-hero characters only.
        /// </summary>
        private readonly MBBodyProperty _originalRange;
        private readonly int _originalRace;
        private readonly bool _originalFemale;
        /// <summary>
        /// Saved in the store as the undo dirt on Apply and written back on rollback.
        /// </summary>
        private readonly float _originalDirt;
        /// <summary>
        /// Left at its default for non-heroes; RestoreOriginal uses it only on the hero path.
        /// </summary>
        private readonly CampaignTime _originalBirthday;
        /// <summary>
        /// Set after a successful save or any rollback, so a rollback never runs twice and a later
        /// Apply only closes.
        /// </summary>
        private bool _finished;

        public IFaceGeneratorHandler Handler
        {
            get { return _view; }
        }

        /// <summary>
        /// The save patch compares this instance with the native generator to tell whether this
        /// editor owns it.
        /// </summary>
        internal BodyGenerator Generator
        {
            get { return _view.BodyGen; }
        }

        /// <summary>
        /// A non-null initial, race or female overrides the starting preview; each null falls back
        /// to the character's current value.
        /// </summary>
        internal StudioEditScreen(CharacterObject target, int endpoint, BodyProperties? initial, int? race, bool? female)
        {
            Target = target;
            _endpoint = endpoint;
            _originalBody = target.IsHero ? target.HeroObject.BodyProperties : target.GetBodyPropertiesMin();
            _originalMin = target.GetBodyPropertiesMin();
            _originalMax = target.GetBodyPropertiesMax();
            _originalRange = target.BodyPropertyRange;
            _originalRace = target.Race;
            _originalFemale = target.IsFemale;
            _originalDirt = target.FaceDirtAmount;
            // Only a hero has a birthday to restore.
            if (target.IsHero)
            {
                _originalBirthday = target.HeroObject.BirthDay;
            }

            // Apply calls Accept and Cancel calls Cancel. The remaining constructor arguments are
            // passed as false and nulls.
            _view = new BodyGeneratorView(
                new ControlCharacterCreationStage(Accept),
                new TextObject("Apply"),
                new ControlCharacterCreationStage(Cancel),
                new TextObject("Cancel"),
                target, false, null, null, null, null, null, null, null);

            // Start from where that end already stands, so just opening the
            // editor neither moves the character nor discards an earlier edit.
            _view.DataSource.SetBodyProperties(
                initial ?? (endpoint == 2 ? target.GetBodyPropertiesMax() : target.GetBodyPropertiesMin()),
                false,
                race ?? target.Race,
                (female ?? target.IsFemale) ? 1 : 0,
                false);

            // Let the gender be chosen in this editor as well.
            _view.DataSource.CanChangeGender = true;
        }

        /// <summary>
        /// The disable request registered here is withdrawn in OnFinalize.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();

            // Keep the game state underneath inactive while the editor is open.
            Game.Current.GameStateManager.RegisterActiveStateDisableRequest(this);
            // Both layers of the body generator view are added to this screen.
            AddLayer(_view.SceneLayer);
            AddLayer(_view.GauntletLayer);
        }

        protected override void OnFrameTick(float dt)
        {
            base.OnFrameTick(dt);
            // Forwards each frame to the view so the preview keeps updating.
            _view.OnTick(dt);
        }

        // Done saves the character now. A second call after the edit has
        // finished only closes the screen.
        private void Accept()
        {
            // The edit already ended, either saved or rolled back, so nothing is written again.
            if (_finished)
            {
                CloseFinished();
                return;
            }

            try
            {
                // Steps run in order: commit the dirt, record the undo dirt, apply the appearance,
                // mark it edited, remember a hero, then commit the store transaction last. If any
                // step throws, nothing is committed and the catch rolls everything back.
                Face.Commit(_view.DataSource);
                // Round-trip format with the invariant culture lets the float parse back to the
                // same value in any locale.
                StudioStore.Set(Target.StringId, "edit.undo.dirt",
                    _originalDirt.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                // The generator's current body, race and gender are written together with the
                // range from before the edit.
                Editor.ApplyAppearance(Target, _endpoint, Generator.CurrentBodyProperties, Generator.Race, Generator.IsFemale,
                    _originalMin, _originalMax);
                Morphs.MarkEdited(Target.StringId);
                if (Target.IsHero)
                {
                    Life.Remember(Target.HeroObject);
                }
                StudioStore.CommitEdit();
            }
            catch (Exception e)
            {
                // Restore the whole edit so a retry starts from the original.
                bool rolledBack = Rollback();
                // The screen is closed before the failure is reported. The message depends on
                // whether every rollback step succeeded.
                CloseFinished();
                Editor.Fail(rolledBack
                    ? "The appearance could not be saved. The character has been restored."
                    : "The appearance could not be saved completely. See the log for restoration details.", e);
                return;
            }

            // Marked finished only after every step succeeded, then closed, the page refreshed and
            // a notice shown.
            _finished = true;
            CloseFinished();
            Editor.RefreshPage();
            Editor.Notice("Appearance saved for " + Target.Name + ".");
        }

        // Cancel restores the whole character unless the edit already finished.
        private void Cancel()
        {
            // After a save or an earlier rollback, Cancel only closes.
            if (!_finished)
            {
                Rollback();
            }

            CloseFinished();
        }

        /// <summary>
        /// A failed pop leaves _finished unchanged, so pressing Apply or Cancel again only retries
        /// the close.
        /// </summary>
        private void CloseFinished()
        {
            try
            {
                ScreenManager.PopScreen();
            }
            catch (Exception e)
            {
                Editor.Fail("The appearance edit is finished, but the editor could not close. Try closing it again.", e);
            }
        }

        /// <summary>
        /// Three independent steps, each in its own try, so one failure does not skip the others.
        /// Returns false if any step failed. _finished is set even then, so the rollback is never
        /// attempted twice.
        /// </summary>
        private bool Rollback()
        {
            bool complete = true;
            try
            {
                // Puts the character back first, then closes the face state so its dirt cannot be
                // committed later, then discards the store transaction.
                RestoreOriginal();
            }
            catch (Exception e)
            {
                complete = false;
                StudioLog.Error("Unable to restore the character's original appearance", e);
            }

            try
            {
                Face.Cancel(_view.DataSource);
            }
            catch (Exception e)
            {
                complete = false;
                StudioLog.Error("Unable to cancel the appearance preview", e);
            }

            try
            {
                StudioStore.CancelEdit();
            }
            catch (Exception e)
            {
                complete = false;
                StudioLog.Error("Unable to discard the character edit transaction", e);
            }

            _finished = true;
            return complete;
        }

        /// <summary>
        /// The finally block makes sure Editor.Current is cleared and the base screen is finalized
        /// even if unregistering or finalizing the view throws.
        /// </summary>
        protected override void OnFinalize()
        {
            try
            {
                // A screen closed without Done or Cancel is rolled back too.
                if (!_finished)
                {
                    Rollback();
                }

                // Game.Current may already be null when the screen is finalized, and the
                // unregister is skipped then.
                if (Game.Current != null)
                {
                    Game.Current.GameStateManager.UnregisterActiveStateDisableRequest(this);
                }

                _view.OnFinalize();
            }
            finally
            {
                // Clearing this lets BodyGenerator.SaveCurrentCharacter run normally again.
                Editor.Current = null;
                base.OnFinalize();
            }
        }

        /// <summary>
        /// A hero gets static properties, weight, build, gender and birthday back one by one. Any
        /// other character gets its gender and the whole body range back.
        /// </summary>
        private void RestoreOriginal()
        {
            Target.Race = _originalRace;
            Target.FaceDirtAmount = _originalDirt;
            if (Target.IsHero)
            {
                Target.HeroObject.StaticBodyProperties = _originalBody.StaticProperties;
                Target.HeroObject.Weight = _originalBody.Weight;
                Target.HeroObject.Build = _originalBody.Build;
                Target.HeroObject.IsFemale = _originalFemale;
                Target.HeroObject.SetBirthDay(_originalBirthday);
            }
            else
            {
                Target.IsFemale = _originalFemale;
                // BodyPropertyRange is set through its setter found by reflection on
                // BasicCharacterObject. Any exception here is caught by Rollback, which then
                // reports an incomplete restore.
                AccessTools.PropertySetter(typeof(BasicCharacterObject), "BodyPropertyRange").Invoke(Target, new object[] { _originalRange });
            }
        }
    }

    // BodyGenerator.SaveCurrentCharacter writes the preview back onto the
    // character. While this editor owns the generator, only the editor's own
    // Done and Cancel may save or discard it.
    [HarmonyPatch(typeof(BodyGenerator), nameof(BodyGenerator.SaveCurrentCharacter))]
    internal static class StudioEditorSavePatch
    {
        /// <summary>
        /// Returning false skips the native save. It runs normally when no editor is open or the
        /// generator belongs to another view.
        /// </summary>
        private static bool Prefix(BodyGenerator __instance)
        {
            return Editor.Current == null || Editor.Current.Generator != __instance;
        }
    }

    // Extends the native face generator: age and race are always available,
    // gender can be changed, head scaling and old face stay independent, and
    // a face dirt value is kept per view model. Multiplayer keeps the native
    // behaviour.
    public static class Face
    {
        // A weak table, so its values die with their view models.
        private static readonly ConditionalWeakTable<FaceGenerator.FaceGenVM, FaceState> States =
            new ConditionalWeakTable<FaceGenerator.FaceGenVM, FaceState>();

        /// <summary>
        /// Private members of the native view model, resolved once by reflection when Face is first
        /// used.
        /// </summary>
        internal static readonly FieldInfo ParamsField =
            AccessTools.Field(typeof(FaceGenerator.FaceGenVM), "_faceGenerationParams");
        internal static readonly FieldInfo BodyField =
            AccessTools.Field(typeof(FaceGenerator.FaceGenVM), "_bodyGenerator");
        internal static readonly FieldInfo MultiplayerField =
            AccessTools.Field(typeof(FaceGenerator.FaceGenVM), "_openedFromMultiplayer");
        internal static readonly MethodInfo UpdateMethod =
            AccessTools.Method(typeof(FaceGenerator.FaceGenVM), "UpdateFace", Type.EmptyTypes);
        internal static readonly MethodInfo CommandMethod =
            AccessTools.Method(typeof(FaceGenerator.FaceGenVM), "AddCommand");
        internal static readonly MethodInfo ResetPrevMethod =
            AccessTools.Method(typeof(FaceGenerator.FaceGenVM), "ResetSliderPrevValues");
        /// <summary>
        /// The view model's constraint flag. IndependentFieldsPatch skips its work while it is set
        /// and holds it on while writing slider values.
        /// </summary>
        private static readonly FieldInfo ConstraintField =
            AccessTools.Field(typeof(FaceGenerator.FaceGenVM), "_enforceConstraints");

        /// <summary>
        /// Creates the state on first use, so reading the dirt of a new view model attaches a
        /// FaceState.
        /// </summary>
        public static float GetDirt(FaceGenerator.FaceGenVM vm)
        {
            return State(vm).Dirt.Value;
        }

        /// <summary>
        /// Every stored dirt value passes through FaceState.Clamp.
        /// </summary>
        public static void SetDirt(FaceGenerator.FaceGenVM vm, float value)
        {
            State(vm).Dirt.Value = FaceState.Clamp(value);
        }

        /// <summary>
        /// Does nothing for a view model opened from multiplayer.
        /// </summary>
        public static void Refresh(FaceGenerator.FaceGenVM vm)
        {
            if (Enabled(vm))
            {
                State(vm).Attach();
            }
        }

        // Multiplayer reaches this same view model with the native behaviour.
        internal static bool Enabled(FaceGenerator.FaceGenVM vm)
        {
            // A null view model counts as disabled; otherwise the view model's multiplayer flag
            // decides.
            return vm != null && !(bool)MultiplayerField.GetValue(vm);
        }

        internal static FaceState State(FaceGenerator.FaceGenVM vm)
        {
            // GetValue creates the state at most once per view model, so later calls return the
            // same FaceState.
            return States.GetValue(vm, x => new FaceState(x));
        }

        internal static FaceGenerationParams Parameters(FaceGenerator.FaceGenVM vm)
        {
            return (FaceGenerationParams)ParamsField.GetValue(vm);
        }

        internal static BodyGenerator Body(FaceGenerator.FaceGenVM vm)
        {
            return (BodyGenerator)BodyField.GetValue(vm);
        }

        // True once a State exists, without creating one.
        internal static bool TryState(FaceGenerator.FaceGenVM vm, out FaceState state)
        {
            // Used wherever a missing state means nothing should happen.
            return States.TryGetValue(vm, out state);
        }

        // Stores the dirt value for the generator's character once per edit.
        public static void Commit(FaceGenerator.FaceGenVM vm)
        {
            // Skipped in multiplayer, when no state was ever attached, or when this edit already
            // committed or was cancelled. Completed then keeps a second Done, such as native Done
            // after Apply, from storing again.
            if (!Enabled(vm))
            {
                return;
            }

            FaceState state;
            if (!TryState(vm, out state) || state.Completed)
            {
                return;
            }

            // The dirt is stored for the character held by the view model's body generator.
            StudioStore.SetDirt(Body(vm).Character, state.Dirt.Value);
            state.Completed = true;
        }

        public static void Cancel(FaceGenerator.FaceGenVM vm)
        {
            // Unlike Commit, this does not check Enabled, so any existing state is closed.
            FaceState state;
            if (vm != null && TryState(vm, out state))
            {
                // Mark the edit closed so nothing is committed afterwards.
                state.Completed = true;
            }
        }

        internal static void Changed(FaceGenerator.FaceGenVM vm)
        {
            FaceState state;
            // Only syncs an existing state; it never creates one.
            if (Enabled(vm) && TryState(vm, out state))
            {
                state.Sync();
            }
        }

        // Deform keys depend on race, gender and age, so the indexes are
        // looked up per character.
        private static int DeformIndex(FaceGenerationParams p, string id)
        {
            int count = MBBodyProperties.GetFaceGenInstancesLength(p.CurrentRace, p.CurrentGender, (int)p.CurrentAge);
            for (int deformIndex = 0; deformIndex < Math.Min(count, p.KeyWeights.Length); deformIndex++)
            {
                if (MBBodyProperties.GetDeformKeyData(deformIndex, p.CurrentRace, p.CurrentGender, (int)p.CurrentAge).Id == id)
                {
                    return deformIndex;
                }
            }

            return -1;
        }

        [HarmonyPatch]
        private static class ConstructorPatch
        {
            private static MethodBase TargetMethod()
            {
                // Uses the first declared constructor. Harmony binds the prefix arguments by their
                // parameter names.
                return AccessTools.GetDeclaredConstructors(typeof(FaceGenerator.FaceGenVM))[0];
            }

            private static void Prefix(bool openedFromMultiplayer, ref bool canChangeGender)
            {
                if (!openedFromMultiplayer)
                {
                    // Forced on only for view models not opened from multiplayer.
                    canChangeGender = true;
                }
            }
        }

        [HarmonyPatch]
        private static class AgePatch
        {
            private static MethodBase TargetMethod()
            {
                // Targets the getter of the view model's age availability property. The postfix
                // overrides its result to true outside multiplayer.
                return AccessTools.PropertyGetter(typeof(FaceGenerator.FaceGenVM), "_isAgeAvailable");
            }

            private static void Postfix(FaceGenerator.FaceGenVM __instance, ref bool __result)
            {
                if (Face.Enabled(__instance))
                {
                    __result = true;
                }
            }
        }

        [HarmonyPatch]
        private static class RacePatch
        {
            private static MethodBase TargetMethod()
            {
                // Same override, for race availability.
                return AccessTools.PropertyGetter(typeof(FaceGenerator.FaceGenVM), "_isRaceAvailable");
            }

            private static void Postfix(FaceGenerator.FaceGenVM __instance, ref bool __result)
            {
                if (Face.Enabled(__instance))
                {
                    __result = true;
                }
            }
        }

        [HarmonyPatch(typeof(FaceGenerator.FaceGenVM), "Refresh")]
        private static class RefreshPatch
        {
            private static void Postfix(FaceGenerator.FaceGenVM __instance)
            {
                if (!Face.Enabled(__instance))
                {
                    return;
                }

                // Attaches the state after each native refresh.
                try
                {
                    Face.State(__instance).Attach();
                }
                catch (Exception e)
                {
                    // A failure here must not break the native face generator.
                    StudioLog.Error("Character controls could not refresh.", e);
                }
            }
        }

        [HarmonyPatch]
        private static class UpdatePatch
        {
            private static MethodBase TargetMethod()
            {
                return Face.UpdateMethod;
            }

            /// <summary>
            /// Runs after every parameterless UpdateFace, including the one this file's postfix
            /// invokes, and syncs the state.
            /// </summary>
            private static void Postfix(FaceGenerator.FaceGenVM __instance)
            {
                Face.Changed(__instance);
            }
        }

        // Head scaling and old face only. The values requested before the
        // native call are applied again after it, so the two stay independent.
        [HarmonyPatch]
        private static class IndependentFieldsPatch
        {
            private static MethodBase TargetMethod()
            {
                // Targets the four-argument UpdateFace overload used when a single slider changes.
                return AccessTools.Method(typeof(FaceGenerator.FaceGenVM), "UpdateFace", new[] { typeof(int), typeof(float), typeof(bool), typeof(bool) });
            }

            private static void Prefix(FaceGenerator.FaceGenVM __instance, int keyNo, float value, bool calledFromInit, out IndependentState __state)
            {
                // Active stays false unless every check passes, so the postfix does nothing by
                // default.
                __state = default(IndependentState);
                // Skipped in multiplayer, during initialisation and while constraints are on.
                // Because the postfix holds constraints on while it writes slider values, any
                // nested call arriving during that time returns here.
                if (!Face.Enabled(__instance) || calledFromInit || (bool)Face.ConstraintField.GetValue(__instance))
                {
                    return;
                }

                FaceGenerationParams p = Face.Parameters(__instance);
                // Below age 18, or without key weights, the native behaviour is kept.
                if (p.CurrentAge < 18f || p.KeyWeights == null)
                {
                    return;
                }

                int headIndex = Face.DeformIndex(p, "head_scaling");
                int oldIndex = Face.DeformIndex(p, "old_face");
                if (headIndex < 0 || oldIndex < 0)
                {
                    return;
                }

                // The slider being moved takes the requested value and the other keeps its current
                // weight. For example, keyNo equal to headIndex with value 0.7 and old face at 0.3
                // gives Head 0.7 and Old 0.3.
                __state = new IndependentState { Active = true, Head = keyNo == headIndex ? value : p.KeyWeights[headIndex], Old = keyNo == oldIndex ? value : p.KeyWeights[oldIndex] };
            }

            private static void Postfix(FaceGenerator.FaceGenVM __instance, IndependentState __state)
            {
                if (!__state.Active)
                {
                    return;
                }

                // Age and indexes are read again from the parameters as they stand after the
                // native call.
                FaceGenerationParams parameters = Face.Parameters(__instance);
                if (parameters.CurrentAge < 18f)
                {
                    return;
                }

                int headIndex = Face.DeformIndex(parameters, "head_scaling");
                int oldIndex = Face.DeformIndex(parameters, "old_face");
                if (headIndex < 0 || oldIndex < 0)
                {
                    return;
                }

                // Restore both requested values.
                parameters.KeyWeights[headIndex] = FaceState.Clamp(__state.Head);
                parameters.KeyWeights[oldIndex] = FaceState.Clamp(__state.Old);
                // Writes the parameters back into the view model's field.
                Face.ParamsField.SetValue(__instance, parameters);

                // Update the visible sliders with constraints held on, then
                // refresh the face.
                bool previousConstraint = (bool)Face.ConstraintField.GetValue(__instance);
                Face.ConstraintField.SetValue(__instance, true);
                try
                {
                    foreach (FaceGenerator.FaceGenPropertyVM property in __instance.FaceProperties)
                    {
                        if (property.KeyNo == headIndex || property.KeyNo == oldIndex)
                        {
                            property.Value = parameters.KeyWeights[property.KeyNo];
                        }
                    }
                }
                finally
                {
                    Face.ConstraintField.SetValue(__instance, previousConstraint);
                }

                // The parameterless UpdateFace rebuilds the face, and UpdatePatch then syncs the
                // state.
                Face.UpdateMethod.Invoke(__instance, null);
            }
        }

        [HarmonyPatch(typeof(FaceGenerator.FaceGenVM), "ExecuteDone")]
        private static class DonePatch
        {
            /// <summary>
            /// A snapshot is taken only when Editor.IsOpen is false and an open, uncommitted state
            /// exists. Commit is called in every case and applies its own checks.
            /// </summary>
            private static void Prefix(FaceGenerator.FaceGenVM __instance, out DoneState __state)
            {
                __state = null;
                FaceState state;
                if (!Editor.IsOpen && Face.Enabled(__instance) && Face.TryState(__instance, out state) && !state.Completed)
                {
                    // Only needed if native Done throws.
                    __state = new DoneState(Face.Body(__instance).Character, state);
                }

                Face.Commit(__instance);
            }

            private static Exception Finalizer(Exception __exception, DoneState __state)
            {
                // Restores only when native Done threw and a snapshot was taken.
                if (__exception != null && __state != null)
                {
                    try
                    {
                        __state.Restore();
                    }
                    catch (Exception e)
                    {
                        StudioLog.Error("Face dirt could not be restored after native Done failed", e);
                    }
                }

                // Returning the exception unchanged lets it propagate as before.
                return __exception;
            }
        }

        // Cancelling forgets the dirt as well as the sliders.
        [HarmonyPatch(typeof(FaceGenerator.FaceGenVM), "ExecuteCancel")]
        private static class CancelPatch
        {
            private static void Prefix(FaceGenerator.FaceGenVM __instance)
            {
                // Runs before native cancel so the state is closed first.
                Face.Cancel(__instance);
            }
        }

        [HarmonyPatch(typeof(FaceGenerator.FaceGenVM), "OnFinalize")]
        private static class FinalizePatch
        {
            private static void Postfix(FaceGenerator.FaceGenVM __instance)
            {
                // Drops the state when the view model is finalized, so it is never reused.
                Face.States.Remove(__instance);
            }
        }

        /// <summary>
        /// Carries the requested head scaling and old face weights from the prefix to the postfix.
        /// </summary>
        private struct IndependentState
        {
            internal bool Active;
            internal float Head;
            internal float Old;
        }

        // The dirt and stored dirt from before a native Done, restored if
        // that Done throws.
        private sealed class DoneState
        {
            internal readonly BasicCharacterObject Character;
            internal readonly FaceState State;
            internal readonly float Dirt;
            internal readonly string StoredDirt;
            internal readonly bool Completed;

            /// <summary>
            /// Captures the character's current dirt, its stored dirt string or null, and the
            /// state's completed flag.
            /// </summary>
            internal DoneState(BasicCharacterObject character, FaceState state)
            {
                Character = character;
                State = state;
                Dirt = character.FaceDirtAmount;
                StoredDirt = StudioStore.Get(character.StringId, "dirt");
                Completed = state.Completed;
            }

            internal void Restore()
            {
                Character.FaceDirtAmount = Dirt;
                // A null means there was no stored entry before, so the entry is removed instead
                // of written.
                if (StoredDirt == null)
                {
                    StudioStore.Remove(Character.StringId, "dirt");
                }
                else
                {
                    StudioStore.Set(Character.StringId, "dirt", StoredDirt);
                }

                // Resetting the flag lets a later Done commit the dirt again.
                State.Completed = Completed;
            }
        }
    }
}
