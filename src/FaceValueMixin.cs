/*
 * Adds a CsValue label to each face generator slider row that shows the row's value in readable
 * form, and keeps that label current. Expression and pose rows show a named entry, toggle rows
 * show On or Off, and all other rows show the number. The mixin re-raises the label on refresh,
 * and a Harmony postfix on the Value setter re-raises it on every slider change.
 */
using System;
using System.Globalization;
using Bannerlord.UIExtenderEx.Attributes;
using Bannerlord.UIExtenderEx.ViewModels;
using HarmonyLib;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade.ViewModelCollection.FaceGenerator;

namespace DRADATO.CharacterStudio
{
    [ViewModelMixin("RefreshValues")]
    public sealed class FaceValueMixin : BaseViewModelMixin<FaceGenPropertyVM>
    {
        public FaceValueMixin(FaceGenPropertyVM vm) : base(vm)
        {
        }

        [DataSourceProperty]
        public string CsValue
        {
            get
            {
                // Returns an empty string when the mixin has no row yet.
                var row = ViewModel;
                if (row == null)
                    return "";

                // The value is truncated for the name lookups and clamped into the array, so 2.7
                // selects entry 2 and -1 selects entry 0. The raw truncated number is still shown
                // in brackets.
                var value = (int)row.Value;
                if (row.KeyNo == -110)
                    return PreviewState.Expressions[Math.Max(0, Math.Min(value, PreviewState.Expressions.Length - 1))] + " (" + value + ")";
                if (row.KeyNo == -113)
                    return PreviewState.Poses[Math.Max(0, Math.Min(value, PreviewState.Poses.Length - 1))] + " (" + value + ")";
                // These rows read as toggles: 0.5 and above shows "On (1)", anything below shows
                // "Off (0)".
                if (row.KeyNo == -103 || row.KeyNo == -112 || row.KeyNo == -115)
                    return row.Value >= .5f ? "On (1)" : "Off (0)";

                // Discrete rows show whole numbers, other rows show four decimals, e.g. 0.25
                // becomes "0.2500". The current culture sets the decimal separator.
                return row.Value.ToString(row.IsDiscrete ? "0" : "0.0000", CultureInfo.CurrentCulture);
            }
        }

        public override void OnRefresh()
        {
            OnPropertyChanged("CsValue");
        }
    }

    [HarmonyPatch(typeof(FaceGenPropertyVM), nameof(FaceGenPropertyVM.Value), MethodType.Setter)]
    internal static class FaceValueChanged
    {
        /// <summary>
        /// Runs after every Value assignment, so the label follows the slider without waiting for a
        /// refresh.
        /// </summary>
        private static void Postfix(FaceGenPropertyVM __instance)
        {
            __instance.OnPropertyChanged("CsValue");
        }
    }
}
