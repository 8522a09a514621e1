/*
 * Connects a plugin host to the controlled application through _lightroomController. The
 * constructor wires the controller's events, and Load then connects. On each Connected event the
 * class syncs the current mode, sets the UI language and, on Windows, starts a named-pipe server
 * that forwards scripts to the controller. RunCommand and ApplyAdjustment map each incoming name
 * either to a controller call or to a simulated keystroke, then bring the application to the
 * front. Module and tool changes reported by the controller update the host's mode, and
 * SetCurrentMode sends a requested mode back to the controller. Install, Uninstall and
 * UninstallAdmin copy embedded resource folders to, or remove them from, the targets listed by
 * GetDirectories.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    /// <summary>
    /// Both helper objects are created with the instance and live as long as it does. Scripted
    /// actions go through the controller, while plain key presses go straight through
    /// ClientApplication.
    /// </summary>
    public class LightroomPlugin : Plugin
    {
        /// <summary>
        /// Supplies the module name, develop tool name and UI language that the rest of the class
        /// reads, and raises the four events hooked up in the constructor. Load also makes it clear
        /// its cache whenever the client application stops.
        /// </summary>
        private LightroomController _lightroomController = new LightroomController();

        /// <summary>
        /// Its language is set from the controller on every connect. SendLocalizedShortcut uses it
        /// to turn shortcut resource strings into key text, so shortcuts sent before the first
        /// connect don't use a language chosen by this class.
        /// </summary>
        private LightroomLocalization _lightroomLocalization = new LightroomLocalization();

        public LightroomPlugin()
        {
            // Handlers are attached here, before Load calls Connect, so a Connected event raised
            // while connecting already finds its handler.
            _lightroomController.Connected += OnLightroomConnected;
            _lightroomController.ModuleChanged += OnLightroomModuleChanged;
            _lightroomController.DevelopToolChanged += OnLightroomDevelopToolChanged;
            _lightroomController.EventRaised += OnLightroomControllerEventRaised;
        }

        public override Boolean CanLoad()
        {
            // The only load condition is that the application directory exists. Nothing is
            // connected or started here.
            if (!Directory.Exists(LightroomHelpers.GetApplicationDirectory()))
            {
                Tracer.Warning("Not loading LR plugin as LR is not installed");
                return false;
            }

            return true;
        }

        public override void Load()
        {
            (this.ClientApplication as LightroomApplication)?.TraceApplicationVersion();

            // Connect uses the same as-cast, so a client that isn't a LightroomApplication reaches
            // the controller as null.
            this.Connect();

            // Each time the client application stops, the controller's cache is cleared, so cached
            // state from a stopped session isn't carried into the next.
            this.ClientApplication.ApplicationStopped += (s, e) => _lightroomController.ClearCache();
        }

        /// <summary>
        /// Unloading only disconnects. The constructor's event subscriptions stay in place.
        /// </summary>
        public override void Unload() => this.Disconnect();

        private void Connect() => _lightroomController.Connect(this.ClientApplication as LightroomApplication);

        private void OnLightroomConnected(Object sender, EventArgs e)
        {
            // The mode is synced first so the host reflects the module that is open at connect
            // time. The language is set before the pipeline starts, and StartPipeline runs again
            // on every later reconnect.
            this.UpdateMode();
            _lightroomLocalization.SetLanguage(_lightroomController.UiLanguage);
            this.StartPipeline();
            Tracer.Trace("Lightroom connected");
        }

        private void Disconnect() => _lightroomController.Disconnect();

        /// <summary>
        /// Module and tool changes both go through UpdateMode, which works out for itself which of
        /// the two differs.
        /// </summary>
        private void OnLightroomModuleChanged(Object sender, LightroomModuleChangedEventArgs e) => this.UpdateMode();

        private void OnLightroomDevelopToolChanged(Object sender, LightroomDevelopToolChangedEventArgs e) => this.UpdateMode();

        /// <summary>
        /// Compares the controller's module and tool names with the host's current mode and
        /// submode, and reports a change only when at least one differs. Unchanged names cause no
        /// call to OnModeChanged.
        /// </summary>
        private void UpdateMode()
        {
            // Null names become empty strings so they compare as names. With no current mode yet,
            // CurrentMode?.Name is null, and "" != null counts as a change, so the first call
            // after connecting always reports a mode.
            var modeName = _lightroomController.ModuleName ?? "";
            var subModeName = _lightroomController.DevelopToolName ?? "";
            var modeHasChanged = (modeName != this.CurrentMode?.Name);
            var submodeHasChanged = (subModeName != this.CurrentSubMode?.Name);
            if (modeHasChanged || submodeHasChanged)
            {
                var mode = this.GetMode(modeName);
                var subMode = this.GetSubMode(modeName, subModeName);
                // Both the mode and the submode are passed together, even when only one of them
                // changed.
                this.OnModeChanged(mode, subMode);

                // The bezel is shown only when the tool changed inside the same module.
                // CurrentSubMode is read after OnModeChanged has run. For example, if the module
                // stays the same and the new submode's display name is "Crop", the controller
                // receives "Crop activated" with 2.
                if (!modeHasChanged && submodeHasChanged)
                {
                    var displayName = this.CurrentSubMode?.DisplayName;
                    if (!String.IsNullOrEmpty(displayName))
                    {
                        _lightroomController.ShowBezel(displayName + " activated", 2);
                    }
                }
            }
        }

        /// <summary>
        /// Top-level modes are checked first, so a name that matches both a module and a develop
        /// tool switches the module. modeName is passed on exactly as given, not the matched mode's
        /// own name.
        /// </summary>
        public override void SetCurrentMode(String modeName)
        {
            foreach (var module in this.Modes)
            {
                if (module.HasName(modeName))
                {
                    _lightroomController.SwitchToModule(modeName);

                    return;
                }
            }

            // Any name that isn't a module is looked up only among the submodes of the "develop"
            // mode and, if found, selected as a tool. Anything else only logs a warning.
            if (this.Modes.ByName("develop").GetSubMode(modeName) != null)
            {
                _lightroomController.SelectTool(modeName);

                return;
            }

            Tracer.Warning($"Unsupported mode '{modeName}'");
        }

        private void OnLightroomControllerEventRaised(Object sender, LightroomEventEventArgs e)
        {
            // Event names are lower-cased before matching, so the casing of a name doesn't matter.
            // Names not listed here are ignored without a trace.
            switch (e.EventName.ToLower())
            {
                case "configurezalbevan":
                    this.NativeGui.OpenConfigurationWindow();
                    break;

                case "cleardeveloppresets":
                    _lightroomController.ClearDevelopPresets();
                    break;
            }
        }

        /// <summary>
        /// Command names are matched case-sensitively, unlike event names and action-parameter
        /// names, which are lower-cased first. Every path that reaches the end of the switch calls
        /// ActivateLightroom, including unknown names. It is skipped only by the early return for a
        /// malformed SetCropAspectRatio parameter or by an exception, such as one thrown from
        /// SendLocalizedShortcut.
        /// </summary>
        public override void RunCommand(String commandName, String parameter)
        {
            switch (commandName)
            {
                // The tool name comes verbatim from the action parameter. The two cases below use
                // the fixed tool names "crop" and "loupe".
                case "ActivateDevelopTool": _lightroomController.SelectTool(parameter); break;
                case "ActivateCropTool": _lightroomController.SelectTool("crop"); break;
                case "DeactivateDevelopTool": _lightroomController.SelectTool("loupe"); break;
                case "ApplyDevelopPreset": _lightroomController.ApplyDevelopPreset(parameter); break;
                // The shortcut is looked up in the current UI language, so the keys sent follow
                // that language's shortcut for the entry rather than a fixed key.
                case "AutoSettings": this.SendLocalizedShortcut("$$$/AgDevelopShortcuts/Auto_Tone/Key=Command + U"); break;
                case "ClearRating": _lightroomController.ClearRating(); break;
                case "CopyDevelopSettings": _lightroomController.CopyDevelopSettings(); break;
                case "CreateVirtualCopies": _lightroomController.CreateVirtualCopies(); break;
                case "CycleInfoDisplay":
                    if (_lightroomController.IsDevelopModule())
                    {
                        this.SendLocalizedShortcut("$$$/AgDevelopShortcuts/Cycle_Info_Overlay/Key=I");
                    }
                    else
                    {
                        this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.KeyI, 0);
                        this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.KeyX, ModifierKey.Command | ModifierKey.Shift);
                    }
                    break;
                case "EditInPhotoshop": this.SendLocalizedShortcut("$$$/AgDevelopShortcuts/Edit_in_Photoshop/Key=Command + E"); break;
                case "ExportWithPreset": _lightroomController.ApplyExportPreset(parameter); break;
                // Differs from OpenExportDialog below only by the added Option modifier.
                case "ExportWithPrevious": this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.KeyE, ModifierKey.Command | ModifierKey.Shift | ModifierKey.Option); break;
                case "FlagFilter": _lightroomController.FlagFilter(parameter); break;
                case "FullScreen": this.SendLocalizedShortcut("$$$/AgDevelopShortcuts/Full_screen_modes/Key=F"); break;
                case "MoveLeft": this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.LeftArrow, 0); break;
                case "MoveRight": this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.RightArrow, 0); break;
                case "MoveUp": this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.UpArrow, 0); break;
                case "MoveDown": this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.DownArrow, 0); break;
                case "OpenConfigurationWindow": this.NativeGui.OpenConfigurationWindow(); break;
                case "OpenExportDialog": this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.KeyE, ModifierKey.Command | ModifierKey.Shift); break;
                case "PasteDevelopSettings": _lightroomController.PasteDevelopSettings(); break;
                case "Print":
                    // Two shortcuts are sent in this order: Command+Option+6, then
                    // Command+Option+P.
                    this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.Six, ModifierKey.Command | ModifierKey.Option);
                    this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.KeyP, ModifierKey.Command | ModifierKey.Option);
                    break;
                case "Rating1":
                case "Rating2":
                case "Rating3":
                case "Rating4":
                // The rating goes to the controller as the command's last character, a char, not a
                // number. For example, "Rating3" passes '3'.
                case "Rating5": _lightroomController.SetRating(commandName[commandName.Length - 1]); break;
                case "RatingFilter1":
                case "RatingFilter2":
                case "RatingFilter3":
                case "RatingFilter4":
                // Same pattern as ratings: "RatingFilter5" passes '5'.
                case "RatingFilter5": _lightroomController.RatingFilter(commandName[commandName.Length - 1]); break;
                case "Redo": _lightroomController.Redo(); break;
                case "RemoveFlag": _lightroomController.RemoveFlag(); break;
                case "ResetAllAdjustments": _lightroomController.ResetAllAdjustments(); break;
                case "ResetBlacks":
                case "ResetClarity":
                case "ResetContrast":
                case "ResetExposure":
                case "ResetHighlights":
                case "ResetSaturation":
                case "ResetShadows":
                case "ResetTemperature":
                case "ResetTexture":
                case "ResetTint":
                case "ResetVibrance":
                case "ResetWhites":
                case "ResetParametricDarks":
                case "ResetParametricLights":
                case "ResetParametricShadows":
                case "ResetParametricHighlights":
                case "ResetParametricShadowSplit":
                case "ResetParametricMidtoneSplit":
                case "ResetParametricHighlightSplit":
                case "ResetHueAdjustmentRed":
                case "ResetHueAdjustmentOrange":
                case "ResetHueAdjustmentYellow":
                case "ResetHueAdjustmentGreen":
                case "ResetHueAdjustmentAqua":
                case "ResetHueAdjustmentBlue":
                case "ResetHueAdjustmentPurple":
                case "ResetHueAdjustmentMagenta":
                case "ResetSaturationAdjustmentRed":
                case "ResetSaturationAdjustmentOrange":
                case "ResetSaturationAdjustmentYellow":
                case "ResetSaturationAdjustmentGreen":
                case "ResetSaturationAdjustmentAqua":
                case "ResetSaturationAdjustmentBlue":
                case "ResetSaturationAdjustmentPurple":
                case "ResetSaturationAdjustmentMagenta":
                case "ResetLuminanceAdjustmentRed":
                case "ResetLuminanceAdjustmentOrange":
                case "ResetLuminanceAdjustmentYellow":
                case "ResetLuminanceAdjustmentGreen":
                case "ResetLuminanceAdjustmentAqua":
                case "ResetLuminanceAdjustmentBlue":
                case "ResetLuminanceAdjustmentPurple":
                case "ResetLuminanceAdjustmentMagenta":
                case "ResetGrayMixerRed":
                case "ResetGrayMixerOrange":
                case "ResetGrayMixerYellow":
                case "ResetGrayMixerGreen":
                case "ResetGrayMixerAqua":
                case "ResetGrayMixerBlue":
                case "ResetGrayMixerPurple":
                case "ResetGrayMixerMagenta":
                case "ResetSplitToningShadowHue":
                case "ResetSplitToningShadowSaturation":
                case "ResetSplitToningHighlightHue":
                case "ResetSplitToningHighlightSaturation":
                case "ResetSplitToningBalance":
                case "ResetSharpness":
                case "ResetSharpenRadius":
                case "ResetSharpenDetail":
                case "ResetSharpenEdgeMasking":
                case "ResetLuminanceSmoothing":
                case "ResetLuminanceNoiseReductionDetail":
                case "ResetLuminanceNoiseReductionContrast":
                case "ResetColorNoiseReduction":
                case "ResetColorNoiseReductionDetail":
                case "ResetColorNoiseReductionSmoothness":
                case "ResetDehaze":
                case "ResetPostCropVignetteAmount":
                case "ResetPostCropVignetteMidpoint":
                case "ResetPostCropVignetteFeather":
                case "ResetPostCropVignetteRoundness":
                case "ResetPostCropVignetteStyle":
                case "ResetPostCropVignetteHighlightContrast":
                case "ResetGrainAmount":
                case "ResetGrainSize":
                case "ResetGrainFrequency":
                case "ResetLensProfileDistortionScale":
                case "ResetLensProfileVignettingScale":
                case "ResetLensManualDistortionAmount":
                case "ResetDefringePurpleAmount":
                case "ResetDefringePurpleHueLo":
                case "ResetDefringePurpleHueHi":
                case "ResetDefringeGreenAmount":
                case "ResetDefringeGreenHueLo":
                case "ResetDefringeGreenHueHi":
                case "ResetPerspectiveVertical":
                case "ResetPerspectiveHorizontal":
                case "ResetPerspectiveRotate":
                case "ResetPerspectiveScale":
                case "ResetPerspectiveAspect":
                case "ResetPerspectiveX":
                case "ResetPerspectiveY":
                case "ResetPerspectiveUpright":
                case "ResetShadowTint":
                case "ResetRedHue":
                case "ResetRedSaturation":
                case "ResetGreenHue":
                case "ResetGreenSaturation":
                case "ResetBlueHue":
                case "ResetBlueSaturation":
                    // Substring(5) removes the five-letter "Reset" prefix, so the controller gets
                    // the bare setting name. For example, "ResetExposure" becomes "Exposure", the
                    // same name ApplyAdjustment passes for that setting.
                    _lightroomController.ResetAdjustmentValue(commandName.Substring(5));
                    break;

                // Passing 0 as the amount is how these two quick-develop settings are reset. The
                // setting itself comes from the parameter.
                case "ResetQuickDevelopAdjustImage": _lightroomController.QuickDevelopAdjustImage(parameter, 0); break;
                case "ResetQuickDevelopAdjustWhiteBalance": _lightroomController.QuickDevelopAdjustWhiteBalance(parameter, 0); break;
                case "SelectLeft": this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.LeftArrow, ModifierKey.Shift); break;
                case "SelectRight": this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.RightArrow, ModifierKey.Shift); break;
                case "SelectAll": this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.KeyA, ModifierKey.Command); break;
                case "SelectNone": this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.KeyD, ModifierKey.Command); break;
                case "SetColorModeHue": _lightroomController.SetColorMode(LightroomColorMode.Hue); break;
                case "SetColorModeSaturation": _lightroomController.SetColorMode(LightroomColorMode.Saturation); break;
                case "SetColorModeLuminance": _lightroomController.SetColorMode(LightroomColorMode.Luminance); break;
                case "ShowClipping": this.SendLocalizedShortcut("$$$/AgDevelop/Menu/View/ShowClipping/Key=j"); break;
                case "ToggleBeforeAfter": _lightroomController.ToggleBeforeAfter(); break;
                case "ToggleBeforeOnly": _lightroomController.ToggleBeforeOnly(); break;
                case "ToggleColorMode": _lightroomController.ToggleColorMode(); break;
                case "ToggleDevelopLibraryModules": _lightroomController.ToggleDevelopLibraryModules(); break;
                case "ToggleDevelopPrintModules": _lightroomController.ToggleDevelopPrintModules(); break;
                case "TogglePanels":
                    // On Windows one Shift+Tab is sent. On other platforms F5, F6 and F7 are sent
                    // one after another with no modifiers.
                    if (Helpers.IsWindows())
                    {
                        this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.Tab, ModifierKey.Shift);
                    } else
                    {
                        this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.F5, ModifierKey.None);
                        this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.F6, ModifierKey.None);
                        this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.F7, ModifierKey.None);
                    }
                    break;

                case "TogglePerspectiveUpright":   _lightroomController.TogglePerspectiveUpright(); break;
                case "CyclePerspectiveUpright":    _lightroomController.CyclePerspectiveUpright(); break;
                case "ToggleLensProfileCorrections": _lightroomController.ToggleLensProfileCorrections(); break;
                case "TogglePickFlag": _lightroomController.TogglePickFlag(); break;
                case "ToggleRatingMode": _lightroomController.ToggleRatingMode(); break;
                case "ToggleRejectFlag": _lightroomController.ToggleRejectFlag(); break;
                case "ToggleQuickCollection": this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.KeyB, ModifierKey.None); break;
                case "ToggleShowQuickCollection": this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.KeyB, ModifierKey.Command); break;
                case "Undo": _lightroomController.Undo(); break;
                case "ZoomIn": _lightroomController.ZoomIn(); break;
                case "ZoomInSome": _lightroomController.ZoomInSome(); break;
                case "ZoomOut": _lightroomController.ZoomOut(); break;
                case "ZoomOutSome": _lightroomController.ZoomOutSome(); break;

                // Crop tool shortcuts
                case "CycleCropGridOverlay": this.ClientApplication.SendKey('o', ModifierKey.None); break;
                case "CycleCropGridOverlayOrientation": this.ClientApplication.SendKey('o', ModifierKey.Shift); break;
                case "ResetCrop": _lightroomController.ResetCrop(); break;
                case "ResetCropAreaSize": _lightroomController.ResetCropAreaSize(); break;
                case "RotateLeft": _lightroomController.RotateLeftOrRight(true); break;
                case "RotateRight": _lightroomController.RotateLeftOrRight(false); break;
                case "SetCropAspectRatio":
                    // Expects the form "width:height". For example, "3:2" parses to 3 and 2, and
                    // anything with no colon or more than one colon is rejected.
                    var ratioStrings = parameter.Split(':');
                    // A zero second value is rejected before dividing. Parsing uses
                    // Double.TryParse's current-culture rules. On rejection the method returns at
                    // once, so ActivateLightroom is not called.
                    if (ratioStrings.Length != 2 || !Double.TryParse(ratioStrings[0], out var ratio1) || !Double.TryParse(ratioStrings[1], out var ratio2) || ratio2 == 0)
                    {
                        Tracer.Trace($"Unknown format of aspect ratio: '{parameter}'"); return;
                    }
                    // The larger value is always divided by the smaller, so orientation is
                    // dropped. Both "3:2" and "2:3" give 1.5, and "4:5" gives 1.25.
                    _lightroomController.SetCropAspectRatio(ratio1 > ratio2 ? ratio1 / ratio2 : ratio2 / ratio1);
                    break;
                case "ToggleAspectRatioLock": this.ClientApplication.SendKey('a', ModifierKey.None); break;
                case "ToggleCropAspectRatio": this.ClientApplication.SendKey('x', ModifierKey.None); break;

                // Localized adjustment brush tool adjustments
                case "ResetLocalizedAdjustments": _lightroomController.ResetLocalizedAdjustments(); break;
                // These names share one handler that strips the prefix before calling the
                // controller.
                case "ResetLocalizedBlacks":
                case "ResetLocalizedClarity":
                case "ResetLocalizedContrast":
                case "ResetLocalizedDefringe":
                case "ResetLocalizedDehaze":
                case "ResetLocalizedExposure":
                case "ResetLocalizedHighlights":
                case "ResetLocalizedLuminanceNoise":
                case "ResetLocalizedMoire":
                case "ResetLocalizedSaturation":
                case "ResetLocalizedShadows":
                case "ResetLocalizedSharpness":
                case "ResetLocalizedTemperature":
                case "ResetLocalizedTexture":
                case "ResetLocalizedTint":
                // Substring(14) removes "ResetLocalized" (5 + 9 letters). For example,
                // "ResetLocalizedBlacks" becomes "Blacks", matching what ApplyAdjustment passes
                // for "LocalizedBlacks".
                case "ResetLocalizedWhites": _lightroomController.ResetLocalizedAdjustmentValue(commandName.Substring(14)); break;

                // UI keyboard shortcuts
                case "ToggleBrushKey": this.SendLocalizedShortcut("$$$/AgDevelop/Localized/ToggleBrushKey=/"); break;
                case "ToggleZoomView": this.SendLocalizedShortcut("$$$/AgLibrary/Menu/View/ToggleZoomView/Key=z"); break;

                // Unknown names are only traced, and the application is still activated after the
                // switch.
                default: Tracer.Trace($"Unknown command '{commandName}'"); break;
            }

            this.ActivateLightroom();
        }

        /// <summary>
        /// Turns a localized shortcut entry into a keystroke. The translated text is read as
        /// modifier names and a key joined by '+'. Only one key is sent per call.
        /// </summary>
        private void SendLocalizedShortcut(String zString)
        {
            // For example, text "Command + U" splits into "Command " and " U". RemoveEmptyEntries
            // drops only empty pieces, so the spaces are handled by the Trim calls below.
            var shortcutWithKey = _lightroomLocalization.GetTranslation(zString).Split('+', StringSplitOptions.RemoveEmptyEntries);
            var modifierKey = ModifierKey.None;
            // Every piece but the last is read as a modifier, case-insensitively. Names other than
            // command, shift and option add nothing.
            for (var i = 0; i < shortcutWithKey.Length - 1; i++)
            {
                switch (shortcutWithKey[i].Trim().ToLower())
                {
                    case "command": modifierKey |= ModifierKey.Command; break;
                    case "shift": modifierKey |= ModifierKey.Shift; break;
                    case "option": modifierKey |= ModifierKey.Option; break;
                }
            }

            // The last piece is the key. In the example it trims to "U" and is sent below as 'u'
            // with the Command modifier.
            var key = shortcutWithKey[shortcutWithKey.Length - 1].Trim();
            // A single character is sent as a lower-cased character key. Longer names must be one
            // of the four arrow names, matched case-sensitively.
            if (key.Length == 1)
            {
                this.ClientApplication.SendKey(Char.ToLower(key[0]), modifierKey);

                return;
            }

            var virtualKeyCode = VirtualKeyCode.None;
            switch (key)
            {
                case "Left Arrow": virtualKeyCode = VirtualKeyCode.LeftArrow; break;
                case "Right Arrow": virtualKeyCode = VirtualKeyCode.RightArrow; break;
                case "Up Arrow": virtualKeyCode = VirtualKeyCode.UpArrow; break;
                case "Down Arrow": virtualKeyCode = VirtualKeyCode.DownArrow; break;
                // Any other multi-character key name throws, and the exception leaves the calling
                // RunCommand or ApplyAdjustment before it activates the application.
                default:
                    throw new Exception($"Unknown virtual key code '{key}'");
            }

            this.ClientApplication.SendKeyboardShortcut(virtualKeyCode, modifierKey);
        }

        /// <summary>
        /// Handles relative changes: diff carries the change from the host. For settings, diff is
        /// forwarded as is. For key-based adjustments only its sign is used, and one key press is
        /// sent per call whatever the size of diff.
        /// </summary>
        public override void ApplyAdjustment(String adjustmentName, String parameter, Int32 diff)
        {
            switch (adjustmentName)
            {
                case "ActivateCropToolByRotation": _lightroomController.SelectTool("crop"); break;   // Activate crop tool when crop rotation encoder used
                // A negative diff steps left and zero or positive steps right. For example, -3
                // sends a single Left Arrow.
                case "MoveToNextOrPreviousPhoto": this.ClientApplication.SendKeyboardShortcut(diff < 0 ? VirtualKeyCode.LeftArrow : VirtualKeyCode.RightArrow, ModifierKey.None); break;

                case "Blacks":
                case "Clarity":
                case "Contrast":
                case "Exposure":
                case "Highlights":
                case "Saturation":
                case "Shadows":
                case "Temperature":
                case "Texture":
                case "Tint":
                case "Vibrance":
                case "Whites":
                case "ParametricDarks":
                case "ParametricLights":
                case "ParametricShadows":
                case "ParametricHighlights":
                case "ParametricShadowSplit":
                case "ParametricMidtoneSplit":
                case "ParametricHighlightSplit":
                case "HueAdjustmentRed":
                case "HueAdjustmentOrange":
                case "HueAdjustmentYellow":
                case "HueAdjustmentGreen":
                case "HueAdjustmentAqua":
                case "HueAdjustmentBlue":
                case "HueAdjustmentPurple":
                case "HueAdjustmentMagenta":
                case "SaturationAdjustmentRed":
                case "SaturationAdjustmentOrange":
                case "SaturationAdjustmentYellow":
                case "SaturationAdjustmentGreen":
                case "SaturationAdjustmentAqua":
                case "SaturationAdjustmentBlue":
                case "SaturationAdjustmentPurple":
                case "SaturationAdjustmentMagenta":
                case "LuminanceAdjustmentRed":
                case "LuminanceAdjustmentOrange":
                case "LuminanceAdjustmentYellow":
                case "LuminanceAdjustmentGreen":
                case "LuminanceAdjustmentAqua":
                case "LuminanceAdjustmentBlue":
                case "LuminanceAdjustmentPurple":
                case "LuminanceAdjustmentMagenta":
                case "GrayMixerRed":
                case "GrayMixerOrange":
                case "GrayMixerYellow":
                case "GrayMixerGreen":
                case "GrayMixerAqua":
                case "GrayMixerBlue":
                case "GrayMixerPurple":
                case "GrayMixerMagenta":
                case "SplitToningShadowHue":
                case "SplitToningShadowSaturation":
                case "SplitToningHighlightHue":
                case "SplitToningHighlightSaturation":
                case "SplitToningBalance":
                case "Sharpness":
                case "SharpenRadius":
                case "SharpenDetail":
                case "SharpenEdgeMasking":
                case "LuminanceSmoothing":
                case "LuminanceNoiseReductionDetail":
                case "LuminanceNoiseReductionContrast":
                case "ColorNoiseReduction":
                case "ColorNoiseReductionDetail":
                case "ColorNoiseReductionSmoothness":
                case "Dehaze":
                case "PostCropVignetteAmount":
                case "PostCropVignetteMidpoint":
                case "PostCropVignetteFeather":
                case "PostCropVignetteRoundness":
                case "PostCropVignetteStyle":
                case "PostCropVignetteHighlightContrast":
                case "GrainAmount":
                case "GrainSize":
                case "GrainFrequency":
                case "LensProfileDistortionScale":
                case "LensProfileVignettingScale":
                case "LensManualDistortionAmount":
                case "DefringePurpleAmount":
                case "DefringePurpleHueLo":
                case "DefringePurpleHueHi":
                case "DefringeGreenAmount":
                case "DefringeGreenHueLo":
                case "DefringeGreenHueHi":
                case "PerspectiveVertical":
                case "PerspectiveHorizontal":
                case "PerspectiveRotate":
                case "PerspectiveScale":
                case "PerspectiveAspect":
                case "PerspectiveX":
                case "PerspectiveY":
                case "PerspectiveUpright":
                case "ShadowTint":
                case "RedHue":
                case "RedSaturation":
                case "GreenHue":
                case "GreenSaturation":
                case "BlueHue":
                case "BlueSaturation":
                    // The adjustment name is passed verbatim as the setting name, with diff
                    // unchanged.
                    _lightroomController.ChangeAdjustmentValue(adjustmentName, diff);
                    break;

                // The quick-develop setting comes from the parameter, and diff is forwarded
                // unchanged.
                case "QuickDevelopAdjustImage": _lightroomController.QuickDevelopAdjustImage(parameter, diff); break;
                case "QuickDevelopAdjustWhiteBalance": _lightroomController.QuickDevelopAdjustWhiteBalance(parameter, diff); break;
                // Both rotation cases call the same controller method. They differ only in the
                // second argument, 0.8 versus 0.05.
                case "RotateCropArea": _lightroomController.RotateCropArea(diff, 0.8); break;
                case "RotateCropAreaSome": _lightroomController.RotateCropArea(diff, 0.05); break;
                case "ChangeCropAreaSize": _lightroomController.ChangeCropAreaSize(diff); break;

                //-- Localized adjustment brush tool adjustments
                case "LocalizedBlacks":
                // These names share one handler that strips the prefix before calling the
                // controller.
                case "LocalizedClarity":
                case "LocalizedContrast":
                case "LocalizedDefringe":
                case "LocalizedDehaze":
                case "LocalizedExposure":
                case "LocalizedHighlights":
                case "LocalizedLuminanceNoise":
                case "LocalizedMoire":
                case "LocalizedSaturation":
                case "LocalizedShadows":
                case "LocalizedSharpness":
                case "LocalizedTemperature":
                case "LocalizedTexture":
                case "LocalizedTint":
                // Substring(9) removes "Localized", so "LocalizedExposure" becomes "Exposure",
                // paired with diff.
                case "LocalizedWhites": _lightroomController.ChangeLocalizedAdjustmentValue(adjustmentName.Substring(9), diff); break;

                // The sign of diff picks the decrease or the increase shortcut entry. Each call
                // sends one key press through the localized lookup.
                case "AdjustmentBrushSize": this.SendLocalizedShortcut(diff < 0 ? "$$$/AgDevelop/Localized/BrushDecreaseKey=[" : "$$$/AgDevelop/Localized/BrushIncreaseKey=]"); break;
                case "AdjustmentBrushFeatherSize": this.SendLocalizedShortcut(diff < 0 ? "$$$/AgDevelop/Localized/BrushDecreaseKeyShifted={" : "$$$/AgDevelop/Localized/BrushIncreaseKeyShifted=}"); break;
                case "MoveLeftRight": this.ClientApplication.SendKeyboardShortcut(diff < 0 ? VirtualKeyCode.LeftArrow : VirtualKeyCode.RightArrow, ModifierKey.None); break;
                case "MoveUpDown": this.ClientApplication.SendKeyboardShortcut(diff < 0 ? VirtualKeyCode.UpArrow : VirtualKeyCode.DownArrow, ModifierKey.None); break;
                // Negative sends the keypad minus key, and zero or positive sends keypad plus.
                case "ChangeThumbnailSize": this.ClientApplication.SendKeyboardShortcut(diff < 0 ? VirtualKeyCode.NumberSubtract : VirtualKeyCode.NumberAdd, ModifierKey.None); break;
                // As in RunCommand, an unknown name is traced and the application is still
                // activated below.
                default: Tracer.Trace($"Unknown adjustment '{adjustmentName}'"); break;
            }

            // Runs after every completed adjustment so the next key press lands in the controlled
            // application.
            this.ActivateLightroom();
        }

        /// <summary>
        /// Activates the client application only when it is running and not already active, so no
        /// activation call is made when it is stopped or already in front.
        /// </summary>
        private void ActivateLightroom()
        {
            if (this.ClientApplication.IsRunning() && !this.ClientApplication.IsActive())
            {
                this.ClientApplication.Activate();
            }
        }

        /// <summary>
        /// Action names are matched lower-case. The lists come from the controller, and unknown
        /// names return null after a trace.
        /// </summary>
        public override PluginActionParameter[] GetActionParameterValues(String actionName)
        {
            switch (actionName.ToLower())
            {
                case "activatedeveloptool": return _lightroomController.GetTools();
                case "applydeveloppreset": return _lightroomController.GetDevelopPresets();
                case "exportwithpreset": return _lightroomController.GetExportPresets();
                case "setcropaspectratio": return _lightroomController.GetCropAspectRatios();
                case "flagfilter": return _lightroomController.GetFlagFilters();
                default: Tracer.Trace($"Unknown command '{actionName}'"); return null;
            }
        }

        /// <summary>
        /// Falls back to building a develop-preset parameter only when the base lookup finds
        /// nothing and the action is ApplyDevelopPreset, compared without regard to case. Any other
        /// null result is returned unchanged.
        /// </summary>
        public override PluginActionParameter GetActionParameterValue(String actionName, String parameterValue)
        {
            var pluginActionParameter = base.GetActionParameterValue(actionName, parameterValue);
            if (pluginActionParameter == null && actionName.EqualsNoCase("ApplyDevelopPreset"))
            {
                // Looks for the first '|'. An index of 0, meaning a leading '|', or -1, meaning
                // none, leaves the result null.
                var commaIndex = parameterValue.IndexOf('|');
                if (commaIndex > 0)
                {
                    // For example, "Group|Name" is passed as the whole value "Group|Name", then
                    // "Name" (the text after the first '|'), then "Group" (the text before it).
                    pluginActionParameter = new PluginActionParameter(parameterValue, parameterValue.Substring(commaIndex + 1), parameterValue.Substring(0, commaIndex));
                }
            }

            return pluginActionParameter;
        }

        /// <summary>
        /// Starts a background named-pipe server that runs scripts through the controller, on
        /// Windows only. It is called from OnLightroomConnected, so each connect calls it again.
        /// </summary>
        private void StartPipeline()
        {
            if (!Helpers.IsWindows())
            {
                // On other platforms no pipe is started.
                return;
            }

            try
            {
                // The server runs inside a task so the Connected handler returns at once. The
                // catch below covers only the StartNew call.
                Task.Factory.StartNew(() =>
                {
                    // Each request is a command string. The reply is written to writer: one line
                    // for IDs "77" and "78", and nothing for any other ID.
                    new NamedPipeServer("RalvivioLightroomNamedPipeServer").Run((command, reader, writer) =>
                    {
                        // At least three characters are needed: a two-character ID plus some text.
                        // For example, "78 return 1" gives ID "78" and text "return 1".
                        if (command.Length < 3)
                        {
                            Tracer.Warning($"Invalid command '{command}'");
                            return;
                        }

                        var commandId = command.Substring(0, 2);
                        // The text is trimmed, so one or more spaces between the ID and the script
                        // are accepted.
                        var commandText = command.Substring(2).Trim();
                        Tracer.Trace($"Command ID '{commandId}'");
                        switch (commandId)
                        {
                            case "77":
                                // The script runs without waiting for a result, and an empty line
                                // is written so the client gets a reply.
                                _lightroomController.SendScript(CommandUnescapeString(commandText));
                                writer.WriteLine("");
                                break;
                            case "78":
                                // Runs the script with true as the second argument and writes the
                                // escaped response, which stays on one line.
                                var response = _lightroomController.SendScript(CommandUnescapeString(commandText), true);
                                writer.WriteLine(ResponseEscapeString(response) ?? "");
                                break;
                        }
                    });
                });
            }
            catch (Exception exception)
            {
                Tracer.Trace("Error starting LR pipeline", exception);
            }
        }

        /// <summary>
        /// Flattens a response onto one line for the pipe. Backslashes are doubled first so the
        /// backslashes added for line breaks aren't doubled again. For example, a\b, CRLF, c
        /// becomes a\\b\nc with a literal backslash-n.
        /// </summary>
        static internal String ResponseEscapeString(String message)
        {
            message = message.Trim().Replace("\\", "\\\\");
            // CRLF and lone CR are turned into LF first, so every line break style ends up as the
            // same two characters.
            message = message.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\\n");

            return message;
        }

        /// <summary>
        /// Reverses the pipe escaping in one regex pass. \\ becomes one backslash and \n becomes a
        /// line break, and any other backslash sequence is left as is.
        /// </summary>
        static internal String CommandUnescapeString(String message)
        {
            // The single pass keeps pairs apart: \\n (two backslashes, then n) becomes one
            // backslash followed by the letter n, not a backslash and a line break.
            message = Regex.Replace(message, @"\\(\\|n)", m => m.Groups[1].Value == "n" ? "\n" : "\\");

            return message;
        }

        /// <summary>
        /// Maps each embedded resource folder name to the folder it is installed into under the
        /// user and camera raw settings directories. Install uses the default set, and both
        /// uninstall methods pass true.
        /// </summary>
        private Dictionary<String, String> GetDirectories(Boolean addOldFolders = false)
        {
            var directories = new Dictionary<String, String>();

            var userDirectory = LightroomHelpers.GetUserDirectory();
            directories.Add("Zalbevan.Payload.ralvivio.lrplugin", Path.Combine(userDirectory, "Modules", "ralvivio.lrplugin"));

            var cameraRawSettingsDirectory = LightroomHelpers.GetCameraRawSettingsDirectory();
            directories.Add("Zalbevan.Payload.develop.presets.ZalbevanJaneDoe", Path.Combine(cameraRawSettingsDirectory, "Zalbevan - Jane Doe"));
            directories.Add("Zalbevan.Payload.develop.presets.ZalbevanJohnRoe", Path.Combine(cameraRawSettingsDirectory, "Zalbevan - John Roe"));

            directories.Add("Zalbevan.Payload.export.presets.Zalbevan", Path.Combine(userDirectory, "Export Presets", "Zalbevan Exports"));
            // Adds one more export-presets folder, keyed "OldExportPresets_Zalbevan". It is only
            // ever deleted, never installed.
            if (addOldFolders)
            {
                directories.Add("OldExportPresets_Zalbevan", Path.Combine(userDirectory, "Export Presets", "Zalbevan"));
            }

            return directories;
        }

        /// <summary>
        /// Copies each resource folder from GetDirectories into its destination, creating the
        /// destination if needed. Any exception stops the loop and returns false, and files already
        /// extracted stay in place.
        /// </summary>
        public override Boolean Install()
        {
            try
            {
                foreach (var pair in this.GetDirectories())
                {
                    var resourceDirectory = pair.Key;
                    var destinationDirectory = pair.Value;
                    Tracer.Trace($"Installing '{resourceDirectory}'");

                    if (!Directory.Exists(destinationDirectory))
                    {
                        Tracer.Trace($"Creating directory '{destinationDirectory}'");
                        Directory.CreateDirectory(destinationDirectory);
                    }

                    // Resource names start with the folder key. Skipping its length plus one more
                    // character removes the key and the separator after it, leaving the path
                    // relative to the destination.
                    var index = resourceDirectory.Length + 1;
                    foreach (var resourceName in this.Assembly.GetFilesInFolder(resourceDirectory))
                    {
                        var subFolder = resourceName.Substring(index);

                        // Xattr on MacOS really doesn't like our zip, do not override files
                        if (Helpers.IsMacintosh() && File.Exists(Path.Combine(destinationDirectory, "~" + subFolder)))
                        {
                            // On macOS a file is skipped when a "~"-prefixed sibling of the same
                            // relative path already exists in the destination.
                            continue;
                        }

                        var destinationFile = Path.Combine(destinationDirectory, subFolder);
                        // Each resource is extracted to the destination folder under its relative
                        // path.
                        this.Assembly.ExtractFile(resourceName, destinationFile);
                    }

                    Tracer.Trace("Installed");
                }

                // True only after every folder has been processed without an exception.
                return true;
            }
            catch (Exception e)
            {
                Tracer.Trace("Cannot install plugin", e);

                return false;
            }
        }

        public override Boolean Uninstall()
        {
            try
            {
                // Port files are deleted before any folder is removed.
                LightroomConnection.DeletePortFiles();

                // Includes the extra export-presets folder, and each existing folder is deleted
                // recursively.
                foreach (var pair in this.GetDirectories(true))
                {
                    var resourceDirectory = pair.Key;
                    var destinationDirectory = pair.Value;
                    Tracer.Trace($"Uninstalling '{resourceDirectory}'");

                    if (Directory.Exists(destinationDirectory))
                    {
                        Tracer.Trace($"Deleting directory '{destinationDirectory}'");
                        Directory.Delete(destinationDirectory, true);
                    }

                    Tracer.Trace("Uninstalled");
                }
            }
            catch (Exception e)
            {
                // An exception stops the remaining deletions and is only traced. The method still
                // returns true.
                Tracer.Trace("Cannot uninstall plugin", e);
            }

            return true;
        }

        /// <summary>
        /// Same steps and results as Uninstall: port files are deleted, then every folder from
        /// GetDirectories(true), and it returns true even after an exception.
        /// </summary>
        public override Boolean UninstallAdmin()
        {
            try
            {
                LightroomConnection.DeletePortFiles();

                foreach (var pair in this.GetDirectories(true))
                {
                    var resourceDirectory = pair.Key;
                    var destinationDirectory = pair.Value;
                    Tracer.Trace($"Uninstalling '{resourceDirectory}'");

                    if (Directory.Exists(destinationDirectory))
                    {
                        Tracer.Trace($"Deleting directory '{destinationDirectory}'");
                        Directory.Delete(destinationDirectory, true);
                    }

                    Tracer.Trace("Uninstalled");
                }
            }
            catch (Exception e)
            {
                Tracer.Trace("Cannot uninstall plugin", e);
            }

            return true;
        }
    }
}
