/*
 * Drives a photo-editing host application as a plug-in. Command and adjustment actions become
 * calls on one controller object or synthetic keystrokes, the plug-in's mode follows the host's
 * module and tool, and the plug-in manages the files it installs into user folders. The
 * constructor wires the controller events before Load calls Connect, so the Connected event that
 * follows sets the mode, the language and the clipping timer. RunCommand and ApplyAdjustment each
 * end by bringing the host to the front when it runs in the background. ThreeState adjustments
 * share a one-shot timer and the name of the last such adjustment, so a zero-step re-apply follows
 * a pause in turning. Unload stops the export-preset watcher and disconnects, and exports a log
 * file when file logging is on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;

namespace Zalbevan
{
	public class LightroomPlugin : Plugin
	{
		/// <summary>
		/// The single controller that all actions go through. The Controller property returns this
		/// same instance, and the constructor subscribes to its events once.
		/// </summary>
		private LightroomController _lightroomController = new LightroomController();
		/// <summary>
		/// Holds its own language, set from the host's raw UI language code on each connect.
		/// SendLocalizedShortcut uses it to turn a shortcut description into keystrokes.
		/// </summary>
		private LightroomLocalization _lightroomLocalization = new LightroomLocalization();
		/// <summary>
		/// Null until the first connect. InitClippingTimer replaces it on every connect and
		/// disposes the old one. ApplyAdjustment uses null-conditional calls on it, so ThreeState
		/// turns made before a connect schedule no re-check.
		/// </summary>
		private System.Timers.Timer _clippingTimer = null;
		/// <summary>
		/// Name of the last ThreeState adjustment turned, without the "ThreeState_" prefix. The
		/// timer handler re-applies it with a step of zero. Null until the first such turn.
		/// </summary>
		private string _lastCalledClippingAdjustment;

		/// <summary>
		/// The adjustments that the zoom wheel's encoder runs, by zoom steps and (with Fn) linearly.
		/// </summary>
		internal const String ActionZoomStep = "ZoomStep";
		internal const String ActionZoomLinearStep = "ZoomLinearStep";

		/// <summary>
		/// Subscribing here, before Load calls Connect, lets the Connected event raised while
		/// connecting reach OnLightroomConnected.
		/// </summary>
		public LightroomPlugin()
		{
			_lightroomController.Connected += OnLightroomConnected;
			_lightroomController.ModuleChanged += OnLightroomModuleChanged;
			_lightroomController.DevelopToolChanged += OnLightroomDevelopToolChanged;
			_lightroomController.EventRaised += OnLightroomControllerEventRaised;
			_lightroomController.ActionBitmapChanged += OnActionBitmapChanged;
			_lightroomController.OnMasksChanged += OnLightroomOnMasksChanged;
			_lightroomController.OnSelectedMaskChanged += OnLightroomOnSelectedMaskChanged;
			_lightroomController.OnSelectedMaskToolChanged += OnLightroomOnSelectedMaskToolChanged;
		}

		/// <summary>
		/// Maps the host's UI language code to the culture name given to the plug-in localization,
		/// e.g. "de" becomes "de-DE" and "en" becomes "en-GB". Codes that are not listed make
		/// OnLightroomConnected fall back to the default language.
		/// </summary>
		private static readonly Dictionary<String, String> LangToCultureMap = new Dictionary<String, String>
		{
			{ "cs", "cs-CZ" },
			{ "da", "da-DK" },
			{ "de", "de-DE" },
			{ "en", "en-GB" },
			{ "es", "es-ES" },
			{ "fi", "fi-FI" },
			{ "fr", "fr-FR" },
			{ "it", "it-IT" },
			{ "ja", "ja-JP" },
			{ "ko", "ko-KR" },
			{ "nb", "nb-NO" },
			{ "nl", "nl-NL" },
			{ "pl", "pl-PL" },
			{ "pt", "pt-PT" },
			{ "ru", "ru-RU" },
			{ "zh-CN", "zh-CN" }
		};

		/// <summary>
		/// Each key is both a label for trace output and the folder prefix of the embedded files
		/// that Install extracts. Each value is the target folder on disk. The legacy
		/// develop-presets folder is added only when addOldFolders is true, so Install never writes
		/// there but Uninstall removes it.
		/// </summary>
		private Dictionary<String, String> GetDirectories(Boolean addOldFolders = false)
		{
			var directories = new Dictionary<String, String>();

			var documents = LightroomHelpers.GetUserDirectory();

			// The template, export-preset and export-location folders sit under a "Lightroom"
			// folder in the user directory returned by LightroomHelpers.
			directories.Add("Custom templates", Path.Combine(documents, "Lightroom", "Zalbevan Presets"));

			// The configuration and profile folders sit under the camera-raw settings directory
			// instead.
			var configurationDirectory = LightroomHelpers.GetCameraRawSettingsDirectory();
			directories.Add("Custom develop configurations", Path.Combine(configurationDirectory, "Zalbevan Configurations"));
			directories.Add("Custom develop profiles", Path.Combine(configurationDirectory, "Zalbevan Profiles"));

			directories.Add("Custom export presets", Path.Combine(documents, "Lightroom", "Exports"));
			directories.Add("Custom export locations", Path.Combine(documents, "Lightroom", "Export Locations"));

			if (addOldFolders)
			{
				directories.Add("Custom develop presets", Path.Combine(documents, "Lightroom", "Develop Presets"));
			}

			return directories;
		}

		/// <summary>
		/// Extracts every embedded file under each prefix into that prefix's folder and creates
		/// missing folders. The first exception stops all remaining work and returns false; files
		/// already written stay in place.
		/// </summary>
		public override Boolean Install()
		{
			try
			{
				var directories = GetDirectories(false);

				foreach (var directoryPair in directories)
				{
					var prefix = directoryPair.Key;

					var directory = directoryPair.Value;

					// Trace output uses the dictionary key, not the path.
					Tracer.Trace($"Copying {prefix}...");

					if (!Directory.Exists(directory))
					{
						Tracer.Trace($"Creating {directory}...");
						Directory.CreateDirectory(directory);
					}

					// The extra 1 also strips the separator after the prefix. For "Custom
					// templates" (16 characters) the first 17 characters of each resource name are
					// removed, which leaves the file name relative to that folder.
					var prefixLength = prefix.Length + 1;

					var files = this.Assembly.GetFilesInFolder(prefix);

					foreach (var file in files)
					{
						var filename = file.Substring(prefixLength);

						// On macOS a file is skipped when an entry named "._" plus the file name
						// already exists in the target folder. In every other case, on every
						// platform, the file is extracted.
						var isMacintosh = Helpers.IsMacintosh();

						if (isMacintosh)
						{
							var targetFilename = Path.Combine(directory, $"._{filename}");
							var fileExists = File.Exists(targetFilename);
							if (fileExists)
							{
								continue;
							}
						}

						var destinationName = Path.Combine(directory, filename);
						// The resource name keeps its prefix, while the destination uses the
						// stripped name joined to the folder.
						this.Assembly.ExtractFile(file, destinationName);
					}

					Tracer.Trace("Files successfully extracted");
				}

				return true;
			}
			catch (Exception exception)
			{
				Tracer.Trace("Install() failed", exception);
				return false;
			}
		}

		/// <summary>
		/// Removes the port files, then recursively deletes each folder from GetDirectories(true),
		/// the legacy folder included. An exception stops the loop and is only traced, and the
		/// method returns true either way.
		/// </summary>
		public override Boolean Uninstall()
		{
			try
			{
				LightroomConnection.DeletePortFiles();

				var directories = GetDirectories(true);

				foreach (var directoryPair in directories)
				{
					var prefix = directoryPair.Key;
					var directory = directoryPair.Value;

					Tracer.Trace($"Deleting {prefix}...");

					var directoryContained = Directory.Exists(directory);

					if (directoryContained)
					{
						Tracer.Trace($"Removing {directory}...");
						// The delete is recursive, so it removes files the user added to these
						// folders as well as those Install extracted.
						Directory.Delete(directory, true);
					}

					Tracer.Trace("Files successfully deleted");
				}
			}
			catch (Exception e)
			{
				Tracer.Trace("Uninstall() failed", e);
			}

			return true;
		}

		/// <summary>
		/// Runs the same steps as Uninstall, writes the same trace text and also returns true
		/// whatever happens.
		/// </summary>
		public override Boolean UninstallAdmin()
		{
			try
			{
				LightroomConnection.DeletePortFiles();

				var directories = GetDirectories(true);

				foreach (var directoryPair in directories)
				{
					var prefix = directoryPair.Key;
					var directory = directoryPair.Value;

					Tracer.Trace($"Deleting {prefix}...");

					var directoryContained = Directory.Exists(directory);

					if (directoryContained)
					{
						Tracer.Trace($"Removing {directory}...");
						Directory.Delete(directory, true);
					}

					Tracer.Trace("Files successfully deleted");
				}
			}
			catch (Exception e)
			{
				Tracer.Trace("Uninstall() failed", e);
			}

			return true;
		}

		/// <summary>
		/// Order matters here. The status reads disconnected until the Connected event reports
		/// otherwise. The installed version is queried only when the client application is a
		/// LightroomApplication. Connect runs before the stopped handler and the watcher are set
		/// up.
		/// </summary>
		public override void Load()
		{
			this.OnPluginStatusChanged(PluginStatus.Normal, string.Empty, "Disconnected from Lightroom");
			if (this.ClientApplication is LightroomApplication app)
			{
				app.GetInstalledApplicationVersion();
			}
			this.Connect();

			// Each time the host stops, the controller cache is cleared, so the next session
			// starts without it.
			this.ClientApplication.ApplicationStopped += (s, e) =>
			{
				this._lightroomController.ClearCache();
			};

			// Load starts the watcher, and both Unload and Disconnect stop it.
			_lightroomController.InitExportPresetsWatcher();

			// Icons are read from this assembly's embedded resources by full resource name, one
			// per size.
			this.Info.Icon16x16 = EmbeddedResources.ReadImage("Zalbevan.LightroomPlugin.Resources.zalbevan_lightroom_16.png");
			this.Info.Icon32x32 = EmbeddedResources.ReadImage("Zalbevan.LightroomPlugin.Resources.zalbevan_lightroom_32.png");
			this.Info.Icon48x48 = EmbeddedResources.ReadImage("Zalbevan.LightroomPlugin.Resources.zalbevan_lightroom_48.png");
			this.Info.Icon256x256 = EmbeddedResources.ReadImage("Zalbevan.LightroomPlugin.Resources.zalbevan_lightroom_256.png");
		}

		/// <summary>
		/// Stops the watcher before calling Disconnect, which stops it again and may export the log
		/// file.
		/// </summary>
		public override void Unload()
		{
			_lightroomController.StopExportPresetsWatcher();
			this.Disconnect();
		}

		/// <summary>
		/// The cast yields null when the client application is of another type, and that null is
		/// passed on to the controller.
		/// </summary>
		private void Connect()
		{
			var app = this.ClientApplication as LightroomApplication;
			this._lightroomController.Connect(app);
		}

		/// <summary>
		/// Runs on each connect in a fixed order. It sets the mode from the host's current module
		/// and tool, picks the localization culture, localizes the mask tool names and then
		/// rebuilds the clipping timer.
		/// </summary>
		private void OnLightroomConnected(Object sender, EventArgs e)
		{
			UpdateMode();

			// set culture to Lightroom UI language
			if (!LangToCultureMap.TryGetValue(this._lightroomController.UiLanguage, out var ci) || !this.Localization.SetCurrentLanguage(ci))
			{
				// Falls back when the host's code is not in the map or when SetCurrentLanguage
				// rejects the mapped culture.
				this.Localization.SetCurrentLanguage(LocalizationEngine.DefaultLanguage);
			}

			// Gets the raw host code, not the mapped culture, so shortcut translations follow the
			// host language even when the plug-in UI falls back to the default.
			this._lightroomLocalization.SetLanguage(this._lightroomController.UiLanguage);

			Tracer.Trace("OnLightroomConnected");

			OnPluginStatusChanged(PluginStatus.Normal, string.Empty, "Connected to Lightroom");

			// Runs after the language is chosen, so the mask tool names use the culture just set.
			LocalizeMasking(this.Localization);

			// The timer is created here, not in Load, so ThreeState adjustments before the first
			// connect start no re-check.
			InitClippingTimer();
		}

		private void LocalizeMasking(LocalizationEngine engine)
		{
			Controller.UpdateLocalizedMaskToolNames(engine);
		}

		/// <summary>
		/// Disconnects and stops the watcher, then traces whether file logging is on. Only when it
		/// is on does it move the host log through ExportLightroomLogs.
		/// </summary>
		private void Disconnect()
		{
			_lightroomController.Disconnect();
			_lightroomController.StopExportPresetsWatcher();
			Tracer.Trace(String.Format("Bug reporting is {0}", Tracer.IsLogFileEnabled()));

			var streamLog = Tracer.IsLogFileEnabled();
			if (!streamLog)
			{
				return;
			}

			this.ExportLightroomLogs();
		}

		/// <summary>
		/// The host sends the masks as one serialized string. The controller deserializes it and
		/// keeps the result as its current mask list.
		/// </summary>
		private void OnLightroomOnMasksChanged(Object sender, String newMasks)
		{
			_lightroomController.Masks = _lightroomController.DeserializeMasks(newMasks);
		}

		/// <summary>
		/// Only stores the id on the controller; no mode or action state is touched here.
		/// </summary>
		private void OnLightroomOnSelectedMaskChanged(Object sender, string newMaskId)
		{
			_lightroomController.SelectedMaskId = newMaskId;
		}

		private void OnLightroomOnSelectedMaskToolChanged(Object sender, String newMaskToolId)
		{
			_lightroomController.SelectedMaskToolId = newMaskToolId;
		}

		/// <summary>
		/// Module changes and tool changes both go through UpdateMode, which decides whether
		/// anything actually changed.
		/// </summary>
		private void OnLightroomModuleChanged(Object sender, LightroomModuleChangedEventArgs e)
		{
			this.UpdateMode();
		}

		private void OnLightroomDevelopToolChanged(Object sender, LightroomDevelopToolChangedEventArgs e)
		{
			this.UpdateMode();
		}

		/// <summary>
		/// Forbidden modules are ignored, so the current mode is kept.
		/// Null names become empty strings so the comparisons with the current names still work.
		/// </summary>
		private void UpdateMode()
		{
			var moduleName = this._lightroomController.ModuleName ?? "";
			var developToolName = this._lightroomController.DevelopToolName ?? "";
			if (ModeIsForbidden(moduleName))
			{
				return;
			}

			// A null current mode or submode compares unequal to every name, the empty string
			// included, so the first call after loading always switches.
			var modeChanged = moduleName != this.CurrentMode?.Name;
			var subModeChanged = developToolName != this.CurrentSubMode?.Name;
			if (!modeChanged && !subModeChanged)
			{
				return;
			}

			// Example: the module stays "develop" and the tool changes. Then modeChanged is false
			// and subModeChanged is true, OnModeChanged receives the same mode with the new
			// submode, and the bezel below shows that submode's display name.
			var mode = this.GetMode(moduleName);
			var subMode = this.GetSubMode(moduleName, developToolName);
			this.OnModeChanged(mode, subMode);

			// A bezel appears only when the tool alone changed; a module switch shows none. The
			// text is the display name plus " mode", and 2 is passed as the controller's duration
			// argument.
			if (!modeChanged && subModeChanged)
			{
				var modeName = this.CurrentSubMode?.DisplayName;
				if (!String.IsNullOrEmpty(modeName))
				{
					this._lightroomController.ShowBezel(modeName + " mode", 2);
				}
			}
		}

		/// <summary>
		/// Names are matched case-sensitively as the host reports them. Any other module, an empty
		/// name included, is allowed.
		/// </summary>
		private bool ModeIsForbidden(string modeName)
		{
			switch (modeName)
			{
				case "library":
				case "map":
				case "print":
				case "slideshow":
					return true;
			}

			return false;
		}

		/// <summary>
		/// The service path always passes fromPlugin as false.
		/// </summary>
		public override void SetCurrentMode(String modeName) => this.SetCurrentMode(modeName, false);

		/// <summary>
		/// "crop" here selects the "histogram" tool and returns false if that is already current.
		/// Other names switch modules first, then fall back to the tools under the crop mode.
		/// fromPlugin is true where the plug-in's own mask commands ask, false where the service asks.
		/// </summary>
		public Boolean SetCurrentMode(String modeName, Boolean fromPlugin)
		{
			// Lowercasing here means that HasName, SwitchToModule and SelectTool all receive the
			// lowercased name.
			modeName = modeName.ToLower();
			if (modeName.EqualsNoCase("crop"))
			{
				// Returns false when the histogram tool is already current, so a second "crop"
				// request does not reselect it.
				if (this.CurrentModeOrSubmode.HasName("histogram"))
				{
					return false;
				}

				this._lightroomController.SelectTool("histogram");
				return true;
			}

			// Modules are checked before the crop sub-modes, so a name that is both goes to
			// SwitchToModule.
			foreach (var module in this.Modes)
			{
				if (module.HasName(modeName))
				{
					this._lightroomController.SwitchToModule(modeName);
					return true;
				}
			}

			// Relies on a mode named "crop" being present in Modes; its sub-modes are the tool
			// names this branch passes to SelectTool.
			var mode = this.Modes.ByName("crop").GetSubMode(modeName);
			if (mode != null)
			{
				this._lightroomController.SelectTool(modeName);
				return true;
			}

			Tracer.Warning($"modeName '{modeName}' was not handled");
			return false;
		}

		/// <summary>
		/// Event names are compared after lowercasing, and names other than these three are
		/// ignored.
		/// </summary>
		private void OnLightroomControllerEventRaised(object sender, LightroomEventEventArgs e)
		{
			switch (e.EventName.ToLower())
			{
				case "configure" :
					this.NativeGui.OpenConfigurationWindow();
					break;
				case "clearcache" :
					this._lightroomController.ClearDevelopPresets();
					break;
				case "refreshaction" :
					this.PluginActionsChanged(true, false);
					break;
			}
		}

		/// <summary>
		/// Forwards the action name and parameter so the base class updates that action's image.
		/// </summary>
		private void OnActionBitmapChanged(object sender, ActionStateChangedEventArgs e) => base.OnActionImageChanged(e.ActionName, e.ActionParameter);

		/// <summary>
		/// Dispatches a pressed command by exact, case-sensitive name to a controller call or a
		/// keystroke, and traces unknown names. Every path except an invalid crop ratio ends with
		/// ActivateLightroom.
		/// </summary>
		public override void RunCommand(String commandName, String parameter)
		{
			switch (commandName)
			{
				case "Adjust":
					_lightroomController.SelectTool(parameter);
					break;
				case "Crop":
					_lightroomController.SelectTool("transform");
					break;
				case "CropStraighten":
					_lightroomController.SelectTool("angle");
					break;
				case "Target":
					_lightroomController.DeselectOtherPhotos();
					break;
				case "DevelopPreset":
					_lightroomController.ApplyDevelopPreset(parameter);
					break;
				case "ResetSliders":
					SendLocalizedShortcut("double click title bar");
					break;
				case "ClearFilter":
					_lightroomController.ResetFiltering();
					break;
				case "ClearRating":
					_lightroomController.ClearRating();
					break;
				case "CopyAll":
					_lightroomController.CopyDevelopSettings(false);
					break;
				case "PasteAll":
					_lightroomController.PasteDevelopSettings(false);
					break;
				case "CopyCrop":
					_lightroomController.CopyDevelopSettings(true);
					break;
				case "PasteCrop":
					_lightroomController.PasteDevelopSettings(true);
					break;
				case "CreateVirtualCopy":
					_lightroomController.CreateVirtualCopies();
					break;
				case "CreatePreset":
					// In the develop module the localized preset shortcut is sent. Elsewhere two
					// keystrokes are sent in order: comma, then Command+P.
					if (_lightroomController.IsDevelopModule())
						SendLocalizedShortcut("create preset:shift|command|n");
					else
					{
						this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.Comma, ModifierKey.None);
						this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.P, ModifierKey.Command);
					}
					break;
				case "CreateSnapshot":
					SendLocalizedShortcut("create snapshot:command|n");
					break;
				case "Export":
					_lightroomController.ApplyExportPreset(parameter);
					break;
				case "ExportFolder":
					this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.E, ModifierKey.Command | ModifierKey.Alt);
					break;
				case "Flag":
					_lightroomController.FlagFilter(parameter);
					break;
				case "KeyboardSetting":
					SendLocalizedShortcut("keyboard shortcut:command|/");
					break;
				case "PreviousImage":
					this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.LeftArrow, ModifierKey.None);
					break;
				case "NextImage":
					this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.RightArrow, ModifierKey.None);
					break;
				case "PreviousDevelopPreset":
					this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.UpArrow, ModifierKey.None);
					break;
				case "NextDevelopPreset":
					this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.DownArrow, ModifierKey.None);
					break;
				case "Plugin":
					this.NativeGui.OpenConfigurationWindow();
					break;
				case "Redo":
					this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.Y, ModifierKey.Command);
					break;
				case "SyncSettings":
					this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.S, ModifierKey.Shift);
					// Sends Shift+S and then Shift+Return, in that order.
					this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.Return, ModifierKey.Shift);
					break;
				case "SetRating1":
				case "SetRating2":
				case "SetRating3":
				case "SetRating4":
				case "SetRating5":
					// Passes the last character of the name as a char: "SetRating3" passes '3',
					// not the number 3. The color and filter groups below do the same.
					_lightroomController.SetRating(commandName[commandName.Length - 1]);
					break;
				case "SetColor1":
				case "SetColor2":
				case "SetColor3":
				case "SetColor4":
				case "SetColor5":
					_lightroomController.SetRatingStar(commandName[commandName.Length - 1]);
					break;
				case "SetColorColor1":
				case "SetColorColor2":
				case "SetColorColor3":
				case "SetColorColor4":
				case "SetColorColor5":
					_lightroomController.SetRatingColor(commandName[commandName.Length - 1]);
					break;
				case "FilterColor1":
				case "FilterColor2":
				case "FilterColor3":
				case "FilterColor4":
				case "FilterColor5":
					// The only difference between this group and the FilterColorColor group is the
					// false here against true there.
					_lightroomController.RatingFilter(commandName[commandName.Length - 1], false);
					break;
				case "FilterColorColor1":
				case "FilterColorColor2":
				case "FilterColorColor3":
				case "FilterColorColor4":
				case "FilterColorColor5":
					_lightroomController.RatingFilter(commandName[commandName.Length - 1], true);
					break;
				case "Reset":
					// "Reset", "ResetSettings" and "ResetAll" all run ResetAllAdjustments.
					this._lightroomController.ResetAllAdjustments();
					break;
				case "ResetPickFlag":
					_lightroomController.RemoveFlag();
					break;
				case "ResetSettings":
				case "ResetAll":
					this._lightroomController.ResetAllAdjustments();
					break;
				case "SetTemperatureAsShot":
					_lightroomController.QuickDevelopSetWhiteBalance("asShot");
					break;
				case "ResetTemperature":
				case "ResetTint":
				case "ResetExposure":
				case "ResetContrast":
				case "ResetHighlights2012":
				case "ResetShadows2012":
				case "ResetWhites2012":
				case "ResetBlacks2012":
				case "ResetTexture":
				case "ResetClarity2012":
				case "ResetDehaze":
				case "ResetVibrance":
				case "ResetSaturation":
				case "ResetBrightness":
				case "ResetSharpness":
				case "Resetluminance_adjustRange":
				case "Resethue_adjustRange":
				case "Resetsaturation_adjustRange":
				case "Resetparametric_darks":
				case "Resetparametric_lights":
				case "Resetparametric_shadows":
				case "Resetparametric_highlights":
				case "ResetParametricShadowSplit":
				case "ResetParametricMidtoneSplit":
				case "ResetParametricHighlightSplit":
				case "Resetlocal_blacks2012":
				case "Resetlocal_clarity2012":
				case "Resetlocal_contrast2012":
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
				case "ResetSharpenDetail":
				case "ResetSharpenEdgeMasking":
				case "ResetLuminanceSmoothing":
				case "ResetLuminanceNoiseReductionDetail":
				case "ResetLuminanceNoiseReductionContrast":
				case "ResetColorNoiseReduction":
				case "ResetColorNoiseReductionDetail":
				case "ResetColorNoiseReductionSmoothness":
				case "ResetLensProfileDistortionScale":
				case "ResetLensProfileVignettingScale":
				case "ResetLensManualDistortionAmount":
				case "ResetVignetteAmount":
				case "ResetVignetteMidpoint":
				case "ResetDefringePurpleHueLo":
				case "ResetDefringePurpleHueHi":
				case "ResetDefringeGreenHueLo":
				case "ResetDefringeGreenHueHi":
				case "ResetPerspectiveVertical":
				case "ResetPerspectiveHorizontal":
				case "ResetPerspectiveRotate":
				case "ResetPerspectiveScale":
				case "ResetPerspectiveAspect":
				case "ResetPerspectiveX":
				case "ResetPerspectiveY":
				case "ResetPostCropVignetteAmount":
				case "ResetPostCropVignetteMidpoint":
				case "ResetPostCropVignetteRoundness":
				case "ResetPostCropVignetteFeather":
				case "ResetPostCropVignetteHighlightContrast":
				case "ResetGrainAmount":
				case "ResetGrainSize":
				case "ResetGrainFrequency":
				case "ResetShadowTint":
				case "ResetRedHue":
				case "ResetRedSaturation":
				case "ResetGreenHue":
				case "ResetGreenSaturation":
				case "ResetBlueHue":
				case "ResetBlueSaturation":
				case "ResetMakeupAmount":
					// Substring(5) drops "Reset", so "ResetExposure" resets "Exposure" and
					// "Resetparametric_darks" resets "parametric_darks".
					_lightroomController.ResetAdjustmentValue(commandName.Substring(5));
					break;
				case "ResetThreeWay_Saturation_High":
				case "ResetThreeWay_Saturation_Low":
				case "ResetThreeWay_Saturation_Mid":
				case "ResetThreeWay_Luminance_High":
				case "ResetThreeWay_Luminance_Low":
				case "ResetColorGradematchingLuminance":
					// A null parameter, as in the nested calls, first switches the color-grading
					// view chosen by SetFocusOnAdjustment. "ResetThreeWay_Saturation_High" focuses
					// "ThreeWay_Saturation_High", which selects "hslMixer", and
					// "ResetColorGradematchingLuminance" selects "extended".
					if (parameter == null)
					{
						SetFocusOnAdjustment(commandName.Substring(5));
					}
					_lightroomController.ResetAdjustmentValue(commandName.Substring(5));
					break;
				case "ResetColorGrading_SaturationBlend":
				case "ResetColorGrading_LuminanceBlend":
				case "ResetColorGrading_HueBlend":
					if (parameter == null)
					{
						// The three blend names select the "global" view before the reset.
						SetFocusOnAdjustment(commandName.Substring(5));
					}
					_lightroomController.ResetAdjustmentValue(commandName.Substring(5));
					break;
				case "ResetWhiteBalance":
					if (parameter == null)
					{
						// The focus name "WhiteBalance" matches no case in SetFocusOnAdjustment,
						// so only the reset of the fixed name "temperature" has an effect. The
						// FillLight, Defringe and SharpenRadius cases below work the same way,
						// each with its own fixed name.
						SetFocusOnAdjustment(commandName.Substring(5));
					}
					_lightroomController.ResetAdjustmentValue("temperature");
					break;
				case "ResetFillLight":
					if (parameter == null)
					{
						SetFocusOnAdjustment(commandName.Substring(5));
					}
					_lightroomController.ResetAdjustmentValue("shadows");
					break;
				case "ResetDefringePurpleAmount":
					if (parameter == null)
					{
						SetFocusOnAdjustment(commandName.Substring(5));
					}
					_lightroomController.ResetAdjustmentValue("defringePurpleAmount");
					break;
				case "ResetDefringeGreenAmount":
					if (parameter == null)
					{
						SetFocusOnAdjustment(commandName.Substring(5));
					}
					_lightroomController.ResetAdjustmentValue("defringeGreenAmount");
					break;
				case "ResetSharpenRadius":
					if (parameter == null)
					{
						SetFocusOnAdjustment(commandName.Substring(5));
					}
					_lightroomController.ResetAdjustmentValue("sharpenRadius");
					break;
				case "PredefinedGrayscale1":
					// Each Predefined group reruns RunCommand with a null parameter for eight
					// colors, and every nested call also runs ActivateLightroom.
					RunCommand("ResetHueAdjustmentRed", null);
					RunCommand("ResetHueAdjustmentOrange", null);
					RunCommand("ResetHueAdjustmentYellow", null);
					RunCommand("ResetHueAdjustmentGreen", null);
					RunCommand("ResetHueAdjustmentAqua", null);
					RunCommand("ResetHueAdjustmentBlue", null);
					RunCommand("ResetHueAdjustmentPurple", null);
					RunCommand("ResetHueAdjustmentMagenta", null);
					break;
				case "PredefinedGrayscale2":
					RunCommand("ResetSaturationAdjustmentRed", null);
					RunCommand("ResetSaturationAdjustmentOrange", null);
					RunCommand("ResetSaturationAdjustmentYellow", null);
					RunCommand("ResetSaturationAdjustmentGreen", null);
					RunCommand("ResetSaturationAdjustmentAqua", null);
					RunCommand("ResetSaturationAdjustmentBlue", null);
					RunCommand("ResetSaturationAdjustmentPurple", null);
					RunCommand("ResetSaturationAdjustmentMagenta", null);
					break;
				case "PredefinedGrayscale3":
					RunCommand("ResetLuminanceAdjustmentRed", null);
					RunCommand("ResetLuminanceAdjustmentOrange", null);
					RunCommand("ResetLuminanceAdjustmentYellow", null);
					RunCommand("ResetLuminanceAdjustmentGreen", null);
					RunCommand("ResetLuminanceAdjustmentAqua", null);
					RunCommand("ResetLuminanceAdjustmentBlue", null);
					RunCommand("ResetLuminanceAdjustmentPurple", null);
					RunCommand("ResetLuminanceAdjustmentMagenta", null);
					break;
				case "PredefinedGrayscaleAll":
					// Runs the three groups in order, 24 resets in all.
					RunCommand("PredefinedGrayscale1", null);
					RunCommand("PredefinedGrayscale2", null);
					RunCommand("PredefinedGrayscale3", null);
					break;
				case "KelvinToWhiteBalanceTemperature":
					// Passes the parameter with a step of 0. In ApplyAdjustment the same name
					// calls QuickDevelopAdjustWhiteBalance with the dial step instead.
					_lightroomController.QuickDevelopAdjustImage(parameter, 0);
					break;
				case "CamerasWhiteBalanceTemperature":
					// Makes the same call as SetTemperatureAsShot.
					_lightroomController.QuickDevelopSetWhiteBalance("asShot");
					break;
				case "PrevExportFolder":
					this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.LeftArrow, ModifierKey.Alt);
					break;
				case "NextExportFolder":
					this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.RightArrow, ModifierKey.Alt);
					break;
				case "ShowGuides":
					this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.G, ModifierKey.Shift);
					break;
				case "ShowLoupeInfo":
					this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.I, ModifierKey.Shift);
					break;
				case "SwitchColorMode":
					this._lightroomController.SetColorMode(LightroomColorMode.Bw, true);
					break;
				case "SelectColorMode":
					this._lightroomController.SetColorMode(LightroomColorMode.Color, true);
					break;
				case "Profile":
					this._lightroomController.SetColorMode(LightroomColorMode.Profiles, true);
					break;
				case "DevelopKeyboardAssignmentAddition":
					SendLocalizedShortcut("show shortcut:command|/");
					break;
				case "DevelopToggleBeforeAfter":
					this._lightroomController.ToggleBeforeAfter();
					break;
				case "DevelopToggleBeforeOnly":
					this._lightroomController.ToggleBeforeOnly();
					break;
				case "DevelopToggleColorMode":
					this._lightroomController.ToggleColorMode();
					break;
				case "DevelopToggleDevelopLibraryModules":
					this._lightroomController.ToggleDevelopLibraryModules();
					break;
				case "DevelopToggleDevelopPrintModules":
					this._lightroomController.ToggleDevelopPrintModules();
					break;
				case "DevelopToggleLoupeGridView":
					this._lightroomController.ToggleLoupeGridView();
					break;
				case "DevelopPerspectiveAutoUpright":
					this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.U, ModifierKey.Alt);
					break;
				case "DevelopPerspectiveHorizontal":
					// Sends H, V and A one after another, all without modifiers.
					this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.H, ModifierKey.None);
					this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.V, ModifierKey.None);
					this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.A, ModifierKey.None);
					break;
				case "DevelopTogglePerspectiveUpright":
					this._lightroomController.TogglePerspectiveUpright();
					break;
				case "DevelopCyclePerspectiveUpright":
					this._lightroomController.CyclePerspectiveUpright();
					break;
				case "DevelopToggleLensProfileCorrections":
					this._lightroomController.ToggleLensProfileCorrections();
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
				case "DevelopCommandGroup":
					this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.F5, ModifierKey.None);
					break;
				case "DevelopCommandSaturationControls":
					this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.F5, ModifierKey.Shift);
					break;
				case "Undo":
					this._lightroomController.Undo();
					break;
				case "ZoomTo100":
					this._lightroomController.ZoomToOneToOne();
					break;
				case "ZoomToIn":
					this._lightroomController.ZoomIn();
					break;
				case "ZoomToIn2":
					this._lightroomController.ZoomInSome();
					break;
				case "ZoomToOut":
					this._lightroomController.ZoomOut();
					break;
				case "ZoomToOut2":
					this._lightroomController.ZoomOutSome();
					break;
				case "ZoomInside":
					// Both zoom cases send the same character code; ZoomOutside adds Alt.
					this.ClientApplication.SendKeyboardShortcut((Char)187, ModifierKey.None);
					break;
				case "ZoomOutside":
					this.ClientApplication.SendKeyboardShortcut((Char)187, ModifierKey.Alt);
					break;
				case "CropConstrainToWarp":
					this._lightroomController.ResetCrop();
					break;
				case "CropConstrainToWarp2":
					this._lightroomController.ResetCropAreaSize();
					break;
				case "CropRotateLeft":
					this._lightroomController.RotateLeftOrRight(true);
					break;
				case "CropRotateRight":
					this._lightroomController.RotateLeftOrRight(false);
					break;
				case "CropAspectRatios":
					// The parameter must be "width:height", with both parts parsing as nonzero
					// doubles under the current culture. Anything else is traced, and the method
					// returns without activating the host.
					string[] toks = parameter.Split(new Char[] { ':' });
					if (toks.Length != 2 || !double.TryParse(toks[0], out var aspectRatioWidth) || !double.TryParse(toks[1], out var aspectRatioHeight) || aspectRatioHeight == 0 || aspectRatioWidth == 0)
					{
						Tracer.Trace("CropAspectRatio " + parameter + " is not correct!");
						return;
					}
					// The ratio passed on is always the larger side over the smaller, so
					// orientation is dropped: "16:9" and "9:16" both give 1.777…, and "1:1" gives
					// 1.
					this._lightroomController.SetCropAspectRatio(aspectRatioWidth > aspectRatioHeight ? aspectRatioWidth / aspectRatioHeight : aspectRatioHeight / aspectRatioWidth);
					break;
				case "AppExit":
					this.ClientApplication.SendKeyboardShortcut('Q', ModifierKey.None);
					break;
				case "MaximizeLoupe":
					this.ClientApplication.SendKeyboardShortcut('\t', ModifierKey.None);
					break;
				case "ResetAllLocalizedAdjustments":
					this._lightroomController.ResetLocalizedAdjustments();
					break;
				case "ResetLocalized_adjustRange":
				case "ResetLocalized_blacks2012":
				case "ResetLocalized_clarity2012":
				case "ResetLocalized_contrast2012":
				case "ResetLocalized_dehaze":
				case "ResetLocalized_exposure":
				case "ResetLocalized_highlights2012":
				case "ResetLocalized_saturation":
				case "ResetLocalized_shadows2012":
				case "ResetLocalized_sharpness":
				case "ResetLocalized_straightenAngle":
				case "ResetLocalized_temperature":
				case "ResetLocalized_tint":
				case "ResetLocalized_vibrance":
				case "ResetLocalized_whites2012":
				case "ResetLocalized_moire":
				case "ResetLocalized_defringe":
					// Substring(15) drops "ResetLocalized_", so "ResetLocalized_exposure" resets
					// "exposure".
					this._lightroomController.ResetLocalizedAdjustmentValue(commandName.Substring(15));
					break;
				case "ToggleShadowHightlight":
					SendLocalizedShortcut("show shadow highlight:j");
					break;
				case "ToggleSplitToningLegacy":
					this._lightroomController.ToggleSplitToning();
					break;
				case "SetColorGradingView":
					this._lightroomController.SetColorGradingView(parameter);
					break;
				case "MaskSelect":
					this._lightroomController.SelectMask(parameter);
					break;
				case "MaskSelectTool":
					this._lightroomController.SelectMaskingTool(parameter);
					break;
				case "MaskInvert":
					this._lightroomController.ToggleInvertActiveMaskTool();
					break;
				case "MaskHideOverlayTool":
					this._lightroomController.ToggleHideActiveMaskTool();
					break;
				case "MaskHideOverlay":
					this._lightroomController.ToggleHideActiveMask();
					break;
				case "MaskRemoveBrushStroke":
					this._lightroomController.DeleteActiveMaskTool();
					break;
				case "MaskDeleteTool":
					this._lightroomController.DeleteActiveMaskAndSelectNext();
					break;
				case "MaskAdd":
					// Goes through the Controller property, which is the same instance as the
					// field.
					Controller.AddToCurrentMask(parameter);
					break;
				case "MaskCreateBrush":
					this._lightroomController.CreateNewMask("brush", "");
					break;
				case "MaskCreateGraduated":
					this._lightroomController.CreateNewMask("gradient", "");
					break;
				case "MaskCreateRadial":
					this._lightroomController.CreateNewMask("radialGradient", "");
					break;
				case "MaskCreateLuminance":
					// Range and AI masks first call SetCurrentMode("crop", true), which selects
					// the histogram tool unless it is already current. Brush, gradient and radial
					// masks are created without that step.
					SetCurrentMode("crop", true);
					this._lightroomController.CreateNewMask("rangeMask", "luminance");
					break;
				case "MaskCreateColor":
					SetCurrentMode("crop", true);
					this._lightroomController.CreateNewMask("rangeMask", "color");
					break;
				case "MaskCreateDepth":
					SetCurrentMode("crop", true);
					this._lightroomController.CreateNewMask("aiMask", "depth");
					break;
				case "MaskCreateSelectSubject":
					SetCurrentMode("crop", true);
					this._lightroomController.CreateNewMask("aiMask", "selectSubject");
					break;
				case "MaskCreateSelectSky":
					SetCurrentMode("crop", true);
					this._lightroomController.CreateNewMask("aiMask", "selectSky");
					break;
				case "MaskCreateSelectBackground":
					SetCurrentMode("crop", true);
					this._lightroomController.CreateNewMask("aiMask", "selectBackground");
					break;
				case "MaskCreateSelectPeople":
					SetCurrentMode("crop", true);
					this._lightroomController.CreateNewMask("aiMask", "selectPeople");
					break;
				case "MaskDelete":
					this._lightroomController.DeleteMask(parameter);
					break;
				case "MaskSubtract":
					this._lightroomController.SubstractFromCurrentMask(parameter);
					break;
				case "MaskIntersect":
					this._lightroomController.IntersectWithCurrentMask(parameter);
					break;
				case "Mask":
					this._lightroomController.SelectTool("crop");
					break;
				case "Snapshots":
				// Snapshots and Presets do nothing here but still activate the host below.
				case "Presets":
					break;
				case "SelectEditCurve":
					ClientApplication.SendKeyboardShortcut(VirtualKeyCode.F, ModifierKey.None);
					break;
				case "SelectFulScreen":
					ClientApplication.SendKeyboardShortcut(VirtualKeyCode.G, ModifierKey.None);
					break;
				case "SplitToning":
					ClientApplication.SendKeyboardShortcut(VirtualKeyCode.K, ModifierKey.None);
					break;
				default:
					Tracer.Trace("RunCommand " + commandName + " is not correct!");
					break;
			}
			// Runs after both handled and unhandled names.
			this.ActivateLightroom();
		}

		/// <summary>
		/// Builds a keystroke from a localized description. Modifier names are the '|' tokens of
		/// the translation before the last one, and the key itself is its last token.
		/// </summary>
		private void SendLocalizedShortcut(String zString)
		{
			// Example: the translation "shift|command|n" yields Shift plus Command as modifiers
			// and the key 'n'.
			var translation = this._lightroomLocalization.GetTranslation(zString, true);
			// Empty entries are dropped, so "command||n" reads as "command|n". At least one
			// non-empty token is needed, because the last token is always indexed.
			var translationTokens = translation.Split('|', StringSplitOptions.RemoveEmptyEntries);

			var modifiers = ModifierKey.None;
			// Every token except the last is a modifier, trimmed and lowercased. Names other than
			// shift, alt and command are ignored.
			for (var i = 0; i < translationTokens.Length - 1; i++)
			{
				var modifier = translationTokens[i].Trim().ToLower();
				switch (modifier)
				{
					case "shift":
						modifiers |= ModifierKey.Shift; break;
					case "alt":
						modifiers |= ModifierKey.Alt; break;
					case "command":
						modifiers |= ModifierKey.Command; break;
				}
			}

			var buttons = translationTokens[translationTokens.Length - 1].Trim();
			// A single character is sent lowercased, so case in the translation never adds Shift;
			// the modifiers must be named in the translation.
			if (buttons.Length == 1)
			{
				this.ClientApplication.SendKeyboardShortcut(Char.ToLower(buttons[0]), modifiers);
				return;
			}

			// Keys longer than one character are matched case-sensitively against four arrow
			// names. Any other key, such as "Left" or "pageup", throws.
			VirtualKeyCode key = 0;
			switch (buttons)
			{
				case "left":
					{
						key = VirtualKeyCode.LeftArrow;
						break;
					}
				case "right":
					{
						key = VirtualKeyCode.RightArrow;
						break;
					}
				case "up":
					{
						key = VirtualKeyCode.UpArrow;
						break;
					}
				case "down":
					{
						key = VirtualKeyCode.DownArrow;
						break;
					}
				default:
					{
						throw new Exception($"The key '{buttons}' have to be handled!");
					}
			}
			// Sends the arrow with the modifiers gathered above.
			this.ClientApplication.SendKeyboardShortcut(key, modifiers);
		}

		/// <summary>
		/// Turns a dial step into an adjustment, where diff is the signed step count. For the
		/// keystroke cases only its sign matters, and zero counts as a positive step. Unknown names
		/// are traced, and all paths end with ActivateLightroom.
		/// </summary>
		public override void ApplyAdjustment(String adjustmentName, String parameter, Int32 diff)
		{
			switch (adjustmentName)
			{
				case "Straighten":
					this._lightroomController.SelectTool("straighten");
					break;
				case "NavigateImages":
					// NavigateImages and ImageBrowse send the same left and right arrows.
					this.ClientApplication.SendKeyboardShortcut(diff < 0 ? VirtualKeyCode.LeftArrow : VirtualKeyCode.RightArrow, ModifierKey.None);
					break;
				case "FlipVertical":
				case "FlipHorizontal":
				case "ThreeWay_Saturation_High":
				case "ThreeWay_Saturation_Low":
				case "ThreeWay_Luminance_High":
				case "ThreeWay_Luminance_Low":
				case "ThreeWay_Hue_High":
				case "ThreeWay_Hue_Low":
				case "ThreeWay_Hue_Tint":
				case "ThreeWayHue_Highlights":
				case "ThreeWayHue_Shadows":
				case "ThreeWayHue_Midtoneshue":
				case "ThreeWayHue_Balance":
				case "ColorGrading_SaturationBlend":
				case "ColorGrading_LuminanceBlend":
				case "ColorGrading_HueBlend":
				case "MaskSegmentation_FinalColor":
				case "MaskSegmentation_FinalRange":
				case "MaskSegmentation_SourceColor":
				case "MaskSegmentation_SourceRange":
				case "Temperature":
				case "Tint":
				case "Saturation":
				case "Vibrance":
				case "Dehaze":
				case "Luminance_adjustRange":
				case "Hue_adjustRange":
				case "Saturation_adjustRange":
				case "parametric_darks":
				case "parametric_highlights":
				case "parametric_lights":
				case "parametric_shadows":
				case "_splitToningMidtoneSaturation":
				case "_splitToningMidtoneHue":
				case "_graduatedHue1":
				case "_graduatedHue2":
				case "_graduatedHue3":
				case "_graduatedHue4":
				case "_graduatedHue5":
				case "_radialHue1":
				case "_radialHue2":
				case "_radialHue3":
				case "defringePurpleAmount":
				case "defringePurpleHueLo":
				case "defringePurpleHueHi":
				case "defringeGreenAmount":
				case "defringeGreenHueLo":
				case "defringeGreenHueHi":
				case "sharpenRadius":
				case "sharpenDetail":
				case "sharpenEdgeMasking":
				case "lensProfileDistortionScale":
				case "makeupAmount":
				case "colorNoiseReductionDetail":
				case "colorNoiseReductionSmoothness":
				case "Brightness":
				case "Contrast":
				case "Whites2012":
				case "Highlights2012":
				case "Shadows2012":
				case "Blacks2012":
				case "Exposure":
				case "Clarity2012":
				case "Sharpness":
				case "straightenAngle":
				case "PostCropVignetteAmount":
				case "PostCropVignetteMidpoint":
				case "PostCropVignetteRoundness":
				case "PostCropVignetteFeather":
				case "vignetteAmount":
				case "vignetteMidpoint":
				case "vignetteRoundness":
				case "vignetteFeather":
				case "defringePurpleHueLoGreenSpillAmount":
				case "defringePurpleHueHiGreenSpillAmount":
				case "defringeGreenHueLoGreenSpillAmount":
				case "defringeGreenHueHiGreenSpillAmount":
				case "colorNoiseReductionSmoothness_autoAmount":
				case "RedSaturation":
				case "GreenSaturation":
				case "BlueSaturation":
				case "WhiteSaturation":
				case "BlackSaturation":
				case "splitToning_balance":
				case "BlueYellow_ColorMix":
				case "Texture":
				case "grainAmount":
				case "grainSize":
				case "grainFrequency":
				case "luminanceSmoothing":
				case "luminanceNoiseReductionDetail":
				case "luminanceNoiseReductionContrast":
				case "perspectiveVertical":
				case "perspectiveHorizontal":
				case "perspectiveRotate":
					// The false flag marks a plain change; ThreeState changes pass true.
					this._lightroomController.ChangeAdjustmentValue(adjustmentName, diff, false);
					break;
				case "_splitToningShadowHue":
				case "_splitToningShadowSaturation":
				case "_splitToningHighlightHue":
				case "_splitToningHighlightSaturation":
				case "_splitToningSplit":
					this._lightroomController.ChangeSplitToningLegacyAdjustmentValue(adjustmentName, diff);
					break;
				case "ThreeWay_Saturation_Mid":
				case "ThreeWay_Luminance_Mid":
					// ThreeWay_Saturation_Mid switches to the "hslMixer" view first.
					// ThreeWay_Luminance_Mid matches no view case and leaves the view as it is.
					SetFocusOnAdjustment(adjustmentName);
					this._lightroomController.ChangeAdjustmentValue(adjustmentName, diff, false);
					break;
				case "ThreeWay_Rotation":
				case "ThreeWay_Hue_Mid":
					// Neither name matches a view case. These hue values go through
					// ChangeColorGradingHueAdjustmentValue instead of ChangeAdjustmentValue.
					SetFocusOnAdjustment(adjustmentName);
					this._lightroomController.ChangeColorGradingHueAdjustmentValue(adjustmentName, diff);
					break;
				case "ThreeWayHue_wheel":
					// Several dial names drive a different controller adjustment.
					// ThreeWayHue_wheel changes the shadow hue, HueShiftRed the shadow saturation,
					// HueShiftOrange the highlight hue, AmountVignette the highlight saturation
					// and SplitToningBalance the split. Each first focuses its own name, which
					// matches no view case.
					SetFocusOnAdjustment(adjustmentName);
					this._lightroomController.ChangeColorGradingHueAdjustmentValue("_splitToningShadowHue", diff);
					break;
				case "ColorGradingMidtone":
				case "ColorGradingShadow":
				case "ColorGradingHighlight":
				case "ColorGradebgSaturation":
				case "ColorGradebgLuminance":
					// All five names here select the "wheels" view before the change.
					SetFocusOnAdjustment(adjustmentName);
					this._lightroomController.ChangeColorGradingAdjustmentValue(adjustmentName, diff);
					break;
				case "HueShiftRed":
					SetFocusOnAdjustment(adjustmentName);
					_lightroomController.ChangeAdjustmentValue("_splitToningShadowSaturation", diff, false);
					break;
				case "HueShiftOrange":
					SetFocusOnAdjustment(adjustmentName);
					this._lightroomController.ChangeColorGradingHueAdjustmentValue("_splitToningHighlightHue", diff);
					break;
				case "AmountVignette":
					SetFocusOnAdjustment(adjustmentName);
					_lightroomController.ChangeAdjustmentValue("_splitToningHighlightSaturation", diff, false);
					break;
				case "SplitToningBalance":
					SetFocusOnAdjustment(adjustmentName);
					_lightroomController.ChangeAdjustmentValue("_splitToningSplit", diff, false);
					break;
				case "ToneCurvePV2012":
					_lightroomController.QuickDevelopAdjustImage(parameter, diff);
					break;
				case "KelvinToWhiteBalanceTemperature":
					_lightroomController.QuickDevelopAdjustWhiteBalance(parameter, diff);
					break;
				case "CropTop":
					// Both cases use the same method, with a factor of 1.0 for CropTop and 0.1 for
					// CropTopLeft.
					_lightroomController.RotateCropArea(diff, 1.0);
					break;
				case "CropTopLeft":
					_lightroomController.RotateCropArea(diff, 0.1);
					break;
				case "CropConstrainAspectRatio":
					_lightroomController.ChangeCropAreaSize(diff);
					break;
				case "Localized_adjustRange":
				case "Localized_blacks2012":
				case "Localized_clarity2012":
				case "Localized_contrast2012":
				case "Localized_dehaze":
				case "Localized_exposure":
				case "Localized_highlights2012":
				case "Localized_saturation":
				case "Localized_shadows2012":
				case "Localized_sharpness":
				case "Localized_straightenAngle":
				case "Localized_temperature":
				case "Localized_tint":
				case "Localized_vibrance":
				case "Localized_whites2012":
				case "Localized_moire":
				case "Localized_defringe":
					// Substring(10) drops "Localized_", so "Localized_exposure" changes
					// "exposure".
					this._lightroomController.ChangeLocalizedAdjustmentValue(adjustmentName.Substring(10), diff);
					break;
				case "BrushSize":
				case "BrushSizeErase":
				case "MaskBrushSize":
					// Only the sign picks the shortcut, and one shortcut is sent per call whatever
					// the size of diff.
					SendLocalizedShortcut(diff < 0 ? "decrease brush size:[" : "increase brush size:]");
					break;
				case "BrushFeather":
				case "MaskBrushFeather":
					SendLocalizedShortcut(diff < 0 ? "decrease brush feather:shift|[" : "increase brush feather:shift|]");
					break;
				case "ImageBrowse":
					this.ClientApplication.SendKeyboardShortcut(diff < 0 ? VirtualKeyCode.LeftArrow : VirtualKeyCode.RightArrow, ModifierKey.None);
					break;
				case "DevelopPresetBrowse":
					this.ClientApplication.SendKeyboardShortcut(diff < 0 ? VirtualKeyCode.UpArrow : VirtualKeyCode.DownArrow, ModifierKey.None);
					break;
				case "PanelScroll":
					// PageUp for negative steps; PageDown for zero or positive ones.
					this.ClientApplication.SendKeyboardShortcut(diff < 0 ? VirtualKeyCode.PageUp : VirtualKeyCode.PageDown, ModifierKey.None);
					break;
				case "Snapshots":
					break;
				case "Presets":
					break;
				case "ThreeState_overexposed_shadowThreshold":
				case "ThreeState_overexposed_highlightThreshold":
				case "ThreeState_underexposed_shadowThreshold":
				case "ThreeState_underexposed_highlightThreshold":
				case "ThreeState_Exposure":
				case "ThreeState_Contrast":
				case "ThreeState_Highlights2012":
				case "ThreeState_Shadows2012":
				case "ThreeState_Whites2012":
				case "ThreeState_Blacks2012":
				case "ThreeState_Texture":
				case "ThreeState_Clarity2012":
				case "ThreeState_Dehaze":
				case "ThreeState_Vibrance":
				case "ThreeState_Saturation":
				case "ThreeState_Temperature":
				case "ThreeState_Tint":
				case "ThreeState_parametric_darks":
				case "ThreeState_parametric_lights":
				case "ThreeState_parametric_shadows":
				case "ThreeState_parametric_highlights":
				case "ThreeState_Brightness":
				case "ThreeState_Sharpness":
				case "ThreeState_PostCropVignetteAmount":
				case "ThreeState_vignetteAmount":
				case "ThreeState_RedSaturation":
				case "ThreeState_GreenSaturation":
				case "ThreeState_BlueSaturation":
				case "ThreeState_WhiteSaturation":
				case "ThreeState_BlackSaturation":
				case "ThreeState_defringePurpleAmount":
				case "ThreeState_defringeGreenAmount":
					{
						// Strips the prefix, so "ThreeState_Exposure" becomes "Exposure" and is
						// changed with the flag true.
						var strippedAdjustmentName = adjustmentName.Replace("ThreeState_", "");

						_lightroomController.ChangeAdjustmentValue(strippedAdjustmentName, diff, true);

						// A name equal to the stored one ignoring case keeps the stored spelling;
						// any other name replaces it.
						if (!StringExtensions.EqualsNoCase(_lastCalledClippingAdjustment, strippedAdjustmentName))
						{
							_lastCalledClippingAdjustment = strippedAdjustmentName;
						}

						// Stopping a running timer before Start restarts the countdown, so the
						// re-check fires once, one interval after the last turn. With an 800 ms
						// interval, turns 300 ms apart push it back until 800 ms after the final
						// turn.
						if (_clippingTimer?.Enabled == true)
						{
							_clippingTimer.Stop();
						}

						// Before the first connect the timer is null, and no re-check is
						// scheduled.
						_clippingTimer?.Start();

						break;
					}
				default:
					Tracer.Trace($"Command \"{adjustmentName}\" was not handled");
					break;
			}
			this.ActivateLightroom();
		}

		/// <summary>
		/// Calls Activate only when the host is running and isActive is true, which here means
		/// IsActive returned false.
		/// </summary>
		private void ActivateLightroom()
		{
			var isRunning = base.ClientApplication.IsRunning();
			var isActive = !base.ClientApplication.IsActive();

			if (isRunning && isActive)
			{
				base.ClientApplication.Activate();
			}
		}

		/// <summary>
		/// Supplies parameter lists for actions by lowercased name, passing this.Localization where
		/// the controller localizes them. All other names go to the base class.
		/// </summary>
		public override PluginActionParameter[] GetActionParameterValues(String actionName)
		{
			switch (actionName.ToLower())
			{
				case "command_selecttool":
					return this._lightroomController.GetTools(this.Localization);

				case "command_applydeveloppreset":
					return this._lightroomController.GetDevelopPresets();

				case "command_applyexportpreset":
					return this._lightroomController.GetExportPresets();

				case "command_setcropaspectratio":
					return this._lightroomController.GetCropAspectRatios();

				case "command_setcolorgradingview":
					return this._lightroomController.GetColorGradings(this.Localization);

				case "command_setflagfilter":
					return this._lightroomController.GetFlagFilters();

				case "command_quickdevelopadjustimage":
					return this._lightroomController.GetQuickDevelopAdjustImageParameters();

				case "command_quickdevelopadjustwhitebalance":
					return this._lightroomController.GetQuickDevelopAdjustWhiteBalance();
			}

			return base.GetActionParameterValues(actionName);
		}

		/// <summary>
		/// Only SwitchColorMode gets an image from the library, and imageLibraryName stays null.
		/// Every other action returns false.
		/// </summary>
		protected override Boolean TryGetActionLibraryImage(String actionName, String actionParameter, out String imageFileName, out String imageLibraryName)
		{
			imageLibraryName = null;

			if (actionName == "SwitchColorMode")
			{
				imageFileName = this._lightroomController.IsColorMode()
					? "Icons/switch_to_bw.png"   // Show the B&W icon, which indicates that (Action: SwitchColorMode) could be done 
					: "Icons/switch_to_color.png";
				return true;
			}

			imageFileName = null;
			return false;
		}

		/// <summary>
		/// Picks the color-grading view the controller should show for a given adjustment. Names
		/// that are not listed leave the view as it is.
		/// </summary>
		private void SetFocusOnAdjustment(String adjustmentName)
		{
			switch (adjustmentName)
			{
				case "ThreeWay_Saturation_High":
				case "ThreeWay_Saturation_Low":
				case "ThreeWay_Saturation_Mid":
				case "ThreeWay_Luminance_High":
				case "ThreeWay_Luminance_Low":
					_lightroomController.SetColorGradingViewOnAdjustment("hslMixer");
					break;
				case "ColorGradingMidtone":
				case "ColorGradebgLuminance":
				case "ColorGradingHighlight":
				case "ColorGradingShadow":
				case "ColorGradebgSaturation":
					_lightroomController.SetColorGradingViewOnAdjustment("wheels");
					break;
				case "ColorGradematchingLuminance":
				case "ColorGradematchingSaturation":
				case "ColorGradematchingHue":
					_lightroomController.SetColorGradingViewOnAdjustment("extended");
					break;
				case "ColorGrading_SaturationBlend":
				case "ColorGrading_LuminanceBlend":
				case "ColorGrading_HueBlend":
					this._lightroomController.SetColorGradingViewOnAdjustment("global");
					break;
				case "BlueYellow_ColorMix":
				case "RedCyan_ColorMix":
				case "GreenMagenta_ColorMix":
					_lightroomController.SetColorGradingViewOnAdjustment("mixer");
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Exposes the controller; it is the same object as the field.
		/// </summary>
		internal LightroomController Controller => this._lightroomController;

		/// <summary>
		/// Makes sure a settings file holding the re-check delay exists, writing "800" when it is
		/// missing, then builds a fresh one-shot timer of that many milliseconds. The default is
		/// written only when the directory could be ensured, yet the file is read either way. Text
		/// that is not an integer makes int.Parse throw.
		/// </summary>
		private void InitClippingTimer() 
		{
			// Check for preference file. Create if it doesn't exist
			var filePath = System.IO.Path.Combine(Helpers.GetZalbevanDataDirectory(), "Adobe", "Lightroom", "overexposedUnderexposedShowTimerTime");
			if (IoHelpers.EnsureFileDirectoryExists(filePath))
			{
				const string defaultTimeDefinition = "800";

				bool fileExists = System.IO.File.Exists(filePath);
				if (!fileExists) 
				{
					// File did not already exist, create it for the first time
					IoHelpers.WriteTextFile(filePath, defaultTimeDefinition);
				}
			}

			// Dispose if previously created so we start a fresh timer
			if (this._clippingTimer != null) 
			{
				// Disposing also stops any re-check still pending on the earlier timer.
				this._clippingTimer.Dispose();
				this._clippingTimer = null;
			}

			// The content is the interval in milliseconds, e.g. "800". System.Timers.Timer rejects
			// zero or negative values.
			var timeDefinition = IoHelpers.ReadTextFile(filePath);
			var milliseconds = int.Parse(timeDefinition);
			this._clippingTimer = new System.Timers.Timer(milliseconds)
			{
				// If false, will only tick once
				AutoReset = false
			};

			// Call this method on tick:
			_clippingTimer.Elapsed += OnClippingTimerElapsed;
		}

		/// <summary>
		/// Moves the host-side log from the "Lightroom" folder under the documents folder into the
		/// tracer's log folder, naming it "Lightroom_" plus the tracer's timestamp plus ".txt". It
		/// then removes that folder. Any failure is traced and swallowed.
		/// </summary>
		private void ExportLightroomLogs()
		{
			try
			{
				var stampedurl = "https://logs.example/developer/log";
				Tracer.Trace(stampedurl);

				var development = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
				// "Documents" is appended to the personal folder only on macOS; elsewhere the
				// personal folder is used as it is.
				var documents = development + (Helpers.IsMacintosh() ? System.IO.Path.DirectorySeparatorChar + "Documents" : string.Empty);

				var logFileName = System.IO.Path.Combine(documents, "Lightroom", "Zalbevan.log");
				Tracer.Trace($"Your log {logFileName} can be found here: file://{Tracer.GetLogFileDirectory()}");

				var exists = System.IO.File.Exists(logFileName);
				if (exists)
				{
					System.IO.File.Move(logFileName, System.IO.Path.Combine(Tracer.GetLogFileDirectory(), "Lightroom_" + Tracer.GetDateTime() + ".txt"));
					// Directory.Delete without recursion succeeds only if the folder is now empty.
					// Otherwise the exception is caught below, after the log has already been
					// moved.
					System.IO.Directory.Delete(System.IO.Path.Combine(documents, "Lightroom"));
					Tracer.Trace("If there are no sensitive information to share, please upload it and send us the stamped URL.");
				}
			}
			catch (Exception e)
			{
				Tracer.Trace(e, "ExportOpenLightroomLogs() failed");
			}
		}

		/// <summary>
		/// Re-applies the last ThreeState adjustment with a step of 0 and the flag false. If no
		/// such adjustment was turned yet, the name passed is null.
		/// </summary>
		private void OnClippingTimerElapsed(Object o, ElapsedEventArgs ea) => _lightroomController.ChangeAdjustmentValue(_lastCalledClippingAdjustment, 0, false);
	}
}
