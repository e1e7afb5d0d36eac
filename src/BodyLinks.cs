/*
 * Merges each left and right pair of body deform keys into one slider row for each view model, and
 * reorders the body rows. Attach scans the deform keys for the current race, gender and age,
 * builds or updates a Pair for each master name found on both sides, and rebuilds BodyProperties.
 * Moving a combined row calls Change, which writes both key weights around their shared midpoint
 * and keeps the difference between them. Sync then copies the stored weights back into the
 * combined rows and the side rows. The _changing flag stops these steps from re-entering each
 * other, and stops undo entries from being added in the middle of a write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade.ViewModelCollection.FaceGenerator;
namespace DRADATO.CharacterStudio
{
    internal static class BodyLinks
    {
        /// <summary>
        /// Names that get a combined row. A pair is created only when both its _left key and its
        /// _right key are found.
        /// </summary>
        private static readonly string[] Masters =
        {
            "thigh","calf","foot","shoulder","bicep","forearm","hand","arm_u_l","arm_f_l",
            "thigh_l","calf_l"
        };

        /// <summary>
        /// Display order for linked rows. An id with a live pair shows the combined row; otherwise
        /// the side's own row is shown if it exists, and ids with no row are skipped.
        /// </summary>
        private static readonly string[] Order =
        {
            "belly","hips","seat","thigh","calf","foot","torso_w","torso_d","torso_h",
            "chest_w","chest_d","neck","head_w","head_d","head_h","shoulder","bicep",
            "forearm","hand","chest_h","neck_l","arm_u_l","arm_f_l","thigh_l","calf_l","thigh_left","thigh_right",
            "calf_left","calf_right","foot_left","foot_right",
            "shoulder_left","shoulder_right","bicep_left","bicep_right",
            "forearm_left","forearm_right","hand_left","hand_right",
            "arm_u_l_left","arm_u_l_right","arm_f_l_left","arm_f_l_right",
            "thigh_l_left","thigh_l_right","calf_l_left","calf_l_right"
        };

        /// <summary>
        /// Left and Right are deform key indices into KeyWeights. A value of -1 means the pair has
        /// no key for the current race, gender and age, so every method ignores the pair.
        /// </summary>
        private sealed class Pair
        {
            internal string Id;
            internal int Left, Right;
            internal FaceGenPropertyVM Row;
        }

        private sealed class LinkState
        {
            private readonly FaceGenVM _vm;
            private readonly Dictionary<string,Pair> _pairs = new Dictionary<string,Pair>();
            private readonly Dictionary<string,FaceGenPropertyVM> _physical =
                new Dictionary<string,FaceGenPropertyVM>();
            /// <summary>
            /// Set while Change writes weights, so the row callbacks and Sync do nothing until the
            /// write ends.
            /// </summary>
            private bool _changing;

            internal LinkState(FaceGenVM vm) { _vm = vm; }

            internal void Attach()
            {
                var p = Face.Parameters(_vm);
                // Maps each deform key id, with its "dradato_cs_" prefix dropped, to its key
                // index for the current race, gender and age.
                var dradato = new Dictionary<string,int>();
                int length = MBBodyProperties.GetFaceGenInstancesLength(
                    p.CurrentRace, p.CurrentGender, (int)p.CurrentAge);
                // The loop is bounded by both counts, so no index beyond KeyWeights is ever used.
                for (int i = 0; i < Math.Min(length, p.KeyWeights.Length); i++)
                {
                    string id = MBBodyProperties.GetDeformKeyData(
                        i, p.CurrentRace, p.CurrentGender, (int)p.CurrentAge).Id;
                    if (id != null && id.StartsWith("dradato_cs_",StringComparison.Ordinal))
                        dradato[id.Substring("dradato_cs_".Length)] = i;
                }
                // Pairs are kept across calls. Marking all of them missing first means a pair
                // whose keys are gone stays in _pairs but is skipped by Find, the ordering, Change
                // and Sync.
                foreach (var pair in _pairs.Values) { pair.Right = pair.Left = -1; }
                for (int m = 0; m < Masters.Length; m++)
                {
                    string id = Masters[m]; int left, right;
                    if (!dradato.TryGetValue(id + "_left", out left) ||
                        !dradato.TryGetValue(id + "_right", out right)) continue;
                    Pair pair;
                    // A pair's row is created only once, starting at the mean of both sides. For
                    // example, sides of 0.2 and 0.6 start the row at 0.4. Later calls only update
                    // the indices.
                    if (!_pairs.TryGetValue(id, out pair))
                    {
                        pair = new Pair { Id = id, Left = left, Right = right };
                        var captured = pair;
                        float initial = (p.KeyWeights[left] + p.KeyWeights[right]) * .5f;
                        // The value callback ignores initial calls and forwards real edits to
                        // Change. The other two callbacks add an undo command or invoke
                        // ResetPrevMethod, but not while Change is running.
                        pair.Row = new FaceGenPropertyVM(
                            -200 - m, 0,1, FaceState.Label(GameTexts.FindText("str_facegen_skin","dradato_cs_" + id)), -200 - m,0,
                            initial, initial, (key, value, init, refresh) =>
                            { if (!init) Change(captured, value, refresh); },
                            () => { if (!_changing) _vm.AddCommand(); },
                            () => { if (!_changing) Face.ResetPrevMethod.Invoke(_vm, null); },
                            true,false,true);
                        _pairs.Add(id, pair);
                    }
                    // Indices are refreshed on every Attach because they depend on race, gender
                    // and age.
                    pair.Left = left; pair.Right = right;
                }

                // Side rows are looked up again on every call because BodyProperties is rebuilt
                // each time.
                _physical.Clear();
                foreach (var item in dradato)
                {
                    var row = _vm.BodyProperties.FirstOrDefault(x => x.KeyNo == item.Value);
                    if (row != null) _physical[item.Key] = row;
                }
                var generated = new HashSet<FaceGenPropertyVM>(
                    _physical.Values.Concat(_pairs.Values.Select(x => x.Row)));
                // Rows not tied to these keys keep their existing order at the front. Linked rows
                // follow in Order.
                var ordered = _vm.BodyProperties.Where(row => !generated.Contains(row)).ToList();
                foreach (string id in Order)
                {
                    Pair pair;
                    if (_pairs.TryGetValue(id, out pair) && pair.Left >= 0 && pair.Right >= 0)
                        ordered.Add(pair.Row);
                    else {
                        FaceGenPropertyVM row;
                        if (_physical.TryGetValue(id, out row)) ordered.Add(row);
                    }
                }
                // Matched keys that are not named in Order are appended last, so no row is
                // dropped.
                foreach (var row in _physical.Values) if (!ordered.Contains(row)) ordered.Add(row);
                _vm.BodyProperties.Clear();
                foreach (var row in ordered) _vm.BodyProperties.Add(row);
                // Sync runs after the rebuild so the combined rows and side rows show the current
                // weights.
                Sync();
            }

            /// <summary>
            /// Returns the combined row when the pair is live, otherwise the side row, otherwise
            /// null.
            /// </summary>
            internal FaceGenPropertyVM Find(string id)
            {
                Pair pair;
                if (_pairs.TryGetValue(id, out pair) && pair.Left >= 0 && pair.Right >= 0)
                    return pair.Row;
                FaceGenPropertyVM row;
                return _physical.TryGetValue(id, out row) ? row : null;
            }

            private void Change(Pair pair, float requested, bool refresh)
            {
                if (_changing || pair.Left < 0 || pair.Right < 0) return;
                _changing = true;
                try
                {
                    var p = Face.Parameters(_vm);
                    float baseValue = (p.KeyWeights[pair.Left] + p.KeyWeights[pair.Right]) * .5f;
                    // A negative PrevValue is replaced by the current mean before any weights are
                    // written.
                    if (pair.Row.PrevValue < 0) pair.Row.PrevValue = baseValue;
                    float value = FaceState.Clamp(requested);
                    // delta is half the difference between the two sides. It is kept, but clamped
                    // to min(value, 1 - value) so both sides stay within 0 to 1. For example, a
                    // clamped value of 0.9 with sides of 0.8 and 0.4 gives delta 0.2 and a limit
                    // of 0.1, so left becomes 1.0 and right becomes 0.8.
                    float delta = (p.KeyWeights[pair.Left] - p.KeyWeights[pair.Right]) * .5f;
                    float allowed = Math.Min(value, 1 - value);
                    delta = Math.Max(-allowed, Math.Min(allowed, delta));
                    p.KeyWeights[pair.Left] = value + delta;
                    p.KeyWeights[pair.Right] = value - delta;
                    // The edited parameters are stored back into the view model before the
                    // optional refresh.
                    Face.ParamsField.SetValue(_vm, p);
                    if (refresh) Face.UpdateMethod.Invoke(_vm, null);
                }
                finally { _changing = false; }
                // Sync runs only after the flag is cleared, because it returns early while
                // _changing is set.
                Sync();
            }

            /// <summary>
            /// For each live pair, shows the mean on the combined row and each side's own weight on
            /// its row. Pairs whose right index is past the end of KeyWeights are skipped.
            /// </summary>
            internal void Sync()
            {
                if (_changing) return;
                var p = Face.Parameters(_vm);
                foreach (var pair in _pairs.Values)
                {
                    if (pair.Left < 0 || pair.Right < 0 ||
                        pair.Right >= p.KeyWeights.Length) continue;
                    Display(pair.Row, (p.KeyWeights[pair.Left] + p.KeyWeights[pair.Right]) * .5f);
                    Display(_vm.BodyProperties.FirstOrDefault(x => x.KeyNo == pair.Left),
                        p.KeyWeights[pair.Left]);
                    Display(_vm.BodyProperties.FirstOrDefault(x => x.KeyNo == pair.Right),
                        p.KeyWeights[pair.Right]);
                }
            }
        }

        /// <summary>
        /// Holds one LinkState per view model. The weak table lets a view model be collected
        /// together with its state.
        /// </summary>
        private static readonly ConditionalWeakTable<FaceGenVM,LinkState> States =
            new ConditionalWeakTable<FaceGenVM,LinkState>();
        private static readonly FieldInfo ValueField =
            AccessTools.Field(typeof(FaceGenPropertyVM),"_value");

        internal static void Attach(FaceGenVM vm)
        {
            if (!Face.Enabled(vm)) return;
            // Creates the state on the first call and runs Attach again on every call.
            States.GetValue(vm,x => new LinkState(x)).Attach();
        }

        internal static void Sync(FaceGenVM vm)
        {
            LinkState state;
            if (vm != null && States.TryGetValue(vm,out state)) state.Sync();
        }

        internal static FaceGenPropertyVM Find(FaceGenVM vm, string id)
        {
            LinkState state;
            // Attaches on the first lookup. If Attach returns early because Face.Enabled is false,
            // state stays null and null is returned.
            if (!States.TryGetValue(vm,out state)) { Attach(vm); States.TryGetValue(vm,out state); }
            // An id that carries the prefix is trimmed the same way Attach trims its keys.
            return state == null ? null : state.Find(id.StartsWith("dradato_cs_",StringComparison.Ordinal)
                ? id.Substring("dradato_cs_".Length) : id);
        }

        /// <summary>
        /// Yields rows in Order and skips ids with no row. For a live pair, the combined row stands
        /// in for that master id.
        /// </summary>
        internal static IEnumerable<FaceGenPropertyVM> ControlRows(FaceGenVM vm)
        {
            foreach (string id in Order)
            {
                var row = Find(vm,id);
                if (row != null) yield return row;
            }
        }

        /// <summary>
        /// Writes the backing field directly rather than using the Value setter, then raises change
        /// notices for Value and CsValue. Null rows and unchanged values are skipped.
        /// </summary>
        internal static void Display(FaceGenPropertyVM row, float value)
        {
            if (row == null || row.Value == value) return;
            ValueField.SetValue(row,value);
            row.OnPropertyChangedWithValue(value,"Value");
            row.OnPropertyChanged("CsValue");
        }
    }
}
