/*
 * Gives each character's studio body keys a fixed neutral value unless the player has saved that
 * character from the body editor. A Harmony postfix on the body-property getters sends every
 * result through Morphs.Normalize. Normalize decodes the key, sets every key whose id starts with
 * "dradato_cs_" to 0.5 and re-encodes only the static part. Key-index lists and normalized results
 * are cached in process-wide dictionaries, which Reset empties. A second postfix on
 * BodyGenerator.SaveCurrentCharacter marks the saved character as edited, so later getters return
 * its values untouched, and it also syncs the hero's birthday and creation age.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace DRADATO.CharacterStudio
{
    internal static class Morphs
    {
        /// <summary>
        /// Cache of normalized results, keyed by race, gender, static properties and the exact age,
        /// weight and build. It is cleared all at once when it reaches 4096 entries.
        /// </summary>
        private static readonly Dictionary<string, BodyProperties> Neutral =
            new Dictionary<string, BodyProperties>();
        /// <summary>
        /// Deform-key indices of the studio keys, keyed by race, gender and maturity type.
        /// </summary>
        private static readonly Dictionary<string, int[]> Indices = new Dictionary<string, int[]>();
        /// <summary>
        /// Ensures a normalization failure is logged only once until Reset.
        /// </summary>
        private static bool _warned;
        internal static void Reset()
        {
            Neutral.Clear();
            Indices.Clear();
            _warned = false;
        }

        /// <summary>
        /// Normalize checks exactly this "morph" = "1" flag to pass a character through unchanged.
        /// </summary>
        public static void MarkEdited(string id)
        {
            StudioStore.Set(id, "morph", "1");
        }

        public static int[] GetIndices(int race, int gender, int age)
        {
            // The key uses the maturity type rather than the raw age, so all ages in the same
            // maturity band share one scan.
            string key = race + ":" + gender + ":" + (int)FaceGen.GetMaturityTypeWithAge(age);
            int[] indices;
            if (Indices.TryGetValue(key, out indices)) return indices;
            List<int> found = new List<int>();
            int length = MBBodyProperties.GetFaceGenInstancesLength(race, gender, age);
            for (int i = 0; i < length; i++)
                if (MBBodyProperties.GetDeformKeyData(i, race, gender, age).Id?
                        .StartsWith("dradato_cs_", StringComparison.Ordinal) ?? false)
                    found.Add(i);
            indices = found.ToArray();
            // When the engine reports no instances the empty result is not cached, so a later call
            // scans again. A non-empty scan with no matching keys is cached as an empty array.
            if (length > 0) Indices[key] = indices;
            return indices;
        }

        public static BodyProperties Normalize(BasicCharacterObject character, BodyProperties value)
        {
            if (character == null || StudioStore.Get(character.StringId, "morph", null) == "1") return value;
            // The "R" invariant formatting makes the key exact per float value and independent of
            // the culture.
            string key = character.Race + ":" + (character.IsFemale ? 1 : 0) + ":" + value.StaticProperties + ":" +
                         value.Age.ToString("R", CultureInfo.InvariantCulture) + ":" +
                         value.Weight.ToString("R", CultureInfo.InvariantCulture) + ":" +
                         value.Build.ToString("R", CultureInfo.InvariantCulture);
            BodyProperties neutral; if (Neutral.TryGetValue(key, out neutral)) return neutral;
            try
            {
                // The age is truncated for the lookup, e.g. 18.9 becomes 18.
                int[] indices = GetIndices(character.Race, character.IsFemale ? 1 : 0, (int)value.Age);
                // The variant has no studio keys, so the value is returned unchanged and not
                // cached.
                if (indices.Length == 0) return value;
                FaceGenerationParams parameters = FaceGenerationParams.Create();
                parameters.CurrentRace = character.Race; parameters.CurrentGender = character.IsFemale ? 1 : 0;
                parameters.CurrentAge = value.Age;
                MBBodyProperties.GetParamsFromKey(ref parameters, value, false, false);
                // Puts every studio key at the midpoint weight. All other key weights stay as
                // decoded from the value.
                for (int i = 0; i < indices.Length; i++) parameters.KeyWeights[indices[i]] = .5f;
                BodyProperties normalized = value;
                MBBodyProperties.ProduceNumericKeyWithParams(parameters, false, false, ref normalized);
                // Only the re-encoded static part is used. The caller's dynamic properties (age,
                // weight, build) are kept as passed in.
                normalized = new BodyProperties(value.DynamicProperties, normalized.StaticProperties);
                if (Neutral.Count >= 4096) Neutral.Clear();
                Neutral[key] = normalized;
                return normalized;
            }
            catch (Exception e)
            {
                // Nothing is cached on failure, so each later call tries again while returning the
                // input unchanged.
                if (!_warned) { _warned = true; StudioLog.Error("Native morphology normalization was unavailable", e); }
                return value;
            }
        }
    }

    [HarmonyPatch]
    internal static class NativeAppearanceDefaults
    {
        /// <summary>
        /// Yields every public instance overload declared directly on either type with one of these
        /// names and a BodyProperties return. DeclaredOnly stops inherited methods from being
        /// yielded a second time through CharacterObject.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (Type type in new[] { typeof(BasicCharacterObject), typeof(CharacterObject) })
                foreach (string name in new[] { "GetBodyProperties", "GetBodyPropertiesMin", "GetBodyPropertiesMax" })
                    foreach (var method in type.GetMethods(System.Reflection.BindingFlags.Instance |
                                                          System.Reflection.BindingFlags.Public |
                                                          System.Reflection.BindingFlags.DeclaredOnly))
                        if (method.Name == name && method.ReturnType == typeof(BodyProperties)) yield return method;
        }

        private static void Postfix(BasicCharacterObject __instance, ref BodyProperties __result)
        {
            __result = Morphs.Normalize(__instance, __result);
        }
    }
    [HarmonyPatch(typeof(BodyGenerator), "SaveCurrentCharacter")]
    internal static class RememberEditedMorphs
    {
        /// <summary>
        /// Saves made while the studio editor is open are skipped, so they neither mark the
        /// character edited nor touch the hero.
        /// </summary>
        private static void Postfix(BodyGenerator __instance)
        {
            if (Editor.IsOpen || __instance.Character == null) return;
            Morphs.MarkEdited(__instance.Character.StringId);
            if (__instance.Character is CharacterObject character && character.HeroObject != null)
            {
                // Moves the birthday back by the edited age in years, so the hero's age follows
                // the body editor.
                if (__instance.CurrentBodyProperties.Age != character.HeroObject.Age)
                    character.HeroObject.SetBirthDay(
                        CampaignTime.YearsFromNow(-__instance.CurrentBodyProperties.Age));
                Life.Remember(character.HeroObject);
                // Only during character creation, detected by the active state's type name, the
                // chosen age is also stored as "creation.age".
                if (Game.Current?.GameStateManager.ActiveState?.GetType().Name.Contains("CharacterCreation") == true)
                {
                    StudioStore.Set(character.StringId, "creation.age",
                        __instance.CurrentBodyProperties.Age.ToString("R", CultureInfo.InvariantCulture));
                }
            }
        }
    }
}
