/*
 * Turns incoming command and adjustment names into UxpCommand messages and hands each one to the
 * CommunicationService. RunCommand sends a name unchanged, swaps it for a fixed target name, or
 * wraps a "Zalbevan."-prefixed name in a "run-action" call. ApplyAdjustment does the same for
 * value changes: it attaches the step as an increment value and, for some names, attaches the
 * caller's parameter as the only argument. Color wheel changes go through HandleColorWheel, which
 * for vertical parameters uses DecodeDiff to unpack two signed 16-bit offsets from one int.
 * ReadShortcuts separately refreshes the shortcut-derived parameter arrays, but only while the
 * application reports Running. Unknown names are traced and dropped rather than thrown.
 */
namespace Zalbevan.PhotoshopUxpPlugin
{
    using System;
    using System.Linq;

    /// <summary>
    /// Holds no per-call state apart from the shortcut arrays, which only ReadShortcuts replaces.
    /// Every other call builds a fresh UxpCommand and sends at most one message.
    /// </summary>
    public class CommandsHandler
    {
        /// <summary>
        /// Created in the constructor from the same PhotoshopApplication instance, so the reads
        /// target the application whose status ReadShortcuts checks.
        /// </summary>
        private readonly PhotoshopShortcutReader _shortcutReader;

        private readonly CommunicationService _communicationService;

        private readonly CameraRawWindow _cameraRawWindow;

        private readonly PhotoshopApplication _photoshopApplication;

        /// <summary>
        /// Null until the first successful ReadShortcuts. It is then replaced as a whole on each
        /// later successful read.
        /// </summary>
        private PluginAction[] _shortcutsCommands;

        /// <summary>
        /// Set in the same try block as _shortcutsCommands, but after it. If enumerating the
        /// adjustments throws, the command arrays are already updated and this one keeps its
        /// previous contents.
        /// </summary>
        private PluginAction[] _shortcutsAdjustments;

        /// <summary>
        /// Each entry copies one shortcut's Name and DisplayName. Its group label is the shortcut's
        /// GroupName prefixed with "Deprecated - ", for example GroupName "View" becomes
        /// "Deprecated - View".
        /// </summary>
        public PluginActionParameter[] ShortcutCommandParameters { get; private set; }

        public PluginActionParameter[] ShortcutAdjustmentParameters { get; private set; }

        /// <summary>
        /// Only stores the services and builds the shortcut reader. No shortcuts are read here, so
        /// both parameter properties stay null until ReadShortcuts succeeds.
        /// </summary>
        public CommandsHandler(CommunicationService communicationService, CameraRawWindow cameraRawWindow, PhotoshopApplication photoshopApplication)
        {
            this._communicationService = communicationService;
            this._cameraRawWindow = cameraRawWindow;
            this._photoshopApplication = photoshopApplication;
            this._shortcutReader = new PhotoshopShortcutReader(photoshopApplication);
        }

        public void RunCommand(string commandName, string parameter)
        {
            // The message starts out carrying the caller's name as is. Cases that only break
            // therefore send that exact name, and cases that rewrite it overwrite Name in place.
            var command = new UxpCommand
            {
                Name = commandName
            };

            // The string switch matches exact, case-sensitive values. A null commandName matches
            // no case and falls to default, where the StartsWith call then throws
            // NullReferenceException.
            switch (commandName)
            {
                // Every name in this group is forwarded unchanged with no Args. Adding a name here
                // is enough to make RunCommand pass it through instead of tracing it as unknown.
                case "LrLevels":
                case "LrCurve":
                case "LrBasic":
                case "LrDetail":
                case "LrEffects":
                case "LrLocal":
                case "LrSnapshots":
                case "LrCalibration":
                case "LrLens":
                case "LrGrads":
                case "LrPreferences":
                case "PsViewEditA":
                case "PsHistBack":
                case "PsHistFwd":
                case "PsDockedFilters":
                case "PsSoftProof":
                case "PsGamutWarning":
                case "PsCrop":
                case "PsWhiteBalance":
                case "PsColorWheel":
                case "PsColorWheelBack":
                case "PsColor":
                case "PsADvSpotRemoval":
                case "PsTargetedAdj":
                case "PrefContrastIndicator":
                case "PsShapesWide":
                case "PsShapesMed":
                case "PsShapesTight":
                case "PsZoomIn":
                case "PrefZoomOut":
                case "PsZoom100":
                case "PsZoom200":
                case "PsZoom400":
                case "PsZoomFit":
                case "PsZoomFill":
                case "PsRetouch":
                case "PsConvertColor":
                case "PsSettings":
                case "PrevPage":
                case "NextPage":
                case "ToggleEdit":
                    break;
                // Names from here down are rewritten. For example, "View.Zoom.ZoomIn" is sent as a
                // message whose Name is "w-d-zoomin" and whose Args stay unset.
                case "View.Zoom.ZoomIn":
                    command.Name = "w-d-zoomin";
                    break;
                case "View.Zoom.ZoomOut":
                    command.Name = "w-d-zoomout";
                    break;
                case "View.Zoom.Fit":
                    command.Name = "w-d-actualpixels";
                    break;
                case "View.Zoom.Fill":
                    command.Name = "w-d-fillscreen";
                    break;
                case "View.ShowRulers":
                    command.Name = "AM Toggle Rulers";
                    break;
                case "View.ShowExtras":
                    command.Name = "AM Toggle Guides";
                    break;
                // StepForward is sent as "AM Redo" and StepBackward as "AM Undo". Any change to
                // this pairing must keep the two cases consistent with each other.
                case "History.Undo.StepForward":
                    command.Name = "AM Redo";
                    break;
                case "History.Undo.StepBackward":
                    command.Name = "AM Undo";
                    break;
                case "View.Zoom.100%":
                    command.Name = "w-d-zoom100";
                    break;
                case "View.Zoom.200%":
                    command.Name = "w-d-zoom200";
                    break;
                case "View.Zoom.400%":
                    command.Name = "w-d-zoom400";
                    break;
                case "Select.InverseSubject":
                    command.Name = "sw-invert-mask";
                    break;
                case "Select.All":
                    command.Name = "w-d-select-all";
                    break;
                case "Select.Inverse":
                    command.Name = "w-d-select-invert";
                    break;
                case "Select.Deselect":
                    command.Name = "w-d-select-none";
                    break;
                case "Select.Refine":
                    command.Name = "sw-edit-mask";
                    break;
                case "Edit.FadeFilter":
                    command.Name = "w-d-fade-filter";
                    break;
                case "Filter.Liquify":
                    command.Name = "sw-liquify";
                    break;
                case "Filter.NeuralFilters":
                    command.Name = "sw-neural-filters";
                    break;
                case "Filter.VanishingPoint":
                    command.Name = "sw-perspective";
                    break;
                case "Filter.Camera_Raw_Filter":
                    command.Name = "w-d-camera-raw";
                    break;
                case "3D.NewShapeFromLayer":
                    command.Name = "re-3d-new-shape";
                    break;
                case "3D.NewShapeFromSelection":
                    command.Name = "re-3d-new-shape-selection";
                    break;
                // Both this 3D tool name and the next one produce the same message, so the
                // receiver cannot tell them apart.
                case "3D.RepoujePaintbrushTool":
                    command.Name = "sw-do-not-change-3d";
                    break;
                case "3D.PositionTool":
                    command.Name = "sw-do-not-change-3d";
                    break;
                case "Window.Properties":
                    command.Name = "sw-properties-large";
                    break;
                case "ConvertToSmartObject":
                    command.Name = "w-d-convert-smart-object";
                    break;
                case "Merge.MergeLayers":
                    command.Name = "w-d-merge-layers";
                    break;
                case "Merge.MergeVisible":
                    command.Name = "w-d-merge-visible";
                    break;
                case "Merge.MergeDown":
                    command.Name = "w-d-merge-down";
                    break;
                case "Merge.FlattenImage":
                    command.Name = "w-d-flatten-image";
                    break;
                case "Image.ImageRotation.Rotate180":
                    command.Name = "w-d-rotate-180";
                    break;
                case "Image.ImageRotation.Rotate90CW":
                    command.Name = "w-d-rotate-90-cw";
                    break;
                case "Image.ImageRotation.Rotate90CCW":
                    command.Name = "w-d-rotate-90-ccw";
                    break;

                case "Layer.SelectAllLayers":
                    command.Name = "sw-select-layers";
                    break;

                case "Layer.SelectSimilarLayers":
                    command.Name = "sw-select-same-layers";
                    break;
                case "Layer.NewLayer":
                    command.Name = "w-d-new-layer";
                    break;
                case "Layer.NewBackgroundFromLayer":
                    command.Name = "sw-background-from-layer";
                    break;
                case "Tool.QuickMaskMode":
                    command.Name = "sw-quick-mask-mode";
                    break;

                // Only names with the "Zalbevan." prefix are forwarded, as the single argument of
                // "run-action", and the full name including the prefix is passed. Any other
                // unknown name is traced and nothing is sent.
                default:
                    // For example, "Zalbevan.MyAction" becomes Name "run-action" with Args
                    // ["Zalbevan.MyAction"]. The match is on the prefix only, so a name like
                    // "Zalbevan.View.Zoom.ZoomIn" also lands here, because no case matched it
                    // exactly.
                    if (commandName.StartsWith("Zalbevan."))
                    {
                        command.Name = "run-action";
                        command.Args = new[] { commandName };
                    }
                    else
                    {
                        Tracer.Trace($"CommandsHandler: Unknown {commandName} command.");
                        // Returning here skips the send at the end, so unknown names produce only
                        // a trace line.
                        return;
                    }
                    break;
            }

            // Reached only for names matched by a case or forwarded through the prefix branch.
            this._communicationService.SendUxpCommand(command);
        }

        /// <summary>
        /// The integer step always becomes a single-element increment array; for example, diff -3
        /// is sent as IncrementValues [-3.0]. Parameter is attached as Args only in the cases that
        /// set it and is otherwise ignored.
        /// </summary>
        public void ApplyAdjustment(string adjustmentName, string parameter, int diff)
        {
            var uxpCommand = new UxpCommand
            {
                Name = adjustmentName,
                IncrementValues = new double[] { diff }
            };

            // A null adjustmentName falls to default and is only traced. Interpolating null does
            // not throw, so no exception escapes.
            switch (adjustmentName)
            {
                case "LrDevelopPresetPartialImage":
                    uxpCommand.Name = "lr-develop-preset-partial-convert";
                    uxpCommand.Args = new[] { parameter };
                    break;
                // The message built above is discarded. HandleColorWheel sends its own message,
                // and returning here stops a second send at the end of this method.
                case "LrColorAdjustment":
                    this.HandleColorWheel(parameter, diff);
                    return;

                // The cases from here to LrGrainAmount rename the message only. They send diff as
                // the single increment with no Args.
                case "LrCropAngle":
                    uxpCommand.Name = "lr-crop-angle";
                    break;
                case "LrTargetedAdjustmentSaturation":
                    uxpCommand.Name = "lr-targeted-adj-saturation";
                    break;
                case "LrTargetedAdjustmentLuminance":
                    uxpCommand.Name = "lr-targeted-adj-luminance";
                    break;
                case "LrTargetedAdjustmentHue":
                    uxpCommand.Name = "lr-targeted-adj-hue";
                    break;
                case "LrSplitToneShadowSaturation":
                    uxpCommand.Name = "lr-split-tone-shadow-saturation";
                    break;
                case "LrSplitToneShadowHue":
                    uxpCommand.Name = "lr-split-tone-shadow-hue";
                    break;
                case "LrSplitToneHighlightSaturation":
                    uxpCommand.Name = "lr-split-tone-highlight-saturation";
                    break;
                case "LrSplitToneHighlightHue":
                    uxpCommand.Name = "lr-split-tone-highlight-hue";
                    break;
                case "LrSplitToneBalance":
                    uxpCommand.Name = "lr-split-tone-balance";
                    break;
                case "LrColorMixSaturation":
                    uxpCommand.Name = "lr-color-mix-saturation";
                    break;
                case "LrColorMixLuminance":
                    uxpCommand.Name = "lr-color-mix-luminance";
                    break;
                case "LrColorMixHue":
                    uxpCommand.Name = "lr-color-mix-hue";
                    break;
                case "LrTemperature":
                    uxpCommand.Name = "lr-temperature";
                    break;
                case "LrShadowTint":
                    uxpCommand.Name = "lr-shadow-tint";
                    break;
                case "LrBlacks":
                    uxpCommand.Name = "lr-blacks";
                    break;
                case "LrWhites":
                    uxpCommand.Name = "lr-whites";
                    break;
                case "LrShadows":
                    uxpCommand.Name = "lr-shadows";
                    break;
                case "LrHighlights":
                    uxpCommand.Name = "lr-highlights";
                    break;
                case "LrExposure":
                    uxpCommand.Name = "lr-exposure";
                    break;
                case "LrContrast":
                    uxpCommand.Name = "lr-contrast";
                    break;
                case "LrSharpening":
                    uxpCommand.Name = "lr-sharpening";
                    break;
                case "LrAmount":
                    uxpCommand.Name = "lr-amount";
                    break;
                case "LrRadius":
                    uxpCommand.Name = "lr-radius";
                    break;
                case "LrClarity":
                    uxpCommand.Name = "lr-clarity";
                    break;
                case "LrDehaze":
                    uxpCommand.Name = "lr-dehaze";
                    break;
                case "LrNoiseReductionDetail":
                    uxpCommand.Name = "lr-noise-reduction-detail";
                    break;
                case "LrNoiseReductionContrast":
                    uxpCommand.Name = "lr-noise-reduction-contrast";
                    break;
                case "LrLuminanceNoiseReduction":
                    uxpCommand.Name = "lr-luminance-noise-reduction";
                    break;
                case "LrColorNoiseReduction":
                    uxpCommand.Name = "lr-color-noise-reduction";
                    break;
                case "LrVignettingAmount":
                    uxpCommand.Name = "lr-vignetting-amount";
                    break;
                case "LrVignettingMidpoint":
                    uxpCommand.Name = "lr-vignetting-midpoint";
                    break;
                case "LrGrainAmount":
                    uxpCommand.Name = "lr-grain-amount";
                    break;
                case "LrTargetedAdjustment":
                    uxpCommand.Name = "lr-targeted-adj-sel";
                    uxpCommand.Args = new[] { parameter };
                    break;

                // The four tone curve cases all produce Name "lr-tonecurve", so after the rewrite
                // only parameter and the increment differ between them in the sent message.
                case "LrToneCurveHighlights":
                    uxpCommand.Name = "lr-tonecurve";
                    uxpCommand.Args = new[] { parameter };
                    break;

                case "LrToneCurveDarks":
                    uxpCommand.Name = "lr-tonecurve";
                    uxpCommand.Args = new[] { parameter };
                    break;

                case "LrToneCurveLights":
                    uxpCommand.Name = "lr-tonecurve";
                    uxpCommand.Args = new[] { parameter };
                    break;

                case "LrToneCurveShadows":
                    uxpCommand.Name = "lr-tonecurve";
                    uxpCommand.Args = new[] { parameter };
                    break;

                // The cases from here to LrHslReset forward parameter as the only argument,
                // alongside the usual single increment.
                case "LrSnapshot":
                    uxpCommand.Name = "lr-snapshots";
                    uxpCommand.Args = new[] { parameter };
                    break;

                // Keeps its incoming name; the assignment only restates it. The case exists so
                // that the parameter is attached and the name is not traced as unknown.
                case "PsActionsPlaybackOptions":
                    uxpCommand.Name = "PsActionsPlaybackOptions";
                    uxpCommand.Args = new[] { parameter };
                    break;

                case "LrHue":
                    uxpCommand.Name = "lr-hsl-hue";
                    uxpCommand.Args = new[] { parameter };
                    break;

                case "LrSaturation":
                    uxpCommand.Name = "lr-hsl-saturation";
                    uxpCommand.Args = new[] { parameter };
                    break;

                case "LrLuminance":
                    uxpCommand.Name = "lr-hsl-luminance";
                    uxpCommand.Args = new[] { parameter };
                    break;

                case "LrHslReset":
                    uxpCommand.Name = "lr-hsl-reset";
                    uxpCommand.Args = new[] { parameter };
                    break;

                default:
                    Tracer.Trace($"CommandsHandler: Unknown {adjustmentName} adjustment.");
                    return;
            }

            // Sends one message for every recognised name except LrColorAdjustment, which has
            // already been handled.
            this._communicationService.SendUxpCommand(uxpCommand);
        }

        /// <summary>
        /// Reads the editor's keyboard shortcuts, but only while the editor runs; in any other
        /// state the call returns and the arrays from the last successful
        /// read are kept. Before the first successful read they stay null.
        /// </summary>
        public void ReadShortcuts()
        {
            // Any status other than Running, for example before the editor starts, leaves every
            // shortcut array as it was.
            if (this._photoshopApplication.GetApplicationStatus() != ClientApplicationStatus.Running)
            {
                return;
            }

            try
            {
                (var commands, var adjustments) = this._shortcutReader.ReadShortcutActions();
                // ToArray forces the reader's sequences to be enumerated inside the try block. Any
                // failure while enumerating is therefore caught below rather than surfacing later,
                // when the properties are read.
                this._shortcutsCommands = commands.ToArray();
                this.ShortcutCommandParameters = this._shortcutsCommands.Select(x => new PluginActionParameter(x.Name, x.DisplayName, $"Deprecated - {x.GroupName}")).ToArray();
                this._shortcutsAdjustments = adjustments.ToArray();
                this.ShortcutAdjustmentParameters = this._shortcutsAdjustments.Select(x => new PluginActionParameter(x.Name, x.DisplayName, $"Deprecated - {x.GroupName}")).ToArray();
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so callers cannot tell a failed read from
                // a successful one except by checking whether the arrays changed.
                Tracer.Warning("Shortcuts could not be read from Photoshop preferences", e);
            }
        }

        /// <summary>
        /// Parameter must not be null, because the EndsWith and StartsWith calls below would throw.
        /// Any parameter that does not start with "highlight" is sent under the shadow name.
        /// </summary>
        private void HandleColorWheel(string parameter, int diff)
        {
            var isVertical = parameter.EndsWith("vertical");
            var isHighlight = parameter.StartsWith("highlight");

            // If the parameter does not end with "vertical", diff is used as one plain increment,
            // the same way ApplyAdjustment does. For example, diff 4 sends [4.0].
            if (!isVertical)
            {
                _communicationService.SendUxpCommand(new UxpCommand
                {
                    Name = isHighlight ? "lr-colorWheel-highlight-incr" : "lr-colorWheel-shadow-incr",
                    IncrementValues = new double[] { diff },
                });
                return;
            }

            // In vertical mode, diff carries two packed 16-bit offsets rather than one step. They
            // are unpacked first and then scaled.
            DecodeDiff(diff, out var x, out var y);
            // Each offset is multiplied by 0.1, so raw steps 5 and -2 become 0.5 and -0.2. The
            // results are doubles and may show small floating-point rounding.
            var xValue = x * 0.1;
            var yValue = y * 0.1;

            Tracer.Trace($"X: {xValue}, Y: {yValue}");
            // Vertical mode sends a two-element increment array holding X then Y, under the same
            // highlight or shadow name choice as the plain case.
            _communicationService.SendUxpCommand(new UxpCommand
            {
                Name = isHighlight ? "lr-colorWheel-highlight-incr" : "lr-colorWheel-shadow-incr",
                IncrementValues = new double[] { xValue, yValue },
            });
        }

        /// <summary>
        /// Splits the int's four bytes in BitConverter's host byte order: bytes 0–1 become X and
        /// bytes 2–3 become Y. Both are read as signed 16-bit values and widened to int.
        /// </summary>
        private static void DecodeDiff(int diff, out int xDif, out int yDif)
        {
            // On a little-endian host the low 16 bits become X and the high 16 bits become Y. For
            // example, 131077 (2 × 65536 + 5) gives X 5 and Y 2. 65535 gives X -1 and Y 0, and -1
            // gives X -1 and Y -1.
            var bytes = BitConverter.GetBytes(diff);
            var xBytes = new byte[] { bytes[0], bytes[1] };
            xDif = BitConverter.ToInt16(xBytes, 0);
            var yBytes = new byte[] { bytes[2], bytes[3] };
            yDif = BitConverter.ToInt16(yBytes, 0);
            // The raw decoded values are traced before scaling. HandleColorWheel then traces the
            // scaled ones, so each vertical change logs two lines.
            Tracer.Trace($"Decoded X: {xDif}, Y: {yDif}");
        }
    }
}
