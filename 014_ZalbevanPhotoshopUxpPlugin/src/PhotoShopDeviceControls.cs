/*
 * Builds two fixed tables of device controls, one of encoders and one of buttons. Each entry joins
 * a control code, a modifier and a control type. The constructor fills both public arrays once,
 * and nothing else in the type reads or changes them. Every code appears exactly twice in a table,
 * once for each modifier of its pair. The fifteen codes found in both tables carry the same
 * modifier pairs in each. The button table is the larger one: it adds six further codes and
 * twenty-six tool codes ahead of the shared ones.
 */
namespace Zalbevan.PhotoshopUxpPlugin
{
    /// <summary>
    /// The type has no logic beyond construction. Each instance builds new arrays and new entries,
    /// so changes made through one instance's public fields do not show up in another instance.
    /// </summary>
    public class PhotoShopDeviceControls
    {
        /// <summary>
        /// Thirty entries in fifteen pairs, each typed encoder. The codes aa1g, bkg, brsz and lm
        /// pair alt with shift; the other eleven pair none with altShift. No code is listed with
        /// both kinds of pair, so each code and modifier combination occurs only once in this
        /// array, and a search on both matches at most one entry. The field is public and not
        /// readonly, so outside code can replace the whole array or overwrite single slots.
        /// </summary>
        public DeviceControl[] deviceControlsEncoders;
        /// <summary>
        /// Ninety-four entries in forty-seven pairs, each typed button. Only the eleven codes atl,
        /// atr, abl, abr, brv, dr, fl, fn, fx, la and ld pair none with altShift; the other
        /// thirty-six pair alt with shift. As in the encoder array, each code and modifier
        /// combination occurs once. The same combination can still appear in both arrays, and then
        /// only the control type tells the two entries apart.
        /// </summary>
        public DeviceControl[] deviceControlsButtons;

        /// <summary>
        /// Takes no input and runs no checks: both arrays are built from literals in a fixed order,
        /// encoders first. In every pair the entry with alt or none comes before the one with shift
        /// or altShift. So encoder index 0 is aa1g with alt and index 1 is aa1g with shift.
        /// Inserting a pair in the middle moves every later index by two, which matters to any
        /// reader that uses positions rather than codes.
        /// </summary>
        public PhotoShopDeviceControls()
        {
            // Each entry here must carry DeviceControlType.encoder, and each entry in the button
            // array below must carry DeviceControlType.button. The array a control sits in and its
            // type argument are written separately, so a new entry has to be right in both places.
            // Every code in this table has two entries, so a new encoder needs both modifiers of
            // its pair, in the same order as the other pairs.
            this.deviceControlsEncoders = new[] {
                //AA1Group
                new DeviceControl(DeviceControlCode.aa1g, DeviceControlModifier.alt, DeviceControlType.encoder),
                new DeviceControl(DeviceControlCode.aa1g, DeviceControlModifier.shift, DeviceControlType.encoder),
                //BKGroup
                new DeviceControl(DeviceControlCode.bkg, DeviceControlModifier.alt, DeviceControlType.encoder),
                new DeviceControl(DeviceControlCode.bkg, DeviceControlModifier.shift, DeviceControlType.encoder),
                //BrSzGroup
                new DeviceControl(DeviceControlCode.brsz, DeviceControlModifier.alt, DeviceControlType.encoder),
                new DeviceControl(DeviceControlCode.brsz, DeviceControlModifier.shift, DeviceControlType.encoder),
                //DECF100 - AssignTopLeft
                new DeviceControl(DeviceControlCode.atl, DeviceControlModifier.none, DeviceControlType.encoder),
                new DeviceControl(DeviceControlCode.atl, DeviceControlModifier.altShift, DeviceControlType.encoder),
                //DECF100 - AssignTopRight
                new DeviceControl(DeviceControlCode.atr, DeviceControlModifier.none, DeviceControlType.encoder),
                new DeviceControl(DeviceControlCode.atr, DeviceControlModifier.altShift, DeviceControlType.encoder),
                //DECF100 - AssignBottomLeft
                new DeviceControl(DeviceControlCode.abl, DeviceControlModifier.none, DeviceControlType.encoder),
                new DeviceControl(DeviceControlCode.abl, DeviceControlModifier.altShift, DeviceControlType.encoder),
                //DECF100 - AssignBottomRight
                new DeviceControl(DeviceControlCode.abr, DeviceControlModifier.none, DeviceControlType.encoder),
                new DeviceControl(DeviceControlCode.abr, DeviceControlModifier.altShift, DeviceControlType.encoder),
                //BrVGroup
                new DeviceControl(DeviceControlCode.brv, DeviceControlModifier.none, DeviceControlType.encoder),
                new DeviceControl(DeviceControlCode.brv, DeviceControlModifier.altShift, DeviceControlType.encoder),
                //DRGroup
                new DeviceControl(DeviceControlCode.dr, DeviceControlModifier.none, DeviceControlType.encoder),
                new DeviceControl(DeviceControlCode.dr, DeviceControlModifier.altShift, DeviceControlType.encoder),
                //FLGroup
                new DeviceControl(DeviceControlCode.fl, DeviceControlModifier.none, DeviceControlType.encoder),
                new DeviceControl(DeviceControlCode.fl, DeviceControlModifier.altShift, DeviceControlType.encoder),
                //FNGroup
                new DeviceControl(DeviceControlCode.fn, DeviceControlModifier.none, DeviceControlType.encoder),
                new DeviceControl(DeviceControlCode.fn, DeviceControlModifier.altShift, DeviceControlType.encoder),
                //FXGroup
                new DeviceControl(DeviceControlCode.fx, DeviceControlModifier.none, DeviceControlType.encoder),
                new DeviceControl(DeviceControlCode.fx, DeviceControlModifier.altShift, DeviceControlType.encoder),
                //LAGroup
                new DeviceControl(DeviceControlCode.la, DeviceControlModifier.none, DeviceControlType.encoder),
                new DeviceControl(DeviceControlCode.la, DeviceControlModifier.altShift, DeviceControlType.encoder),
                //LDGroup
                new DeviceControl(DeviceControlCode.ld, DeviceControlModifier.none, DeviceControlType.encoder),
                new DeviceControl(DeviceControlCode.ld, DeviceControlModifier.altShift, DeviceControlType.encoder),
                //LMGroup
                new DeviceControl(DeviceControlCode.lm, DeviceControlModifier.alt, DeviceControlType.encoder),
                new DeviceControl(DeviceControlCode.lm, DeviceControlModifier.shift, DeviceControlType.encoder)
            };


            // Lists the six codes mm, mt, op, psz, rd and rr first. Twenty-six tool codes follow,
            // from cropRotate to objectSelectionTool. Last come the same fifteen codes as the
            // encoder array, with the same modifier pairs and in the same order. For those
            // fifteen, an entry here and its encoder counterpart differ only in their
            // DeviceControlType. A change to one of these codes' modifiers in one array leaves the
            // other array as it was unless both are edited.
            this.deviceControlsButtons = new[]
            {
                //MMGroup
                new DeviceControl(DeviceControlCode.mm, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.mm, DeviceControlModifier.shift, DeviceControlType.button),
                //MTGroup
                new DeviceControl(DeviceControlCode.mt, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.mt, DeviceControlModifier.shift, DeviceControlType.button),
                //OPGroup
                new DeviceControl(DeviceControlCode.op, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.op, DeviceControlModifier.shift, DeviceControlType.button),
                //PSZGroup
                new DeviceControl(DeviceControlCode.psz, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.psz, DeviceControlModifier.shift, DeviceControlType.button),
                //RDGroup
                new DeviceControl(DeviceControlCode.rd, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.rd, DeviceControlModifier.shift, DeviceControlType.button),
                //RRGroup
                new DeviceControl(DeviceControlCode.rr, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.rr, DeviceControlModifier.shift, DeviceControlType.button),
                //CropRotate
                new DeviceControl(DeviceControlCode.cropRotate, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.cropRotate, DeviceControlModifier.shift, DeviceControlType.button),
                //RectangleTool
                new DeviceControl(DeviceControlCode.rectangleTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.rectangleTool, DeviceControlModifier.shift, DeviceControlType.button),
                //HorizontalType
                new DeviceControl(DeviceControlCode.horizontalType, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.horizontalType, DeviceControlModifier.shift, DeviceControlType.button),
                //EllipticalMarquee
                new DeviceControl(DeviceControlCode.ellipticalMarqueeTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.ellipticalMarqueeTool, DeviceControlModifier.shift, DeviceControlType.button),
                //MagicWand
                new DeviceControl(DeviceControlCode.magicWandTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.magicWandTool, DeviceControlModifier.shift, DeviceControlType.button),
                //VerticalType
                new DeviceControl(DeviceControlCode.verticalType, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.verticalType, DeviceControlModifier.shift, DeviceControlType.button),
                //MoveTool
                new DeviceControl(DeviceControlCode.moveTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.moveTool, DeviceControlModifier.shift, DeviceControlType.button),
                //LassoTool
                new DeviceControl(DeviceControlCode.lassoTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.lassoTool, DeviceControlModifier.shift, DeviceControlType.button),
                //EyedropperTool
                new DeviceControl(DeviceControlCode.eyedropperTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.eyedropperTool, DeviceControlModifier.shift, DeviceControlType.button),
                //PolygonalLasso
                new DeviceControl(DeviceControlCode.polygonalLassoTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.polygonalLassoTool, DeviceControlModifier.shift, DeviceControlType.button),
                //BrushTool
                new DeviceControl(DeviceControlCode.brushTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.brushTool, DeviceControlModifier.shift, DeviceControlType.button),
                //PenTool
                new DeviceControl(DeviceControlCode.penTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.penTool, DeviceControlModifier.shift, DeviceControlType.button),
                //HandTool
                new DeviceControl(DeviceControlCode.handTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.handTool, DeviceControlModifier.shift, DeviceControlType.button),
                //ZoomTool
                new DeviceControl(DeviceControlCode.zoomTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.zoomTool, DeviceControlModifier.shift, DeviceControlType.button),
                //EraserTool
                new DeviceControl(DeviceControlCode.eraserTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.eraserTool, DeviceControlModifier.shift, DeviceControlType.button),
                //GradientTool
                new DeviceControl(DeviceControlCode.gradientTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.gradientTool, DeviceControlModifier.shift, DeviceControlType.button),
                //CloneStampTool
                new DeviceControl(DeviceControlCode.cloneStampTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.cloneStampTool, DeviceControlModifier.shift, DeviceControlType.button),
                //SpotHealingBrushTool
                new DeviceControl(DeviceControlCode.spotHealingBrushTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.spotHealingBrushTool, DeviceControlModifier.shift, DeviceControlType.button),
                //HistoryBrushTool
                new DeviceControl(DeviceControlCode.historyBrushTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.historyBrushTool, DeviceControlModifier.shift, DeviceControlType.button),
                //DodgeTool
                new DeviceControl(DeviceControlCode.dodgeTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.dodgeTool, DeviceControlModifier.shift, DeviceControlType.button),
                //BurnTool
                new DeviceControl(DeviceControlCode.burnTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.burnTool, DeviceControlModifier.shift, DeviceControlType.button),
                //BlurTool
                new DeviceControl(DeviceControlCode.blurTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.blurTool, DeviceControlModifier.shift, DeviceControlType.button),
                //PathSelectionTool
                new DeviceControl(DeviceControlCode.pathSelectionTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.pathSelectionTool, DeviceControlModifier.shift, DeviceControlType.button),
                //QuickSelectionTool
                new DeviceControl(DeviceControlCode.quickSelectionTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.quickSelectionTool, DeviceControlModifier.shift, DeviceControlType.button),
                //RectangularMarqueeTool
                new DeviceControl(DeviceControlCode.rectangularMarqueeTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.rectangularMarqueeTool, DeviceControlModifier.shift, DeviceControlType.button),
                //ObjectSelectionTool
                new DeviceControl(DeviceControlCode.objectSelectionTool, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.objectSelectionTool, DeviceControlModifier.shift, DeviceControlType.button),
                //AA1Group
                new DeviceControl(DeviceControlCode.aa1g, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.aa1g, DeviceControlModifier.shift, DeviceControlType.button),
                //BKGroup
                new DeviceControl(DeviceControlCode.bkg, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.bkg, DeviceControlModifier.shift, DeviceControlType.button),
                //BrSzGroup
                new DeviceControl(DeviceControlCode.brsz, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.brsz, DeviceControlModifier.shift, DeviceControlType.button),
                //DECC100 - AssignTopLeft
                new DeviceControl(DeviceControlCode.atl, DeviceControlModifier.none, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.atl, DeviceControlModifier.altShift, DeviceControlType.button),
                //DECC100 - AssignTopRight
                new DeviceControl(DeviceControlCode.atr, DeviceControlModifier.none, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.atr, DeviceControlModifier.altShift, DeviceControlType.button),
                //DECC100 - AssignBottomLeft
                new DeviceControl(DeviceControlCode.abl, DeviceControlModifier.none, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.abl, DeviceControlModifier.altShift, DeviceControlType.button),
                //DECC100 - AssignBottomRight
                new DeviceControl(DeviceControlCode.abr, DeviceControlModifier.none, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.abr, DeviceControlModifier.altShift, DeviceControlType.button),
                //BrVGroup
                new DeviceControl(DeviceControlCode.brv, DeviceControlModifier.none, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.brv, DeviceControlModifier.altShift, DeviceControlType.button),
                //DRGroup
                new DeviceControl(DeviceControlCode.dr, DeviceControlModifier.none, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.dr, DeviceControlModifier.altShift, DeviceControlType.button),
                //FLGroup
                new DeviceControl(DeviceControlCode.fl, DeviceControlModifier.none, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.fl, DeviceControlModifier.altShift, DeviceControlType.button),
                //FNGroup
                new DeviceControl(DeviceControlCode.fn, DeviceControlModifier.none, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.fn, DeviceControlModifier.altShift, DeviceControlType.button),
                //FXGroup
                new DeviceControl(DeviceControlCode.fx, DeviceControlModifier.none, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.fx, DeviceControlModifier.altShift, DeviceControlType.button),
                //LAGroup
                new DeviceControl(DeviceControlCode.la, DeviceControlModifier.none, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.la, DeviceControlModifier.altShift, DeviceControlType.button),
                //LDGroup
                new DeviceControl(DeviceControlCode.ld, DeviceControlModifier.none, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.ld, DeviceControlModifier.altShift, DeviceControlType.button),
                //LMGroup
                new DeviceControl(DeviceControlCode.lm, DeviceControlModifier.alt, DeviceControlType.button),
                new DeviceControl(DeviceControlCode.lm, DeviceControlModifier.shift, DeviceControlType.button)
            };
        }
    }
}
