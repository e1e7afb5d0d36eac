/*
 * Exposes the studio's extra hair, tattoo, hair-flip and preview rows, plus preset commands, on
 * the face generator view model so the prefab patches can bind to them. Each row and the preview
 * list comes from Face.State and is null when the studio is disabled. The preview reset is also
 * gated on CsEnabled. The save, load, import and export commands pass the view model to
 * StudioPresets without that check.
 */
using Bannerlord.UIExtenderEx.Attributes;
using Bannerlord.UIExtenderEx.ViewModels;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade.ViewModelCollection.FaceGenerator;

namespace DRADATO.CharacterStudio
{
    [ViewModelMixin("RefreshValues")]
    public sealed class FaceToolsMixin : BaseViewModelMixin<FaceGenVM>
    {
        public FaceToolsMixin(FaceGenVM vm) : base(vm)
        {
        }

        [DataSourceProperty]
        public bool CsEnabled { get { return Face.Enabled(ViewModel); } }

        /// <summary>
        /// Returns null when disabled, so a bound FaceGenProperty receives no data source.
        /// </summary>
        [DataSourceProperty]
        public FaceGenPropertyVM CsHair { get { return CsEnabled ? Face.State(ViewModel).Hair : null; } }

        [DataSourceProperty]
        public FaceGenPropertyVM CsTattoo { get { return CsEnabled ? Face.State(ViewModel).Tattoo : null; } }

        [DataSourceProperty]
        public FaceGenPropertyVM CsHairFlip { get { return CsEnabled ? Face.State(ViewModel).HairFlip : null; } }

        [DataSourceProperty]
        public MBBindingList<FaceGenPropertyVM> CsPreview
        {
            get { return CsEnabled ? Face.State(ViewModel).PreviewProperties : null; }
        }

        [DataSourceMethod]
        public void ExecuteCsResetPreview()
        {
            // Does nothing when disabled.
            if (CsEnabled)
                Face.State(ViewModel).Preview.Reset();
        }

        [DataSourceMethod]
        public void ExecuteCsSave()
        {
            // Unlike the preview reset, these four commands do not check CsEnabled.
            StudioPresets.Save(ViewModel);
        }

        [DataSourceMethod]
        public void ExecuteCsLoad()
        {
            StudioPresets.Load(ViewModel);
        }

        [DataSourceMethod]
        public void ExecuteCsImport()
        {
            StudioPresets.Import(ViewModel);
        }

        [DataSourceMethod]
        public void ExecuteCsExport()
        {
            StudioPresets.Export(ViewModel);
        }
    }
}
