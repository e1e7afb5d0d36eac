/*
 * Drives a live character-editor preview and adjusts how random faces are generated. PreviewState
 * holds six extra slider properties. On each editor tick it plays the chosen facial animation,
 * blink variant and pose on the preview skeleton, and freezes both at set phases when playback is
 * off. The Preview patches bracket the editor's native character refresh: they stash face dirt and
 * the active view in thread-static fields, swap in the facegen action set while visuals rebuild,
 * push the dirt into skin generation, and hand the new visuals back to PreviewState.
 * RandomAppearance rewrites selected 4-bit fields of generated static body keys, resampled between
 * the troop's minimum and maximum, and can replace a troop's body with one stored identical body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TaleWorlds.Engine;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.CampaignSystem;
using TaleWorlds.MountAndBlade.GauntletUI.BodyGenerator;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.View;
using TaleWorlds.MountAndBlade.ViewModelCollection.FaceGenerator;
using TaleWorlds.ObjectSystem;
using DRADATO.CharacterStudio;

namespace DRADATO.CharacterStudio
{
    internal sealed class PreviewState
    {
        /// <summary>
        /// Expressions and AnimationNames are parallel by index; Tick replaces index 0 with a
        /// gender-specific name.
        /// </summary>
        internal static readonly string[] Expressions = { "Neutral", "Happy", "Angry", "Suspicious", "Impressed", "Terrified", "Smirk", "Teeth" };
        internal static readonly string[] AnimationNames = { "male_facegen", "happy", "angry", "suspicious", "impressed", "terrified", "smirk", "facegen_teeth" };
        /// <summary>
        /// Poses 0 and 1 map to fixed actions, and 2 to 4 map to side_to_side_1 to _3 in Tick.
        /// </summary>
        internal static readonly string[] Poses = { "Default", "Standing", "Turn 1", "Turn 2", "Turn 3" };
        private readonly FaceGenVM _vm;
        private AgentVisuals _lastVisual;
        /// <summary>
        /// _changed marks that a control was touched since the last Reset. _dirty forces the next
        /// Tick to reapply animations. _resetPending asks AfterNativeRefresh to restart the idle
        /// action once. _refreshRequested stops repeated refresh calls until a tick or a
        /// post-refresh clears it.
        /// </summary>
        private bool _changed, _dirty, _resetting, _resetPending, _refreshRequested;
        /// <summary>
        /// -1 never matches a real SelectedGender, so the first Tick after construction or Reset
        /// always applies.
        /// </summary>
        private int _lastGender = -1;
        private string _lastSettings;
        /// <summary>
        /// Set by TickPatch when Tick throws; while set, ticks are skipped and IsActive is false,
        /// so the native action set is left alone.
        /// </summary>
        internal bool Faulted;
        internal readonly FaceGenPropertyVM Expression;
        internal readonly FaceGenPropertyVM ExpressionPhase;
        internal readonly FaceGenPropertyVM Blink;
        internal readonly FaceGenPropertyVM Pose;
        internal readonly FaceGenPropertyVM PosePhase;
        internal readonly FaceGenPropertyVM Playback;
        internal IEnumerable<FaceGenPropertyVM> Properties { get { return new[] { Expression, ExpressionPhase, Blink, Pose, PosePhase, Playback }; } }
        /// <summary>
        /// Only while active does PreviewActionSetPatch swap the facegen action set in.
        /// </summary>
        internal bool IsActive { get { return _changed && !Faulted; } }
        /// <summary>
        /// create receives key, label, initial value, minimum, maximum and a flag; the negative
        /// keys are what Change checks to recognise the phase sliders.
        /// </summary>
        internal PreviewState(FaceGenVM vm, Func<int, string, float, float, float, bool, FaceGenPropertyVM> create)
        {
            _vm = vm;
            Expression = create(-110, "{=cs_preview_expr}Expression", 0f, 0f, Expressions.Length - 1, true);
            ExpressionPhase = create(-111, "{=cs_preview_expr_phase}Expression phase", 0.5f, 0f, 1f, false);
            Blink = create(-112, "{=cs_preview_blink}Automatic blinking", 1f, 0f, 1f, true);
            Pose = create(-113, "{=cs_preview_pose}Pose", 0f, 0f, Poses.Length - 1, true);
            PosePhase = create(-114, "{=cs_preview_pose_phase}Pose phase", 0f, 0f, 1f, false);
            Playback = create(-115, "{=cs_preview_play}Animation playback", 1f, 0f, 1f, true);
        }
        internal void Change(int key, float value)
        {
            // Reset sets this while writing defaults, so any Change those writes cause is ignored
            // and the preview stays inactive.
            if (_resetting)
                return;
            bool wasChanged = _changed;
            _changed = true;
            _dirty = true;
            _resetPending = false;
            Faulted = false;
            // Moving either phase slider pauses playback, because Tick applies the phases only
            // while paused.
            if (key == -111 || key == -114)
                Playback.Value = 0f;
            // Only the first change needs a refresh: it rebuilds the visuals so that
            // PreviewActionSetPatch can apply the facegen action set.
            if (!wasChanged)
                RequestRefresh();
        }
        internal void Reset()
        {
            // try/finally clears the flag even if a value setter throws; otherwise every later
            // Change would be dropped.
            _resetting = true;
            try { Expression.Value = 0f; ExpressionPhase.Value = .5f; Blink.Value = 1f; Pose.Value = 0f; PosePhase.Value = 0f; Playback.Value = 1f; }
            finally { _resetting = false; }
            _changed = false;
            _dirty = false;
            _resetPending = true;
            _refreshRequested = false;
            // Clearing the cached values makes the next active Tick reapply everything.
            _lastVisual = null;
            _lastGender = -1;
            _lastSettings = null;
            Faulted = false;
            // The refresh rebuilds the visuals with the native action set, and AfterNativeRefresh
            // then finishes the reset.
            RequestRefresh();
        }
        private void RequestRefresh()
        {
            // Cleared by Tick once the action set matches and by AfterNativeRefresh, so at most
            // one refresh is outstanding.
            if (_refreshRequested)
                return;
            _refreshRequested = true;
            // The screen is read from a private field through reflection to trigger the editor's
            // own refresh.
            var screen = AccessTools.Field(typeof(FaceGenVM), "_faceGeneratorScreen").GetValue(_vm);
            ((IFaceGeneratorHandler)screen).RefreshCharacterEntity();
        }
        internal static MBActionSet FacegenSet(BodyGenerator body)
        {
            // Tick and PreviewActionSetPatch must both use this lookup for Tick's equality check
            // to pass.
            return MBGlobals.GetActionSetWithSuffix(FaceGen.GetBaseMonsterFromRace(body.Race), body.IsFemale, "_facegen");
        }
        internal void AfterNativeRefresh(AgentVisuals visual)
        {
            // Runs after every native refresh but acts only once after a Reset.
            if (!_resetPending || visual == null)
                return;
            var skeleton = visual.GetVisuals()?.GetSkeleton();
            if (skeleton == null || !skeleton.IsValid)
                return;
            var set = visual.GetCopyAgentVisualsData().ActionSetData;
            var ready = ActionIndexCache.Create("act_inventory_idle_start");
            // Starts the idle-start action on channel 1 only if the set has a clip for it; the
            // pending flags are cleared either way, so this is not retried.
            if (set.IsValid && ready.Index >= 0 && MBActionSet.CheckActionAnimationClipExists(set, ref ready))
            {
                skeleton.SetAgentActionChannel(1, ref ready, 0f, 0.1f, true, 0f);
                skeleton.SetAnimationSpeedAtChannel(1, 1f);
            }
            _resetPending = false;
            _refreshRequested = false;
        }
        internal void Tick(AgentVisuals visual)
        {
            if (!_changed || visual == null)
                return;
            // Throws rather than skipping, so TickPatch marks the preview faulted and logs once.
            var set = FacegenSet(Face.Body(_vm));
            if (!set.IsValid)
                throw new InvalidOperationException("The current race has no character preview action set.");
            // A mismatch means the visuals were built without the facegen set, for instance right
            // after the first change, so a refresh is requested and this tick does nothing more.
            if (!visual.GetCopyAgentVisualsData().ActionSetData.Equals(set))
            {
                RequestRefresh();
                return;
            }
            _refreshRequested = false;
            var skeleton = visual.GetVisuals()?.GetSkeleton();
            if (skeleton == null || !skeleton.IsValid)
                return;
            int gender = _vm.SelectedGender;
            bool female = gender == 1;
            // The phases are left out of this key because they are applied every paused tick
            // below, while these three need a new animation call. Example: Happy with blinking on
            // gives "1/1/0".
            string settings = Expression.Value + "/" + Blink.Value + "/" + Pose.Value;
            if (settings != _lastSettings)
                _dirty = true;
            // Also reapplies when the editor replaced the visuals object or the gender switched.
            if (_dirty || !ReferenceEquals(_lastVisual, visual) || _lastGender != gender)
            {
                int index = Math.Max(0, Math.Min(Expressions.Length - 1, (int)Expression.Value));
                // Example: index 1 with Blink 1 gives "cs_prev_happy_blink"; index 0 for a female
                // with Blink 0 gives "cs_prev_female_facegen_still".
                string expression = index == 0 ? (female ? "female_facegen" : "male_facegen") : AnimationNames[index];
                skeleton.SetFacialAnimation(Agent.FacialAnimChannel.High, "cs_prev_" + expression + (Blink.Value >= .5f ? "_blink" : "_still"), false, true);
                int pose = (int)Pose.Value;
                // Example: Pose 3 for a male gives
                // "act_character_creation_male_default_side_to_side_2".
                string poseName = pose == 0 ? "act_inventory_idle" : pose == 1 ? "act_character_creation_" + (female ? "female" : "male") + "_default_standing" : "act_character_creation_" + (female ? "female" : "male") + "_default_side_to_side_" + (pose - 1);
                var action = ActionIndexCache.Create(poseName);
                if (action.Index < 0 || !MBActionSet.CheckActionAnimationClipExists(set, ref action))
                    throw new InvalidOperationException("The current character preview action set has no animation for " + poseName + ".");
                // PosePhase is passed as the start progress, so the pose begins at the chosen
                // phase.
                skeleton.SetAgentActionChannel(1, ref action, PosePhase.Value, 0.1f, false, 0f);
                _lastVisual = visual;
                _lastGender = gender;
                _lastSettings = settings;
                _dirty = false;
            }
            bool playing = Playback.Value >= .5f;
            // Speed 0 freezes channel 1; while frozen, both phases are written every tick so
            // slider moves show at once.
            skeleton.SetAnimationSpeedAtChannel(1, playing ? 1f : 0f);
            if (!playing)
            {
                skeleton.SetAnimationParameterAtChannel(1, PosePhase.Value);
                skeleton.SetSkeletonFaceAnimationTime(ExpressionPhase.Value);
            }
        }
    }

    internal static class Preview
    {
        /// <summary>
        /// Thread-static, so a value set around one refresh is seen only by patches running on that
        /// same thread during it.
        /// </summary>
        [ThreadStatic]
        private static float? _dirt;
        [ThreadStatic]
        private static BodyGeneratorView _refreshView;
        /// <summary>
        /// Private fields are read through reflection: the current visual for ticking, the next
        /// visual after a refresh, and the data the action set is written into.
        /// </summary>
        private static readonly FieldInfo VisualField = AccessTools.Field(typeof(BodyGeneratorView), "_visualToShow");
        private static readonly FieldInfo NextVisualField = AccessTools.Field(typeof(BodyGeneratorView), "_nextVisualToShow");
        private static readonly FieldInfo VisualDataField = AccessTools.Field(typeof(AgentVisuals), "_data");
        [HarmonyPatch(typeof(BodyGeneratorView), "RefreshCharacterEntityAux")]
        private static class RefreshScope
        {
            /// <summary>
            /// Saves the outer values in __state before overwriting them, so a nested refresh on
            /// the same thread does not lose the outer scope; the fields stay null when the feature
            /// is off.
            /// </summary>
            private static void Prefix(BodyGeneratorView __instance, out ScopeState __state)
            {
                __state = new ScopeState { Dirt = _dirt, View = _refreshView };
                _dirt = null;
                _refreshView = null;
                FaceState state;
                if (Face.Enabled(__instance.DataSource) && Face.TryState(__instance.DataSource, out state))
                {
                    _dirt = state.Dirt.Value;
                    _refreshView = __instance;
                }
            }
            private static void Postfix(BodyGeneratorView __instance)
            {
                FaceState state;
                if (Face.Enabled(__instance.DataSource) && Face.TryState(__instance.DataSource, out state))
                    state.Preview.AfterNativeRefresh((AgentVisuals)NextVisualField.GetValue(__instance));
            }
            /// <summary>
            /// Harmony runs the finalizer even when the refresh throws; returning __exception
            /// rethrows it unchanged once the fields are restored.
            /// </summary>
            private static Exception Finalizer(Exception __exception, ScopeState __state)
            {
                _dirt = __state.Dirt;
                _refreshView = __state.View;
                return __exception;
            }
        }
        [HarmonyPatch]
        private static class PreviewActionSetPatch
        {
            /// <summary>
            /// Picks the five-argument Refresh overload by its exact parameter types.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(AgentVisuals), "Refresh", new[] { typeof(bool), typeof(bool), typeof(Equipment), typeof(bool), typeof(bool) });
            }
            private static void Prefix(AgentVisuals __instance)
            {
                FaceState state;
                // Acts only inside a refresh scope opened by RefreshScope and only after a preview
                // control was changed.
                if (_refreshView == null || !Face.TryState(_refreshView.DataSource, out state) || !state.Preview.IsActive)
                    return;
                var set = PreviewState.FacegenSet(_refreshView.BodyGen);
                var data = (AgentVisualsData)VisualDataField.GetValue(__instance);
                if (set.IsValid)
                    data.ActionSet(set);
            }
        }
        [HarmonyPatch(typeof(MBAgentVisuals), "AddSkinMeshes")]
        private static class DirtPatch
        {
            private static void Prefix(ref SkinGenerationParams skinParams)
            {
                // Overrides dirt only inside a refresh scope; AddSkinMeshes called elsewhere keeps
                // its own amount.
                if (_dirt.HasValue)
                    skinParams._faceDirtAmount = _dirt.Value;
            }
        }
        [HarmonyPatch(typeof(BodyGeneratorView), "OnTick")]
        private static class TickPatch
        {
            private static void Postfix(BodyGeneratorView __instance)
            {
                FaceState state;
                if (!Face.Enabled(__instance.DataSource) || !Face.TryState(__instance.DataSource, out state))
                    return;
                // A faulted preview stays idle until Change clears the flag.
                if (state.Preview.Faulted)
                    return;
                try
                {
                    state.Preview.Tick((AgentVisuals)VisualField.GetValue(__instance));
                }
                catch (Exception error)
                {
                    state.Preview.Faulted = true;
                    StudioLog.Error("Character preview could not update; change a preview control to retry.", error);
                }
            }
        }
        /// <summary>
        /// Carries the outer thread-static values from Prefix to Finalizer.
        /// </summary>
        internal struct ScopeState
        {
            internal float? Dirt;
            internal BodyGeneratorView View;
        }
    }

    internal static class RandomAppearance
    {
        /// <summary>
        /// Splits each body into its eight 64-bit key parts and rewrites 36 4-bit fields of
        /// generated; all other bits and generated's dynamic properties are kept.
        /// </summary>
        internal static BodyProperties RestoreProportions(BodyProperties minimum, BodyProperties maximum, BodyProperties generated, int seed, float variation)
        {
            ulong[] low = Parts(minimum), high = Parts(maximum), output = Parts(generated);
            // The mixed seed is stepped once more for each field, so every field gets its own
            // value from one deterministic sequence.
            uint state = Step((uint)(seed ^ 0x41C64E6D));
            // A NaN, infinite or negative variation becomes 0.
            float spread = float.IsNaN(variation) || float.IsInfinity(variation) ? 0 : Math.Max(0, variation);
            for (int ordinal = 0; ordinal < 36; ordinal++)
            {
                // Ordinals 0 to 32 map to fields 63 to 95, and 33 to 35 map to fields 104 to 106.
                // Example: field 63 gives part 1 + 63/16 = 4 and position 15*4 = 60; field 104
                // gives part 7 and position 32.
                int field = ordinal < 33 ? 63 + ordinal : 104 + ordinal - 33;
                int part = 1 + field / 16, position = field % 16 * 4;
                int first = (int)((low[part] >> position) & 15UL), second = (int)((high[part] >> position) & 15UL);
                state = Step(state);
                int value = Sample(first, second, seed, state, spread);
                // Clears the 4-bit slot and writes the sampled value, leaving the neighbouring
                // bits untouched.
                output[part] = (output[part] & ~(15UL << position)) | ((ulong)value << position);
            }
            return new BodyProperties(generated.DynamicProperties, new StaticBodyProperties(output[0], output[1], output[2], output[3], output[4], output[5], output[6], output[7]));
        }
        private static int Sample(int first, int second, int seed, uint state, float variation)
        {
            // Equal bounds keep their value and skip sampling.
            if (first == second)
                return first;
            // The bounds widen by the variation fraction and are clamped to 0..15. Example: 4 and
            // 10 with 0.2 give 3.2 to 12.
            float minimum = Math.Max(0, Math.Min(first, second) * (1 - variation));
            float maximum = Math.Min(15, Math.Max(first, second) * (1 + variation));
            const float scale = 1f / 4294967295f;
            // Seed -1 always yields the lower bound. Otherwise (state - 1) scaled by 1/(2^32-1)
            // gives a fraction in 0..1. Example: a fraction of 0.5 over 3.2..12 gives 7.6.
            float sample = seed == -1 ? minimum : minimum + (maximum - minimum) * ((state - 1) * scale);
            int value = (int)sample;
            // Rounds half down: 7.6 becomes 8, while 7.5 stays 7.
            if (sample - value > .5f)
                value++;
            return Math.Max(0, Math.Min(15, value));
        }
        /// <summary>
        /// Xorshift step with shifts 13, 17 and 5.
        /// </summary>
        private static uint Step(uint state)
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return state;
        }
        private static ulong[] Parts(BodyProperties body)
        {
            return new[] { body.KeyPart1, body.KeyPart2, body.KeyPart3, body.KeyPart4, body.KeyPart5, body.KeyPart6, body.KeyPart7, body.KeyPart8 };
        }
        internal static bool TryUniform(BasicCharacterObject character, out BodyProperties body)
        {
            body = default(BodyProperties);
            var troop = character as CharacterObject;
            // Heroes, non-troop characters and troops lacking either stored "1" flag keep their
            // normal appearance.
            if (troop == null || troop.IsHero || StudioStore.Get(troop.StringId, "morph", null) != "1" || StudioStore.Get(troop.StringId, "troop.uniform", null) != "1")
                return false;
            string minimum = StudioStore.Get(troop.StringId, "troop.min", null);
            // Uniform only when the stored minimum and maximum strings are identical, so every
            // soldier gets that one body.
            if (minimum == null || minimum != StudioStore.Get(troop.StringId, "troop.max", null))
                return false;
            BodyProperties cached;
            // Parsed bodies are cached by their stored string, and the cache is cleared wholesale
            // at 4096 entries to bound its size.
            if (!UniformBodies.TryGetValue(minimum, out cached))
            {
                if (!AppearanceData.TryReadBody(minimum, out cached))
                    return false;
                if (UniformBodies.Count >= 4096)
                    UniformBodies.Clear();
                UniformBodies.TryAdd(minimum, cached);
            }
            body = cached;
            // The cached body is still placed in the out value when the variant check fails, but
            // the caller uses it only on true.
            return NativePack.SupportsVariant(troop.Race, troop.IsFemale ? 1 : 0, body.Age);
        }
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, BodyProperties> UniformBodies = new System.Collections.Concurrent.ConcurrentDictionary<string, BodyProperties>();
    }

    [HarmonyPatch(typeof(MBBodyProperties), nameof(MBBodyProperties.GetRandomBodyProperties))]
    internal static class PreserveGeneratedBodyProportions
    {
        private static void Postfix(int race, bool isFemale, BodyProperties bodyPropertiesMin, BodyProperties bodyPropertiesMax, int seed, float variationAmount, ref BodyProperties __result)
        {
            // Rewrites only when the native pack is installed and the race, gender and all three
            // ages are supported.
            if (!NativePack.IsInstalled || !NativePack.SupportsVariant(race, isFemale ? 1 : 0, __result.Age) || !NativePack.SupportsVariant(race, isFemale ? 1 : 0, bodyPropertiesMin.Age) || !NativePack.SupportsVariant(race, isFemale ? 1 : 0, bodyPropertiesMax.Age))
                return;
            __result = RandomAppearance.RestoreProportions(bodyPropertiesMin, bodyPropertiesMax, __result, seed, variationAmount);
        }
    }

    [HarmonyPatch]
    internal static class PreserveUniformTroopAppearance
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Collects every public instance GetBodyProperties overload returning BodyProperties
            // declared on either type, so all of them are patched.
            foreach (var type in new[] { typeof(BasicCharacterObject), typeof(CharacterObject) })
            {
                foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly).Where(method => method.Name == "GetBodyProperties" && method.ReturnType == typeof(BodyProperties)))
                    yield return method;
            }
        }
        /// <summary>
        /// Runs after other postfixes, so its result replaces theirs.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(BasicCharacterObject __instance, int seed, ref BodyProperties __result)
        {
            BodyProperties uniform;
            if (RandomAppearance.TryUniform(__instance, out uniform))
            {
                // A uniform body overrides any generated one and skips restoring proportions.
                __result = uniform;
                return;
            }
            var troop = __instance as CharacterObject;
            // Seed -2 is passed through untouched, as are troops without the morph flag and both
            // stored bounds.
            if (troop == null || troop.IsHero || seed == -2 || StudioStore.Get(troop.StringId, "morph", null) != "1" || StudioStore.Get(troop.StringId, "troop.min", null) == null || StudioStore.Get(troop.StringId, "troop.max", null) == null || !NativePack.SupportsVariant(troop.Race, troop.IsFemale ? 1 : 0, __result.Age))
                return;
            // Seed -1 is replaced by the troop's deterministic id hash, so the same troop gets
            // stable proportions instead of Sample's lower-bound fallback.
            int identity = seed == -1 ? troop.StringId.GetDeterministicHashCode() : seed;
            BodyProperties low = troop.BodyPropertyRange.BodyPropertyMin, high = troop.BodyPropertyRange.BodyPropertyMax;
            if (!NativePack.SupportsVariant(troop.Race, troop.IsFemale ? 1 : 0, low.Age) || !NativePack.SupportsVariant(troop.Race, troop.IsFemale ? 1 : 0, high.Age))
                return;
            // Variation 0 keeps each field within the troop's own range.
            __result = RandomAppearance.RestoreProportions(low, high, __result, identity, 0);
        }
    }

    /// <summary>
    /// Holds one stored setting as Id, Key and Value strings.
    /// </summary>
    public sealed class StudioEntry
    {
        public string Id, Key, Value;
    }
}
