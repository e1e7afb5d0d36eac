/*
 * Builds extra sliders for a face-generator view model: skin, hair and tattoo color blends, a
 * hair-mirror toggle, face dirt, and a set of preview sliders. Slider changes are routed back into
 * the view model's face parameters. The constructor seeds each slider from the current parameters,
 * or from the stored dirt value. Attach inserts the sliders into the native property lists, and
 * Sync pushes parameter values back into them. The shared _syncing flag stops those pushes from
 * re-entering Change or firing the command and reset callbacks. Keys -100 to -104 are handled
 * here, and keys at or below -110 are passed to Preview.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Globalization;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.ViewModelCollection.FaceGenerator;

namespace DRADATO.CharacterStudio
{
    internal sealed class FaceState
    {
        private readonly FaceGenVM _vm;
        /// <summary>
        /// True while values are being pushed into sliders, so that slider callbacks ignore changes
        /// they did not originate.
        /// </summary>
        private bool _syncing;
        internal bool Completed;
        /// <summary>
        /// Each slider's key selects its branch in Change: Skin -100, Hair -101, Tattoo -102,
        /// HairFlip -103, Dirt -104.
        /// </summary>
        internal readonly FaceGenPropertyVM Skin, Hair, Tattoo, HairFlip, Dirt;
        internal readonly PreviewState Preview;
        internal readonly MBBindingList<FaceGenPropertyVM> PreviewProperties = new MBBindingList<FaceGenPropertyVM>();
        internal FaceState(FaceGenVM vm)
        {
            _vm = vm;
            var p = Face.Parameters(vm);
            Skin = Property(-100, "{=cs_skin_blend}Skin color blend", p.CurrentSkinColorOffset, 0, 1);
            Hair = Property(-101, "{=cs_hair_blend}Hair color blend", p.CurrentHairColorOffset, 0, 1);
            Tattoo = Property(-102, "{=cs_tattoo_blend}Tattoo color blend", p.CurrentFaceTattooColorOffset1, 0, 1);
            // The hair mirror is a discrete 0..1 slider, so the boolean is shown as 0 or 1.
            HairFlip = Property(-103, "{=cs_hair_flip}Mirror hairstyle", p.IsHairFlipped ? 1 : 0, 0, 1, true);
            Hair.TabID = HairFlip.TabID = 5; Tattoo.TabID = 6;
            var body = Face.Body(vm).Character;
            float dirt;
            // The current dirt amount is formatted with "R" as the store's default, so a missing
            // entry round-trips to the same float. Stored text that fails to parse falls back to
            // the body's value, and either result is clamped below.
            if (!float.TryParse(StudioStore.Get(body.StringId, "dirt", body.FaceDirtAmount.ToString("R", CultureInfo.InvariantCulture)), NumberStyles.Float, CultureInfo.InvariantCulture, out dirt))
                dirt = body.FaceDirtAmount;
            Dirt = Property(-104, "{=cs_face_dirt}Face dirt", Clamp(dirt), 0, 1);
            // Preview receives this Property method, so its sliders use the same Change routing
            // and the same _syncing guard.
            Preview = new PreviewState(vm, Property);
            foreach (var item in Preview.Properties) PreviewProperties.Add(item);
        }
        internal FaceGenPropertyVM Property(int key, string name, float value, float min, float max, bool discrete = false)
        {
            // Change handles value edits. The first lambda invokes the command only for keys at or
            // above -104, which excludes preview keys (-110 and lower). Both lambdas do nothing
            // while syncing.
            return new FaceGenPropertyVM(key, min, max, Label(new TaleWorlds.Localization.TextObject(name)), key, 0, value, value, Change,
                () => { if (!_syncing && key >= -104) Face.CommandMethod.Invoke(_vm, null); },
                () => { if (!_syncing) Face.ResetPrevMethod.Invoke(_vm, null); }, true, discrete, true);
        }
        internal static TaleWorlds.Localization.TextObject Label(TaleWorlds.Localization.TextObject name)
        {
            return new TaleWorlds.Localization.TextObject("{=bsiRNJtk}{NAME}:").SetTextVariable("NAME", name);
        }
        internal void Attach()
        {
            // Gender and race switching are enabled whenever the extra sliders are attached.
            _vm.CanChangeGender = true; _vm.CanChangeRace = true;
            Add(_vm.BodyProperties, Skin); Add(_vm.BodyProperties, Dirt);
            // Moves every negative-key slider to the front while keeping their order. It iterates
            // over a copy because the live list is modified. For example, [a(0), Skin(-100), b(1),
            // Dirt(-104)] becomes [Skin, a, b, Dirt] and then [Skin, Dirt, a, b].
            int target = 0;
            foreach (var item in new List<FaceGenPropertyVM>(_vm.BodyProperties))
            {
                if (item.KeyNo < 0)
                {
                    int from = _vm.BodyProperties.IndexOf(item);
                    if (from != target) { _vm.BodyProperties.RemoveAt(from); _vm.BodyProperties.Insert(target, item); }
                    target++;
                }
            }
            Add(_vm.HairProperties, Hair); Add(_vm.HairProperties, HairFlip);
            Add(_vm.TaintProperties, Tattoo);
            // Runs after the lists are filled, so the new sliders show the current parameters
            // rather than their construction-time values.
            Sync();
            // Raises change notifications for these Cs* names so that any bindings on them re-read
            // their values.
            _vm.OnPropertyChanged("CsHair"); _vm.OnPropertyChanged("CsTattoo"); _vm.OnPropertyChanged("CsHairFlip"); _vm.OnPropertyChanged("CsEnabled"); _vm.OnPropertyChanged("CsPreview");
            BodyLinks.Attach(_vm);
        }
        /// <summary>
        /// Skips sliders already in the list, so calling Attach again does not add duplicates.
        /// </summary>
        private static void Add(ICollection<FaceGenPropertyVM> list, FaceGenPropertyVM property)
        {
            if (!list.Contains(property)) list.Add(property);
        }
        internal void Sync()
        {
            // Re-entrancy guard. The finally block clears the flag even if a display update
            // throws.
            if (_syncing) return;
            _syncing = true;
            try
            {
                var p = Face.Parameters(_vm);
                BodyLinks.Display(Skin, p.CurrentSkinColorOffset);
                BodyLinks.Display(Hair, p.CurrentHairColorOffset);
                BodyLinks.Display(Tattoo, p.CurrentFaceTattooColorOffset1);
                BodyLinks.Display(HairFlip, p.IsHairFlipped ? 1 : 0);
                BodyLinks.Sync(_vm);
            }
            finally { _syncing = false; }
        }
        /// <summary>
        /// Sets the dirt slider without triggering Change. The character entity is then refreshed
        /// directly, because Change's refresh path was suppressed.
        /// </summary>
        internal void RestoreDirt(float value)
        {
            _syncing = true;
            try { BodyLinks.Display(Dirt, Clamp(value)); }
            finally { _syncing = false; }
            ((IFaceGeneratorHandler)AccessTools.Field(typeof(FaceGenVM), "_faceGeneratorScreen").GetValue(_vm)).RefreshCharacterEntity();
        }
        private void Change(int key, float value, bool init, bool refresh)
        {
            // Initial-value notifications and updates made during syncing never write back to the
            // parameters.
            if (_syncing || init) return;
            if (key <= -110) { Preview.Change(key, value); return; }
            // Dirt has no face parameter, so a change only refreshes the character entity when
            // asked to.
            if (key == -104) { if (refresh) ((IFaceGeneratorHandler)AccessTools.Field(typeof(FaceGenVM), "_faceGeneratorScreen").GetValue(_vm)).RefreshCharacterEntity(); return; }
            var p = Face.Parameters(_vm);
            switch (key)
            {
                case -100: p.CurrentSkinColorOffset = Clamp(value); break;
                case -101: p.CurrentHairColorOffset = Clamp(value); break;
                case -102: p.CurrentFaceTattooColorOffset1 = Clamp(value); break;
                // The discrete slider maps to a boolean at 0.5: 0.4 unflips the hair and 0.5 or
                // more flips it.
                case -103: p.IsHairFlipped = value >= .5f; break;
                // Unknown keys return before the write-back and update.
                default: return;
            }
            // Writes the modified parameters back into the view model before the optional update
            // reads them.
            Face.ParamsField.SetValue(_vm, p);
            if (refresh) Face.UpdateMethod.Invoke(_vm, null);
        }
        internal static float Clamp(float value)
        {
            // NaN and infinities become 0, and other values are limited to 0..1. For example, 1.7
            // becomes 1 and -0.2 becomes 0.
            return float.IsNaN(value) || float.IsInfinity(value) ? 0 : System.Math.Max(0, System.Math.Min(1, value));
        }
    }
}
