/*
 * Reshapes the face generator prefabs through UIExtenderEx so each slider row shows its value next
 * to its name, body rows share that layout, and the hair panel gains extra sliders. FaceRowPatch
 * replaces the FaceGenProperty root with a row that puts the name on the left, CsValue on the
 * right and a slider bound to Min, Max, Value and IsDiscrete below them. FaceBodyRowPatch swaps
 * the body list's item template for that same FaceGenProperty, and FaceBodySpacingPatch adjusts
 * that list's attributes. FaceHairPatch adds the CsHair and CsHairFlip rows under the hair colour
 * selector, visible only while CsEnabled is true. FaceTattooPatch adds the CsTattoo row under the
 * tattoo colour selector, and FaceToolsPatch adds the CsPreview rows with their reset button and the
 * preset buttons beside the undo and redo buttons, both shown only while CsEnabled is true.
 */
using System.Collections.Generic;
using Bannerlord.UIExtenderEx.Attributes;
using Bannerlord.UIExtenderEx.Prefabs2;

namespace DRADATO.CharacterStudio
{
    /// <summary>
    /// Replaces the whole root widget of FaceGenProperty, so every prefab using FaceGenProperty
    /// gets this layout.
    /// </summary>
    [PrefabExtension("FaceGenProperty", "/Window/Widget")]
    internal sealed class FaceRowPatch : PrefabExtensionInsertPatch
    {
        public override InsertType Type { get { return InsertType.Replace; } }

        [PrefabExtensionText(false)]
        public string Content
        {
            get
            {
                // The right-hand text binds to CsValue from FaceValueMixin. Pressing the slider
                // raises AddCommand before the drag begins, and UpdateValueOnScroll is false.
                return
"<Widget WidthSizePolicy=\"Fixed\" SuggestedWidth=\"530\" HeightSizePolicy=\"Fixed\" SuggestedHeight=\"76\" IsEnabled=\"@IsEnabled\">\n" +
" <Children>\n" +
"  <TextWidget WidthSizePolicy=\"Fixed\" SuggestedWidth=\"350\" HeightSizePolicy=\"Fixed\" SuggestedHeight=\"28\" HorizontalAlignment=\"Left\" Brush=\"FaceGen.Property.Text\" Text=\"@Name\" DoNotAcceptEvents=\"true\" />\n" +
"  <TextWidget WidthSizePolicy=\"Fixed\" SuggestedWidth=\"180\" HeightSizePolicy=\"Fixed\" SuggestedHeight=\"28\" HorizontalAlignment=\"Right\" Brush=\"FaceGen.Property.Text\" Brush.TextHorizontalAlignment=\"Right\" Text=\"@CsValue\" DoNotAcceptEvents=\"true\" />\n" +
"  <NavigationTargetSwitcher WidthSizePolicy=\"CoverChildren\" HeightSizePolicy=\"CoverChildren\" FromTarget=\"..\\.\" ToTarget=\"..\\SliderParent\\ScrollBar\\SliderHandle\" />\n" +
"  <NavigationAutoScrollWidget TrackedWidget=\"..\\SliderParent\\ScrollBar\\SliderHandle\" ScrollTarget=\"..\\.\" AutoScrollTopOffset=\"30\" AutoScrollBottomOffset=\"30\" />\n" +
"  <Widget Id=\"SliderParent\" WidthSizePolicy=\"Fixed\" HeightSizePolicy=\"Fixed\" SuggestedWidth=\"400\" SuggestedHeight=\"42\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Bottom\">\n" +
"   <Children>\n" +
"    <SliderWidget Id=\"ScrollBar\" WidthSizePolicy=\"Fixed\" HeightSizePolicy=\"Fixed\" SuggestedWidth=\"338\" SuggestedHeight=\"42\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" Filler=\"Filler\" Handle=\"SliderHandle\" MaxValueFloat=\"@Max\" MinValueFloat=\"@Min\" ValueFloat=\"@Value\" IsDiscrete=\"@IsDiscrete\" UpdateValueOnScroll=\"false\" DoNotUpdateHandleSize=\"true\" Command.MousePressed=\"AddCommand\"><Children>\n" +
"     <Widget WidthSizePolicy=\"Fixed\" HeightSizePolicy=\"Fixed\" SuggestedWidth=\"362\" SuggestedHeight=\"38\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" Sprite=\"SPGeneral\\SPOptions\\standart_slider_canvas\" IsEnabled=\"false\" />\n" +
"     <Widget Id=\"Filler\" WidthSizePolicy=\"Fixed\" HeightSizePolicy=\"Fixed\" SuggestedWidth=\"345\" SuggestedHeight=\"35\" VerticalAlignment=\"Center\" Sprite=\"SPGeneral\\SPOptions\\standart_slider_fill\" ClipContents=\"true\"><Children><Widget WidthSizePolicy=\"Fixed\" HeightSizePolicy=\"Fixed\" SuggestedWidth=\"345\" SuggestedHeight=\"35\" Sprite=\"SPGeneral\\SPOptions\\standart_slider_fill\" /></Children></Widget>\n" +
"     <Widget WidthSizePolicy=\"Fixed\" HeightSizePolicy=\"Fixed\" SuggestedWidth=\"400\" SuggestedHeight=\"65\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" Sprite=\"SPGeneral\\SPOptions\\standart_slider_frame\" IsEnabled=\"false\" />\n" +
"     <ImageWidget Id=\"SliderHandle\" WidthSizePolicy=\"Fixed\" HeightSizePolicy=\"Fixed\" SuggestedWidth=\"14\" SuggestedHeight=\"38\" HorizontalAlignment=\"Left\" VerticalAlignment=\"Center\" Brush=\"SPOptions.Slider.Handle\" DoNotAcceptEvents=\"true\" />\n" +
"    </Children></SliderWidget>\n" +
"   </Children>\n" +
"  </Widget>\n" +
" </Children>\n" +
"</Widget>";
            }
        }
    }

    /// <summary>
    /// Each body property item becomes a plain FaceGenProperty, so body rows share the replaced row
    /// layout and its value label.
    /// </summary>
    [PrefabExtension("FaceGenBody", "descendant::NavigatableListPanel[@Id='BodyProperties']/ItemTemplate/Widget")]
    internal sealed class FaceBodyRowPatch : PrefabExtensionInsertPatch
    {
        public override InsertType Type { get { return InsertType.Replace; } }

        [PrefabExtensionText(false)]
        public string Content { get { return "<FaceGenProperty HorizontalAlignment=\"Center\" MarginTop=\"14\" />"; } }
    }

    /// <summary>
    /// Sets the body list's position offsets to 0 and its top margin to 15, and raises MaxIndex to
    /// 10000 for the navigation indices of that list.
    /// </summary>
    [PrefabExtension("FaceGenBody", "descendant::NavigatableListPanel[@Id='BodyProperties']")]
    internal sealed class FaceBodySpacingPatch : PrefabExtensionSetAttributePatch
    {
        public override List<Attribute> Attributes
        {
            get
            {
                return new List<Attribute>
                {
                    new Attribute("PositionYOffset", "0"),
                    new Attribute("PositionXOffset", "0"),
                    new Attribute("MarginTop", "15"),
                    new Attribute("MaxIndex", "10000")
                };
            }
        }
    }

    /// <summary>
    /// Appends after the HairColor selector rather than replacing it, so the native colour picker
    /// stays.
    /// </summary>
    [PrefabExtension("FaceGenHair", "descendant::FaceGenColorSelector[@Id='HairColor']")]
    internal sealed class FaceHairPatch : PrefabExtensionInsertPatch
    {
        public override InsertType Type { get { return InsertType.Append; } }

        /// <summary>
        /// The true flag pairs with the &lt;Widgets&gt; wrapper below, whose child elements are
        /// what get inserted.
        /// </summary>
        [PrefabExtensionText(true)]
        public string Content
        {
            get
            {
                // The extra rows sit in their own vertical navigation scope with indices 901 to
                // 999. Because their data sources are CsHair and CsHairFlip, they are null when
                // the studio is disabled and the panel is hidden by CsEnabled.
                return
"<Widgets>\n" +
" <NavigationScopeTargeter ScopeID=\"CsHairSliders\" ScopeParent=\"..\\CsHairControls\" ScopeMovements=\"Vertical\" />\n" +
" <NavigatableListPanel Id=\"CsHairControls\" WidthSizePolicy=\"CoverChildren\" HeightSizePolicy=\"CoverChildren\" HorizontalAlignment=\"Center\" StackLayout.LayoutMethod=\"VerticalTopToBottom\" IsVisible=\"@CsEnabled\" MinIndex=\"901\" MaxIndex=\"999\"><Children>\n" +
" <FaceGenProperty DataSource=\"{CsHair}\" MarginTop=\"12\" />\n" +
" <FaceGenProperty DataSource=\"{CsHairFlip}\" MarginTop=\"6\" />\n" +
" </Children></NavigatableListPanel>\n" +
"</Widgets>";
            }
        }
    }

    /// <summary>
    /// Appends the tattoo blend row after the TattooColor selector, in a panel shown only while
    /// CsEnabled is true.
    /// </summary>
    [PrefabExtension("FaceGenTaint", "descendant::FaceGenColorSelector[@Id='TattooColor']")]
    internal sealed class FaceTattooPatch : PrefabExtensionInsertPatch
    {
        public override InsertType Type { get { return InsertType.Append; } }

        [PrefabExtensionText(false)]
        public string Content
        {
            get
            {
                return
"<Widget WidthSizePolicy=\"CoverChildren\" HeightSizePolicy=\"CoverChildren\" HorizontalAlignment=\"Center\" IsVisible=\"@CsEnabled\"><Children>\n" +
" <FaceGenProperty DataSource=\"{CsTattoo}\" MarginTop=\"12\" />\n" +
"</Children></Widget>";
            }
        }
    }

    /// <summary>
    /// Appends, after the undo and redo buttons, the preview rows with their reset button and the
    /// preset buttons; the commands are FaceToolsMixin's.
    /// </summary>
    [PrefabExtension("FaceGen", "descendant::ListPanel[@Id='UndoRedoButtons']")]
    internal sealed class FaceToolsPatch : PrefabExtensionInsertPatch
    {
        public override InsertType Type { get { return InsertType.Append; } }

        [PrefabExtensionText(true)]
        public string Content
        {
            get
            {
                return
"<Widgets>\n" +
" <ListPanel Id=\"CsTools\" WidthSizePolicy=\"CoverChildren\" HeightSizePolicy=\"CoverChildren\" StackLayout.LayoutMethod=\"VerticalTopToBottom\" IsVisible=\"@CsEnabled\"><Children>\n" +
"  <NavigatableListPanel Id=\"CsPreviewControls\" DataSource=\"{CsPreview}\" WidthSizePolicy=\"CoverChildren\" HeightSizePolicy=\"CoverChildren\" StackLayout.LayoutMethod=\"VerticalTopToBottom\"><ItemTemplate>\n" +
"   <FaceGenProperty HorizontalAlignment=\"Center\" MarginTop=\"6\" />\n" +
"  </ItemTemplate></NavigatableListPanel>\n" +
"  <ButtonWidget Command.Click=\"ExecuteCsResetPreview\"><Children><TextWidget Text=\"{=cs_preview_reset}Reset preview\" /></Children></ButtonWidget>\n" +
"  <ListPanel Id=\"CsPresetButtons\" StackLayout.LayoutMethod=\"HorizontalLeftToRight\"><Children>\n" +
"   <ButtonWidget Command.Click=\"ExecuteCsSave\"><Children><TextWidget Text=\"{=cs_preset_save}Save preset\" /></Children></ButtonWidget>\n" +
"   <ButtonWidget Command.Click=\"ExecuteCsLoad\"><Children><TextWidget Text=\"{=cs_preset_load}Load preset\" /></Children></ButtonWidget>\n" +
"   <ButtonWidget Command.Click=\"ExecuteCsImport\"><Children><TextWidget Text=\"{=cs_preset_import}Import\" /></Children></ButtonWidget>\n" +
"   <ButtonWidget Command.Click=\"ExecuteCsExport\"><Children><TextWidget Text=\"{=cs_preset_export}Export\" /></Children></ButtonWidget>\n" +
"  </Children></ListPanel>\n" +
" </Children></ListPanel>\n" +
"</Widgets>";
            }
        }
    }
}
