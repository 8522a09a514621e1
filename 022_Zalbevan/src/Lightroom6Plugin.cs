/*
 * Bridges the host's plugin framework to a photo-editing client application, using a controller
 * object and synthesized keyboard shortcuts. The constructor subscribes to controller events, and
 * Load connects the controller. The Connected handler then syncs the current mode, sets the UI
 * language used to translate shortcuts and, on Windows, starts a named-pipe server that relays
 * scripts to the controller. RunCommand and ApplyAdjustment map each name to a controller call or
 * a key press, then bring the client to the foreground. Install and Uninstall copy or delete the
 * bundled payload folders listed by GetDirectories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Zalbevan;

namespace Zalbevan
{
	public class Lightroom6Plugin : Plugin
	{
		/// <summary>
		/// Captures the Lr controller instance.
		/// </summary>
		private LightroomController _lightroomController = new LightroomController();

		/// <summary>
		/// Turns localization keys into shortcut text for SendLocalizedShortcut. Its language is
		/// set from the controller's UI language each time the controller reports a connection.
		/// </summary>
		private Lightroom6Localization _lightroomLocalization = new Lightroom6Localization();

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="Lightroom6Plugin"/> class.
		/// </summary>
		public Lightroom6Plugin()
		{
			// All four handlers are attached here, before Load calls Connect, so the first
			// Connected event already reaches OnLightroomConnected.
			_lightroomController.Connected += OnLightroomConnected;
			_lightroomController.ModuleChanged += OnLightroomModuleChanged;
			_lightroomController.DevelopToolChanged += OnLightroomDevelopToolChanged;
			_lightroomController.EventRaised += OnLightroomControllerEventRaised;
		}

		#endregion

		#region Public methods		

		public override Boolean CanLoad()
		{
			// Local helper that logs the message and returns false when the condition holds. This
			// lets the two checks below chain with &&.
			Boolean NoLoadIf(Boolean conditionNotToLoad, String message)
			{
				if (conditionNotToLoad)
				{
					Tracer.Warning(message);
					return false;
				}
				return true;
			}
			
			// Loads only when the version-6 application directory exists and the directory
			// reported by LightroomHelpers does not. && short-circuits, so when the first check
			// fails the second is not evaluated and only one warning is logged.
			return NoLoadIf(!Directory.Exists(Lightroom6Helpers.GetApplicationDirectory()), "Not loading LR6 plugin as LR6 is not installed")
				&& NoLoadIf(Directory.Exists(LightroomHelpers.GetApplicationDirectory()), "Not loading LR6 plugin as LR is installed");
		}

		public override void Load()
		{
			(ClientApplication as Lightroom6Application)?.TraceApplicationVersion();
			Connect();
			// Clears the controller cache whenever the client application stops, so cached
			// controller data from one run of the client is dropped before the next.
			ClientApplication.ApplicationStopped += (s, e) =>
			{
				_lightroomController.ClearCache();
			};
		}


		public override void Unload()
		{
			Disconnect();
		}

		/// <summary>
		/// Connects this instance.
		/// </summary>
		private void Connect()
		{
			// The controller receives the client application through an as-cast, which gives null
			// for any type other than Lightroom6Application.
			_lightroomController.Connect(ClientApplication as Lightroom6Application);
		}

		/// <summary>
		/// Called when [lightroom connected].
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		private void OnLightroomConnected(Object sender, EventArgs e)
		{
			// The mode is synchronised first. The language is then set so later
			// SendLocalizedShortcut calls translate against the client's UI language. Only after
			// that does the pipe server start taking script requests.
			UpdateMode();
			_lightroomLocalization.SetLanguage(_lightroomController.UiLanguage);
			StartPipeline();
			Tracer.Trace("Lightroom connected");
		}

		/// <summary>
		/// Disconnects this instance.
		/// </summary>
		private void Disconnect()
		{
			_lightroomController.Disconnect();
		}

		/// <summary>
		/// Called when [lightroom module changed].
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="LightroomModuleChangedEventArgs"/> instance containing the event data.</param>
		private void OnLightroomModuleChanged(Object sender, LightroomModuleChangedEventArgs e)
		{
			// Module and tool changes both go through UpdateMode, which decides by comparing names
			// whether anything really changed, so a repeated notification does not raise a second
			// mode change.
			UpdateMode();
		}

		/// <summary>
		/// Called when [lightroom develop tool changed].
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="LightroomDevelopToolChangedEventArgs"/> instance containing the event data.</param>
		private void OnLightroomDevelopToolChanged(Object sender, LightroomDevelopToolChangedEventArgs e)
		{
			UpdateMode();
		}

		/// <summary>
		/// Updates the current mode.
		/// </summary>
		private void UpdateMode()
		{
			// Null names become empty strings. CurrentMode?.Name is null when no mode is set, so
			// on the first call "" != null and the mode always counts as changed.
			var name = _lightroomController.ModuleName ?? "";
			var subModeName = _lightroomController.DevelopToolName ?? "";

			var isModeChanged = name != CurrentMode?.Name;
			var isSubModeChanged = subModeName != CurrentSubMode?.Name;
			if (isModeChanged || isSubModeChanged)
			{
				var mode = GetMode(name);
				var subMode = GetSubMode(name, subModeName);

				OnModeChanged(mode, subMode);

				// The bezel is shown only when the tool changed inside the same module. Example:
				// the module stays develop while the tool goes from crop to loupe, so
				// "<DisplayName> activated" is shown. A module switch, or an empty display name,
				// shows nothing.
				if (!isModeChanged && isSubModeChanged)
				{
					var displayName = CurrentSubMode?.DisplayName;
					if (!String.IsNullOrEmpty(displayName))
					{
						_lightroomController.ShowBezel(displayName + " activated", 2);
					}
				}
			}
		}

		/// <summary>
		/// Sets the current plugin mode.
		/// </summary>
		/// <param name="modeName">Name of the mode.</param>
		public override void SetCurrentMode(String modeName)
		{
			// Module names are tried first through HasName, and SwitchToModule receives modeName
			// exactly as the caller passed it.
			foreach (PluginMode mode in Modes)
			{
				if (mode.HasName(modeName))
				{
					_lightroomController.SwitchToModule(modeName);
					return;
				}
			}
			// With no module match, the name is looked up as a sub-mode of the develop mode and,
			// if found, selected as a tool. Any other name is only logged.
			PluginMode developMode = Modes.ByName("develop");
			if (developMode.GetSubMode(modeName)!= null)
			{
				_lightroomController.SelectTool(modeName);
				return;
			}

			Tracer.Warning("Unsupported mode '" + modeName + "'");
		}

		/// <summary>
		/// Called when [lightroom controller event raised].
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="LightroomEventEventArgs"/> instance containing the event data.</param>
		private void OnLightroomControllerEventRaised(Object sender, LightroomEventEventArgs e)
		{
			// Event names are lowercased before matching, so case is ignored. Names other than
			// these two are dropped without a trace.
			switch (e.EventName.ToLower())
			{
				case "configurezalbevan":
					NativeGui.OpenConfigurationWindow();
					break;
				case "cleardeveloppresets":
					_lightroomController.ClearDevelopPresets();
					break;
			}

		}

		/// <summary>
		/// Runs the command.
		/// </summary>
		/// <param name="commandName">The name of the command.</param>
		/// <param name="parameter">The command parameter.</param>
		public override void RunCommand(String commandName, String parameter)
		{
			// Command names match case-sensitively. After the switch, ActivateLightroom runs for
			// every command, unknown ones included, except a malformed SetCropAspectRatio, which
			// returns early.
			switch (commandName)
			{
			
				case "ActivateDevelopTool":
					_lightroomController.SelectTool(parameter);
					break;

				case "ActivateCropTool":
					_lightroomController.SelectTool("crop");
					break;

				case "DeactivateDevelopTool":
					_lightroomController.SelectTool("loupe");
					break;


				case "ApplyDevelopPreset":
					_lightroomController.ApplyDevelopPreset(parameter);
					break;

				case "AutoSettings":
					// Keys of this "$$$/..." form are passed to SendLocalizedShortcut, which
					// translates them into key text for the current UI language before pressing
					// it.
					SendLocalizedShortcut("$$$/AgDevelopShortcuts/Auto_Tone/Key=Command + U");
					break;

				case "ClearRating":
					_lightroomController.ClearRating();
					break;

				case "CopyDevelopSettings":
					_lightroomController.CopyDevelopSettings();
					break;

				case "CreateVirtualCopies":
					_lightroomController.CreateVirtualCopies();
					break;

				case "CycleInfoDisplay":
					if (_lightroomController.IsDevelopModule())
					{
						SendLocalizedShortcut("$$$/AgDevelopShortcuts/Cycle_Info_Overlay/Key=I");
					}
					else
					{
						ClientApplication.SendKeyboardShortcut(VirtualKeyCode.KeyI, ModifierKey.None);
						ClientApplication.SendKeyboardShortcut(VirtualKeyCode.KeyX, ModifierKey.Command | ModifierKey.Shift);
					}
					break;

				case "EditInPhotoshop":
					SendLocalizedShortcut("$$$/AgDevelopShortcuts/Edit_in_Photoshop/Key=Command + E");
					break;

				case "ExportWithPreset":
					_lightroomController.ApplyExportPreset(parameter);
					break;

				case "ExportWithPrevious":
					ClientApplication.SendKeyboardShortcut(VirtualKeyCode.KeyE, ModifierKey.Command | ModifierKey.Shift | ModifierKey.Option);
					break;

				case "FlagFilter":
					_lightroomController.FlagFilter(parameter);
					break;

				case "FullScreen":
					SendLocalizedShortcut("$$$/AgDevelopShortcuts/Full_screen_modes/Key=F");
					break;

				case "MoveLeft":
					ClientApplication.SendKeyboardShortcut(VirtualKeyCode.ArrowLeft, ModifierKey.None);
					break;

				case "MoveRight":
					ClientApplication.SendKeyboardShortcut(VirtualKeyCode.ArrowRight, ModifierKey.None);
					break;

				case "MoveUp":
					ClientApplication.SendKeyboardShortcut(VirtualKeyCode.ArrowUp, ModifierKey.None);
					break;

				case "MoveDown":
					ClientApplication.SendKeyboardShortcut(VirtualKeyCode.ArrowDown, ModifierKey.None);
					break;

				case "OpenConfigurationWindow":
					NativeGui.OpenConfigurationWindow();
					break;

				case "OpenExportDialog":
					ClientApplication.SendKeyboardShortcut(VirtualKeyCode.KeyE, ModifierKey.Command | ModifierKey.Shift);
					break;

				case "PasteDevelopSettings":
					_lightroomController.PasteDevelopSettings();
					break;

				case "Print":
					ClientApplication.SendKeyboardShortcut(VirtualKeyCode.Key6, ModifierKey.Command | ModifierKey.Option);
					ClientApplication.SendKeyboardShortcut(VirtualKeyCode.KeyP, ModifierKey.Command | ModifierKey.Option);
					break;

				case "Rating1":
				case "Rating2":
				case "Rating3":
				case "Rating4":
				case "Rating5":
					// Passes the last character of the command name as a char, for example '4' for
					// "Rating4". The RatingFilter cases below use the same rule.
					_lightroomController.SetRating(commandName[commandName.Length - 1]);
					break;

				case "RatingFilter1":
				case "RatingFilter2":
				case "RatingFilter3":
				case "RatingFilter4":
				case "RatingFilter5":
					_lightroomController.RatingFilter(commandName[commandName.Length - 1]);
					break;

				case "Redo":
					_lightroomController.Redo();
					break;

				case "RemoveFlag":
					_lightroomController.RemoveFlag();
					break;

				case "ResetAllAdjustments":
					_lightroomController.ResetAllAdjustments();
					break;

				case "ResetBlacks":
				case "ResetClarity":
				case "ResetContrast":
				case "ResetExposure":
				case "ResetHighlights":
				case "ResetSaturation":
				case "ResetShadows":
				case "ResetTemperature":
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
					// Substring(5) strips "Reset", so "ResetExposure" passes "Exposure". That is
					// the same name ApplyAdjustment hands to ChangeAdjustmentValue for the
					// matching adjustment.
					_lightroomController.ResetAdjustmentValue(commandName.Substring(5));
					break;

				case "ResetQuickDevelopAdjustImage":
					// The reset variants call the same quick-develop methods as ApplyAdjustment,
					// with 0 in place of diff and the parameter naming the target.
					_lightroomController.QuickDevelopAdjustImage(parameter, 0);
					break;

				case "ResetQuickDevelopAdjustWhiteBalance":
					_lightroomController.QuickDevelopAdjustWhiteBalance(parameter, 0);
					break;

				case "SelectLeft":
					ClientApplication.SendKeyboardShortcut(VirtualKeyCode.ArrowLeft, ModifierKey.Shift);
					break;

				case "SelectRight":
					ClientApplication.SendKeyboardShortcut(VirtualKeyCode.ArrowRight, ModifierKey.Shift);
					break;

				case "SelectAll":
					ClientApplication.SendKeyboardShortcut(VirtualKeyCode.KeyA, ModifierKey.Command);
					break;

				case "SelectNone":
					ClientApplication.SendKeyboardShortcut(VirtualKeyCode.KeyD, ModifierKey.Command);
					break;

				case "SetColorModeHue":
					_lightroomController.SetColorMode(LightroomColorMode.Hue, true);
					break;

				case "SetColorModeSaturation":
					_lightroomController.SetColorMode(LightroomColorMode.Saturation, true);
					break;

				case "SetColorModeLuminance":
					_lightroomController.SetColorMode(LightroomColorMode.Luminance, true);
					break;

				case "ShowClipping":
					SendLocalizedShortcut("$$$/AgDevelop/Menu/View/ShowClipping/Key=j");
					break;

				case "ToggleBeforeAfter":
					_lightroomController.ToggleBeforeAfter();
					break;

				case "ToggleBeforeOnly":
					_lightroomController.ToggleBeforeOnly();
					break;

				case "ToggleColorMode":
					_lightroomController.ToggleColorMode();
					break;

				case "ToggleDevelopLibraryModules":
					_lightroomController.ToggleDevelopLibraryModules();
					break;

				case "ToggleDevelopPrintModules":
					_lightroomController.ToggleDevelopPrintModules();
					break;

				case "TogglePanels":

					// Windows gets Shift+Tab. Every other platform gets F5, F6 and F7 pressed one
					// after another.
					if (Helpers.IsWindows())
					{
						ClientApplication.SendKeyboardShortcut(VirtualKeyCode.Tab, ModifierKey.Shift);
					}
					else //Mac
					{
						ClientApplication.SendKeyboardShortcut(VirtualKeyCode.F5, ModifierKey.None);
						ClientApplication.SendKeyboardShortcut(VirtualKeyCode.F6, ModifierKey.None);
						ClientApplication.SendKeyboardShortcut(VirtualKeyCode.F7, ModifierKey.None);
					}
					break;

				case "TogglePerspectiveUpright":
					_lightroomController.TogglePerspectiveUpright();
					break;

				case "CyclePerspectiveUpright":
					_lightroomController.CyclePerspectiveUpright();
					break;

				case "ToggleLensProfileCorrections":
					_lightroomController.ToggleLensProfileCorrections();
					break;

				case "TogglePickFlag":
					_lightroomController.TogglePickFlag();
					break;

				case "ToggleRatingMode":
					_lightroomController.ToggleRatingMode();
					break;

				case "ToggleRejectFlag":
					_lightroomController.ToggleRejectFlag();
					break;

				case "ToggleQuickCollection":
					ClientApplication.SendKeyboardShortcut(VirtualKeyCode.KeyB, ModifierKey.None);
					break;

				case "ToggleShowQuickCollection":
					ClientApplication.SendKeyboardShortcut(VirtualKeyCode.KeyB, ModifierKey.Command);
					break;

				case "Undo":
					_lightroomController.Undo();
					break;

				case "ZoomIn":
					_lightroomController.ZoomIn();
					break;

				case "ZoomInSome":
					_lightroomController.ZoomInSome();
					break;

				case "ZoomOut":
					_lightroomController.ZoomOut();
					break;

				case "ZoomOutSome":
					_lightroomController.ZoomOutSome();
					break;

				case "CycleCropGridOverlay":
					// SendKey sends a character plus modifiers, unlike SendKeyboardShortcut, which
					// takes a virtual key code.
					ClientApplication.SendKey('o', ModifierKey.None);
					break;

				case "CycleCropGridOverlayOrientation":
					ClientApplication.SendKey('o', ModifierKey.Shift);
					break;

				case "ResetCrop":
					_lightroomController.ResetCrop();
					break;

				case "ResetCropAreaSize":
					_lightroomController.ResetCropAreaSize();
					break;

				case "RotateLeft":
					_lightroomController.RotateLeftOrRight(true);
					break;

				case "RotateRight":
					_lightroomController.RotateLeftOrRight(false);
					break;

				case "SetCropAspectRatio":
					// Expects "A:B". "3:2" and "2:3" both give 3/2 = 1.5, because the larger value
					// is always divided by the smaller. "16:0", "4x3" or "1:2:3" are traced and
					// return without activating the client. Double.TryParse follows the current
					// culture's number format.
					String[] tokens = parameter.Split(':');
					if (tokens.Length != 2
						|| !Double.TryParse(tokens[0], out Double first)
						|| !Double.TryParse(tokens[1], out Double second)
						|| second == 0.0)
					{
						Tracer.Trace("Unknown format of aspect ratio: '" + parameter + "'");
						return;
					}
					_lightroomController.SetCropAspectRatio(first > second ? first / second : second / first);
					break;

				case "ToggleAspectRatioLock":
					ClientApplication.SendKey('a', ModifierKey.None);
					break;

				case "ToggleCropAspectRatio":
					ClientApplication.SendKey('x', ModifierKey.None);
					break;

				case "ResetLocalizedAdjustments":
					_lightroomController.ResetLocalizedAdjustments();
					break;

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
				case "ResetLocalizedTint":
				case "ResetLocalizedWhites":
					// Substring(14) strips "ResetLocalized", so "ResetLocalizedExposure" becomes
					// "Exposure". This matches the name ApplyAdjustment derives from
					// "LocalizedExposure".
					_lightroomController.ResetLocalizedAdjustmentValue(commandName.Substring(14));
					break;

				case "ToggleBrushKey":
					SendLocalizedShortcut("$$$/AgDevelop/Localized/ToggleBrushKey=/");
					break;

				case "ToggleZoomView":
					SendLocalizedShortcut("$$$/AgLibrary/Menu/View/ToggleZoomView/Key=z");
					break;

				default:
					Tracer.Trace("Unknown command '" + commandName + "'");
					break;
			}
			// Activation happens after the keys or controller calls have already gone out.
			ActivateLightroom();
		}

		/// <summary>
		/// Treats the translation as modifier words joined by '+', with the key last. Example:
		/// "Command + U" splits into "Command " and " U"; the first becomes ModifierKey.Command,
		/// and the trimmed "U" is sent as SendKey('u', Command).
		/// </summary>
		private void SendLocalizedShortcut(String zString)
		{
			String translation = _lightroomLocalization.GetTranslation(zString, true);
			String keyComponent;
			String[] keyComponents = translation.Split(new Char[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
			ModifierKey modifierKeys = ModifierKey.None;
			// Every component except the last is read as a modifier. Words other than command,
			// shift and option are ignored.
			for (Int32 zI = 0; zI < keyComponents.Length - 1; zI++)
			{
				switch (keyComponents[zI].Trim().ToLower())
				{
					case "command":
					modifierKeys |= ModifierKey.Command;
						break;
					case "shift":
					modifierKeys |= ModifierKey.Shift;
						break;
					case "option":
					modifierKeys |= ModifierKey.Option;
						break;
				}
			}

			keyComponent = keyComponents[keyComponents.Length - 1].Trim();
			// A one-character key is sent lowercased. A longer name must be one of the four arrow
			// names, matched case-sensitively. Otherwise the exception reaches the caller of
			// RunCommand or ApplyAdjustment, and ActivateLightroom is skipped.
			if (1 == keyComponent.Length)
			{
				ClientApplication.SendKey(Char.ToLower(keyComponent[0]), modifierKeys);
			}
			else
			{
				VirtualKeyCode? kc = null;
				switch (keyComponent)
				{
					case "Left Arrow":
						kc = VirtualKeyCode.ArrowLeft;
						break;
					case "Right Arrow":
						kc = VirtualKeyCode.ArrowRight;
						break;
					case "Up Arrow":
						kc = VirtualKeyCode.ArrowUp;
						break;
					case "Down Arrow":
						kc = VirtualKeyCode.ArrowDown;
						break;
					default:
						throw new Exception("Unknown virtual key code '" + keyComponent + "'");
				}

				ClientApplication.SendKeyboardShortcut(kc.Value, modifierKeys);
			}
		}

		/// <summary>
		/// Applies adjustment value change.
		/// </summary>
		/// <param name="adjustmentName">The adjustment name.</param>
		/// <param name="parameter">The adjustment parameter.</param>
		/// <param name="diff">The difference value.</param>
		public override void ApplyAdjustment(String adjustmentName, String parameter, Int32 diff)
		{
			// The sign of diff picks the direction in the two-way cases below. A diff of 0 takes
			// the positive branch: ArrowRight, ArrowDown, Add or the increase key.
			switch (adjustmentName)
			{
				case "ActivateCropToolByRotation":
					_lightroomController.SelectTool("crop");
					break;

				case "MoveToNextOrPreviousPhoto":
					ClientApplication.SendKeyboardShortcut(diff < 0 ? VirtualKeyCode.ArrowLeft : VirtualKeyCode.ArrowRight, ModifierKey.None);
					break;

				case "Blacks":
				case "Clarity":
				case "Contrast":
				case "Exposure":
				case "Highlights":
				case "Saturation":
				case "Shadows":
				case "Temperature":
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
					// The adjustment name is passed unchanged, together with the signed diff.
					_lightroomController.ChangeAdjustmentValue(adjustmentName, diff);
					break;

				case "QuickDevelopAdjustImage":
					_lightroomController.QuickDevelopAdjustImage(parameter, diff);
					break;

				case "QuickDevelopAdjustWhiteBalance":
					_lightroomController.QuickDevelopAdjustWhiteBalance(parameter, diff);
					break;

				case "RotateCropArea":
					// Both crop rotations use the same call. The "Some" variant passes a factor 16
					// times smaller (0.05 against 0.8).
					_lightroomController.RotateCropArea(diff, 0.8);
					break;

				case "RotateCropAreaSome":
					_lightroomController.RotateCropArea(diff, 0.05);
					break;

				case "ChangeCropAreaSize":
					_lightroomController.ChangeCropAreaSize(diff);
					break;

				case "LocalizedBlacks":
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
				case "LocalizedTint":
				case "LocalizedWhites":
					// Substring(9) strips "Localized", so "LocalizedTint" becomes "Tint".
					_lightroomController.ChangeLocalizedAdjustmentValue(adjustmentName.Substring(9), diff);
					break;

				case "AdjustmentBrushSize":
					// Brush size and feather each send one localized key press per call, chosen by
					// the sign of diff, whatever the size of diff.
					SendLocalizedShortcut(diff < 0 ? "$$$/AgDevelop/Localized/BrushDecreaseKey=[" : "$$$/AgDevelop/Localized/BrushIncreaseKey=]");
					break;

				case "AdjustmentBrushFeatherSize":
					SendLocalizedShortcut(diff < 0 ? "$$$/AgDevelop/Localized/BrushDecreaseKeyShifted={" : "$$$/AgDevelop/Localized/BrushIncreaseKeyShifted=}");
					break;

				case "MoveLeftRight":
					ClientApplication.SendKeyboardShortcut(diff < 0 ? VirtualKeyCode.ArrowLeft : VirtualKeyCode.ArrowRight, ModifierKey.None);
					break;

				case "MoveUpDown":
					ClientApplication.SendKeyboardShortcut(diff < 0 ? VirtualKeyCode.ArrowUp : VirtualKeyCode.ArrowDown, ModifierKey.None);
					break;

				case "ChangeThumbnailSize":
					ClientApplication.SendKeyboardShortcut(diff < 0 ? VirtualKeyCode.Subtract : VirtualKeyCode.Add, ModifierKey.None);
					break;

				default:
					Tracer.Trace("Unknown adjustment '" + adjustmentName + "'");
					break;
			}
			// As in RunCommand, activation follows every adjustment, unknown names included.
			ActivateLightroom();

		}

		private void ActivateLightroom()
		{		
			// Activate is called only when the client is running and not already active, so
			// repeated commands do not re-activate a window already in front.
			if (ClientApplication.IsRunning() && !ClientApplication.IsActive())
			{
				ClientApplication.Activate();
			}
		}

		/// <summary>
		/// Gets the list of action parameters.
		/// </summary>
		/// <param name="actionName">The action name.</param>
		/// <returns>The list of parameter values for particular action.</returns>
		public override PluginActionParameter[] GetActionParameterValues(String actionName)
		{
			// Action names are lowercased, so matching ignores case, unlike RunCommand. An unknown
			// name is traced and gets null.
			switch (actionName.ToLower())
			{
				case "activatedeveloptool":
					return _lightroomController.GetTools();

				case "applydeveloppreset":
					return _lightroomController.GetDevelopPresets();

				case "exportwithpreset":
					return _lightroomController.GetExportPresets();

				case "setcropaspectratio":
					return _lightroomController.GetCropAspectRatios();

				case "flagfilter":
					return _lightroomController.GetFlagFilters();

				default:
					Tracer.Trace("Unknown command '" + actionName + "'");
					return null;
			}
		}


		/// <summary>
		/// Gets the action parameter value for develop presets.
		/// </summary>
		/// <param name="actionName">The action name.</param>
		/// <param name="parameterValue">The parameter value.</param>
		/// <returns>Instance of PluginActionParameter</returns>
		public override PluginActionParameter GetActionParameterValue(String actionName, String parameterValue)
		{
			// The base lookup runs first. The raw value is parsed only when that lookup misses for
			// ApplyDevelopPreset.
			var par = base.GetActionParameterValue(actionName, parameterValue);
			if (par == null && actionName.EqualsNoCase("ApplyDevelopPreset"))
			{
				// Example: "Portraits|Soft" gives sep = 9, and the parameter is built from the
				// full value, "Soft" (after the bar) and "Portraits" (before it). Since sep must
				// be above 0, a value without '|' or starting with '|' returns the base result,
				// null.
				var sep = parameterValue.IndexOf('|');
				if (sep > 0)
				{						
					return new PluginActionParameter(parameterValue, parameterValue.Substring(sep + 1), parameterValue.Substring(0, sep));
				}
			}
			return par;
		}



		/// <summary>
		/// Maps embedded payload folder keys to target directories under the user directory, and
		/// both Install and Uninstall walk this map. Keys must be unique because Dictionary.Add
		/// throws on a duplicate. addOldFolders adds one extra export folder, which only Uninstall
		/// requests, so it is deleted but never installed into.
		/// </summary>
		private Dictionary<String, String> GetDirectories(Boolean addOldFolders = false)
		{
			var res = new Dictionary<String, String>();
			var lrUserDirectory = Lightroom6Helpers.GetUserDirectory();
			res.Add(
				"Zalbevan.Payload.ralvivio.lrplugin",
				Path.Combine(lrUserDirectory, "Modules", "ralvivio.lr6.lrplugin"));
			String pathToBwPackage = Path.Combine(lrUserDirectory, "Develop Presets");
			res.Add(
				"Zalbevan.Payload.develop.presets.BlackAndWhite2017",
				Path.Combine(pathToBwPackage, "Zalbevan BW Toning Set 2017"));
			res.Add(
				"Zalbevan.Payload.develop.presets.Color2017",
				Path.Combine(pathToBwPackage, "Zalbevan Color Toning Set 2017"));
			res.Add(
				"Zalbevan.Payload.develop.presets.OldSchool2017",
				Path.Combine(pathToBwPackage, "Zalbevan Old School Colorization 2017"));
			res.Add(
				"Zalbevan.Payload.export.presets.Zalbevan",
				Path.Combine(lrUserDirectory, "Export Presets", "Zalbevan Exports"));
			if (addOldFolders)
			{
				res.Add(
					"OldExportPresets_Zalbevan",
					Path.Combine(lrUserDirectory, "Export Presets", "Zalbevan"));
			}
			return res;
		}


		/// <summary>
		/// Installs this instance.
		/// </summary>
		public override Boolean Install()
		{
			try
			{
				// A missing application directory counts as success: the method returns true
				// without copying anything.
				if (!Directory.Exists(Lightroom6Helpers.GetApplicationDirectory()))
				{
					Tracer.Warning("Not installing LR6 plugin as LR6 is not installed");
					return true;
				}

				foreach (var directoryEntry in GetDirectories())
				{
					var str = directoryEntry.Key;
					var str2 = directoryEntry.Value;
					Tracer.Trace("Installing '" + str + "'");
					if (!Directory.Exists(str2))
					{
						Tracer.Trace("Creating directory '" + str2 + "'");
						Directory.CreateDirectory(str2);
					}
					// Each resource name loses the key plus the one character after it. For
					// example, with key "K", the name "K.Preset.lrtemplate" yields
					// "Preset.lrtemplate".
					var length = str.Length + 1;
					foreach (var str3 in base.Assembly.GetFilesInFolder(str))
					{
						var fileName = str3.Substring(length);
						var file = Path.Combine(str2, fileName);
						var fileDisabled = Path.Combine(str2, "~" + fileName);
						var fileDisabledAndExported = Path.Combine(str2, "~~" + fileName);

						// A file is skipped when it exists under its own name or with a "~" or
						// "~~" prefix, so existing files are never overwritten and no second copy
						// joins a prefixed one.
						if (File.Exists(file) || File.Exists(fileDisabled) || File.Exists(fileDisabledAndExported))
						{
							Tracer.Trace("Preset already installed: '" + fileName + "'");
							continue;
						}
						base.Assembly.ExtractFile(str3, file);
					}
					Tracer.Trace("Installed");
				}
				return true;
			}
			catch (Exception exception)
			{
				Tracer.Trace("Cannot install plugin", exception);
				// Any exception, from directory creation or extraction alike, ends the whole
				// install with false, and folders already processed are left in place.
				return false;
			}
		}

		/// <summary>
		/// Uninstalls this instance.
		/// </summary>
		public override Boolean Uninstall()
		{
			try
			{
				// Port files go first, then each directory. A single try covers the whole
				// sequence, so an exception stops the remaining deletions, yet the method still
				// returns true.
				Lightroom6Connection.DeletePortFiles();

				foreach(var directory in GetDirectories(true))
				{
					var name = directory.Key;
					var pathToDelete = directory.Value;
					Tracer.Trace("Uninstalling '" + name + "'");
					if (Directory.Exists(pathToDelete))
					{
						Tracer.Trace("Deleting directory '" + pathToDelete + "'");
						// The recursive delete removes everything in the folder, including files
						// that did not come from the payload.
						Directory.Delete(pathToDelete, true);
					}
					Tracer.Trace("Uninstalled");
				}
			}
			catch (Exception exception)
			{
				Tracer.Trace("Cannot uninstall plugin", exception);
			}
			return true;
		}
		#endregion

		#region Private methods
		/// <summary>
		/// Starts named pipe communication with Lr plugin
		/// </summary>
		private void StartPipeline()
		{
			// The pipe server runs only on Windows; other platforms return at once.
			if (!Helpers.IsWindows())
			{
				return;
			}

			try
			{
				// StartNew returns right away while Run occupies the task. The surrounding catch
				// therefore sees only failures to start the task, not exceptions thrown inside the
				// server.
				Task.Factory.StartNew(() =>
				{

					new NamedPipeServer("RalvivioLightroomNamedPipeServer").Run((command, reader, writer) =>
					{
						// A request is a two-character id followed by the script text, which is
						// trimmed. For example, "78return 1" gives id "78" and text "return 1".
						// Requests under three characters are rejected without a reply.
						if (command.Length < 3)
						{
							Tracer.Warning("Invalid command '" + command + "'");
							return;
						}
						var commandId = command.Substring(0, 2);
						var text = command.Substring(2).Trim();
						Tracer.Trace("Command ID '" + commandId + "'");
						switch (commandId)
						{
							// "77" sends the script with the false flag and replies with an empty
							// line. "78" uses the true flag and replies with the escaped result.
							// Both pass 5000 to SendScript. Other ids write no reply.
							case "77":
								_lightroomController.SendScript(Unescape(text), false, 5000);
								writer.WriteLine("");
								break;
							case "78":
								var result = _lightroomController.SendScript(Unescape(text), true, 5000);
								// Escaping folds the result onto a single line, so it fits one
								// WriteLine reply.
								writer.WriteLine(Escape(result) ?? "");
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
		/// Escapes the specified message.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <returns>Escaped message</returns>
		internal static String Escape(String message)
		{
			// Backslashes are doubled before newlines become "\n", so an original backslash-n in
			// the text turns into three characters (two backslashes, then n) and stays apart from
			// an escaped newline. CRLF and lone CR are both normalised to LF first. Leading and
			// trailing whitespace is trimmed and not restored by Unescape.
			message = message.Trim().Replace("\\", "\\\\");
			message = message.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\\n");
			return message;
		}

		/// <summary>
		/// Unescapes the specified message.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <returns>Unescaped message</returns>
		internal static String Unescape(String message)
		{
			// Scans left to right, replacing a backslash pair with one backslash and backslash-n
			// with a newline. The three-character text of two backslashes and n decodes to a
			// backslash plus a literal n, not a newline. Other sequences, such as backslash-t,
			// pass through unchanged.
			message = Regex.Replace(message, @"\\(\\|n)", m => m.Groups[1].Value == "n" ? "\n" : "\\");
			return message;
		}


		#endregion
	}
}
