/*
 * Replaces the view model's undo and redo handling so that each history entry also carries a dirt
 * value. Values attaches a float list to each undo or redo key list, and Match keeps that list the
 * same length as the keys, so index i of one belongs to index i of the other. The AddCommand
 * prefix pushes the current body, race and gender together with the current dirt. The undo and
 * redo prefix moves the top entry between the lists and restores that entry's dirt. Snapshot
 * copies both lists, their dirt values and the enable flags so they can be put back later.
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
    internal static class FaceHistory
    {
        /// <summary>
        /// Keyed by the list instances themselves, so dirt values stay with a list for as long as
        /// that list lives.
        /// </summary>
        private static readonly ConditionalWeakTable<List<UndoRedoKey>,DirtValues> Values =
            new ConditionalWeakTable<List<UndoRedoKey>,DirtValues>();
        private static readonly FieldInfo Undo =
            AccessTools.Field(typeof(FaceGenVM),"_undoCommands");
        private static readonly FieldInfo Redo =
            AccessTools.Field(typeof(FaceGenVM),"_redoCommands");
        private static readonly FieldInfo RefreshEnabled =
            AccessTools.Field(typeof(FaceGenVM),"_characterRefreshEnabled");

        private sealed class DirtValues
        {
            internal readonly List<float> Items = new List<float>();
        }

        /// <summary>
        /// Restore writes into the same list instances the view model holds, so any history changes
        /// made after the capture are overwritten.
        /// </summary>
        internal sealed class Snapshot
        {
            private readonly FaceGenVM _vm;
            private readonly List<UndoRedoKey> _undo, _redo;
            private readonly UndoRedoKey[] _undoKeys, _redoKeys;
            private readonly float[] _undoDirt, _redoDirt;
            private readonly bool _undoEnabled, _redoEnabled;

            internal Snapshot(FaceGenVM vm)
            {
                _vm = vm;
                _undo = (List<UndoRedoKey>)Undo.GetValue(vm);
                _redo = (List<UndoRedoKey>)Redo.GetValue(vm);
                _undoKeys = _undo.ToArray(); _redoKeys = _redo.ToArray();
                // Match pads or trims the live dirt lists before they are copied, filling missing
                // entries with the current dirt.
                float dirt = Face.GetDirt(vm);
                _undoDirt = Match(_undo,dirt).ToArray();
                _redoDirt = Match(_redo,dirt).ToArray();
                _undoEnabled = vm.IsUndoEnabled; _redoEnabled = vm.IsRedoEnabled;
            }

            internal void Restore()
            {
                _undo.Clear(); _undo.AddRange(_undoKeys);
                _redo.Clear(); _redo.AddRange(_redoKeys);
                var undo = Values.GetValue(_undo,_ => new DirtValues()).Items;
                var redo = Values.GetValue(_redo,_ => new DirtValues()).Items;
                undo.Clear(); undo.AddRange(_undoDirt);
                redo.Clear(); redo.AddRange(_redoDirt);
                _vm.IsUndoEnabled = _undoEnabled;
                _vm.IsRedoEnabled = _redoEnabled;
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, padded with fallback or trimmed from the end to match
        /// the key count. For example, 3 keys with 1 stored value gain two fallback values.
        /// </summary>
        private static List<float> Match(List<UndoRedoKey> keys, float fallback)
        {
            var items = Values.GetValue(keys,_ => new DirtValues()).Items;
            while (items.Count < keys.Count) items.Add(fallback);
            if (items.Count > keys.Count) items.RemoveRange(keys.Count,items.Count - keys.Count);
            return items;
        }

        internal static Snapshot Capture(FaceGenVM vm) { return new Snapshot(vm); }

        [HarmonyPatch(typeof(FaceGenVM),"AddCommand")]
        private static class AddPatch
        {
            /// <summary>
            /// Returning true runs the game's own AddCommand; returning false replaces it.
            /// </summary>
            private static bool Prefix(FaceGenVM __instance)
            {
                FaceState state;
                if (!Face.Enabled(__instance) || !Face.TryState(__instance,out state)) return true;
                // No entry is added while a restore is in progress or while character refresh is
                // off.
                if (FaceRestore.IsRestoring(__instance) || !(bool)RefreshEnabled.GetValue(__instance)) return false;
                var undo = (List<UndoRedoKey>)Undo.GetValue(__instance);
                var redo = (List<UndoRedoKey>)Redo.GetValue(__instance);
                var undoDirt = Match(undo,state.Dirt.Value);
                var redoDirt = Match(redo,state.Dirt.Value);
                var p = Face.Parameters(__instance);
                var key = new UndoRedoKey(p.CurrentGender,p.CurrentRace,
                    Face.Body(__instance).CurrentBodyProperties);
                // A new entry that equals the last one in gender, race, body properties and dirt
                // (within 0.00001) is dropped, so repeated calls don't fill the history.
                if (undo.Count > 0)
                {
                    int last = undo.Count - 1;
                    if (undo[last].Gender == key.Gender && undo[last].Race == key.Race &&
                        undo[last].BodyProperties.Equals(key.BodyProperties) &&
                        Math.Abs(undoDirt[last] - state.Dirt.Value) < .00001f) return false;
                }
                // History is capped at 99 entries. The oldest key and its dirt are removed
                // together to keep the two lists aligned.
                if (undo.Count >= 99) { undo.RemoveAt(0); undoDirt.RemoveAt(0); }
                undo.Add(key); undoDirt.Add(state.Dirt.Value);
                // A new edit discards the redo branch and its dirt values.
                redo.Clear(); redoDirt.Clear();
                __instance.IsUndoEnabled = true; __instance.IsRedoEnabled = false; return false;
            }
        }

        [HarmonyPatch]
        private static class MovePatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(FaceGenVM),"ExecuteUndo");
                yield return AccessTools.Method(typeof(FaceGenVM),"ExecuteRedo");
            }

            /// <summary>
            /// One prefix serves both undo and redo by swapping the source and target lists.
            /// </summary>
            private static bool Prefix(FaceGenVM __instance, MethodBase __originalMethod)
            {
                FaceState state;
                if (!Face.Enabled(__instance) || !Face.TryState(__instance,out state)) return true;
                bool redo = __originalMethod.Name == "ExecuteRedo";
                var source = (List<UndoRedoKey>)(redo ? Redo : Undo).GetValue(__instance);
                var target = (List<UndoRedoKey>)(redo ? Undo : Redo).GetValue(__instance);
                // With nothing to move, the original method is still skipped.
                if (source.Count == 0) return false;
                var sourceDirt = Match(source,state.Dirt.Value);
                var targetDirt = Match(target,state.Dirt.Value);
                var value = source[source.Count - 1];
                // The current state and dirt are read before SetBodyProperties changes them,
                // because they become the new entry on the other list.
                var p = Face.Parameters(__instance);
                var current = new UndoRedoKey(p.CurrentGender,p.CurrentRace,
                    Face.Body(__instance).CurrentBodyProperties);
                float dirt = state.Dirt.Value, requested = sourceDirt[sourceDirt.Count - 1];
                // If applying the entry fails, both lists are left unchanged, and the error is
                // logged and shown to the player.
                try { __instance.SetBodyProperties(value.BodyProperties,false,value.Race,value.Gender,false); }
                catch (Exception exception)
                {
                    StudioLog.Error("The appearance history entry could not be restored",exception);
                    InformationManager.DisplayMessage(new InformationMessage(
                        "Character Studio could not restore this appearance: " +
                        exception.GetBaseException().Message));
                    return false;
                }
                source.RemoveAt(source.Count - 1); sourceDirt.RemoveAt(sourceDirt.Count - 1);
                if (target.Count >= 99) { target.RemoveAt(0); targetDirt.RemoveAt(0); }
                target.Add(current); targetDirt.Add(dirt);
                __instance.IsUndoEnabled = ((List<UndoRedoKey>)Undo.GetValue(__instance)).Count > 0;
                __instance.IsRedoEnabled = ((List<UndoRedoKey>)Redo.GetValue(__instance)).Count > 0;
                // Dirt is restored last, to the value stored with the entry that was applied.
                Face.State(__instance).RestoreDirt(requested);
                return false;
            }
        }
    }
}
