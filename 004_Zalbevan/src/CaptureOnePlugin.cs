/*
 * Turns named console commands and dial turns into keyboard shortcuts sent to an editing client,
 * and keeps a shortcut layout file installed for that client. CaptureOneApplication describes the
 * client. CaptureOnePlugin installs and removes the layout file, and checks when it loads or when
 * the client starts that the layout is the one selected. RunCommand and ApplyAdjustment map names
 * to key presses and share state kept only in this instance: the tool mode, the rating mode
 * switch, the recorded color and star filters, and a tab counter. ApplyAdjustment repeats one
 * shortcut per unit of dial movement, with a separate shortcut for each direction.
 */
namespace Zalbevan
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading.Tasks;
    using System.Xml;

    /// <summary>
    /// Describes the client that receives the shortcuts, by one process name and by a list of
    /// accepted bundle identifiers.
    /// </summary>
    public class CaptureOneApplication : ClientApplication
    {
        protected override String GetProcessName() => "CaptureOne";

        /// <summary>
        /// The two identifiers differ only in a trailing release number. On macOS,
        /// CheckShortcutFileInUse appends the same kind of number to build the preferences domain
        /// it reads.
        /// </summary>
        protected override String[] GetBundleNames() => new String[] { "com.phaseone.captureone11", "com.phaseone.captureone12" };
    }

    /// <summary>
    /// Translates console commands and dial adjustments into keyboard shortcuts. Every shortcut
    /// assumes the installed "Zalbevan_beta" layout is the one selected in the client, which is why
    /// the selection is checked on start.
    /// </summary>
    public class CaptureOnePlugin : Plugin
    {
        /// <summary>
        /// Switched only by the RatingMode command and false at first. When true, Rating1 to
        /// Rating5 and RatingClear send bare digit keys, and the ToggleRatingNStart commands work
        /// on star filters. When false, ratings go out with Shift and those toggles work on color
        /// filters.
        /// </summary>
        private bool                    _startModeOn;
        /// <summary>
        /// Star bits turned on by the ToggleRatingNStart commands while _startModeOn is true. Only
        /// those commands change it, so it records what was sent from here, not what the client
        /// currently shows.
        /// </summary>
        private Stars                   _startFilter;
        /// <summary>
        /// Color bits turned on by the color toggle commands. For example, after ToggleColorOrange
        /// and ToggleColorPink it holds Orange|Pink = 32 + 64 = 96. Like _startFilter, it follows
        /// only the shortcuts sent here.
        /// </summary>
        private Colors                  _colorFilter;
        /// <summary>
        /// Used both as the base name of the installed file and as the value compared with the
        /// layout the client reports as selected, so the two stay the same name.
        /// </summary>
        private const String KeyboardLayoutName = "Zalbevan_beta";
        /// <summary>
        /// Read once in the constructor and used only by the Redo command. The four-key SendCommand
        /// overload asks Helpers.IsWindows() on each call instead.
        /// </summary>
        private Boolean                 _isWindows;
        /// <summary>
        /// The tool the plugin believes is active, Pan by default. Tool commands toggle between
        /// their own tool and Pan, and Rotate, RotateFn and Vignette read it to choose their
        /// shortcuts. It changes only through commands sent here.
        /// </summary>
        private ToolMode                _toolMode;
        /// <summary>
        /// Counts ActivateTab calls, and the tab shortcut goes out only when it is zero. It runs
        /// from 0 to 10 and resets once it passes 10.
        /// </summary>
        private Int32                   _tabCntr;
        /// <summary>
        /// Read in Load and used only to locate the Windows settings directory. The background
        /// check reads the version again for the macOS preferences domain and for the message text.
        /// </summary>
        private Int32                   _appVersion;

        /// <summary>
        /// Install the plugin.
        /// 
        /// Called when the plugin is being installed on the user's system. Perform any one-time setup and
        /// configuration required to get the plugin into the state where it can be loaded by the Zalbevan
        /// application, and work.
        /// 
        /// Plugin installation should be idempotent, as this method may be called multiple times without
        /// first being uninstalled.
        /// </summary>
        public override Boolean Install()
        {
            // Any failure while locating the paths, creating the folder or extracting the file is
            // caught and traced, and the method returns false instead of throwing.
            try
            {
                Tracer.Trace("Installing keyboard file");

                // System-wide keyboard shortcut file needs to be installed
                this.GetFileNames(out var targetDirectory, out var targetFilePath, out var payloadFile);

                // Check if installed
                if (System.IO.File.Exists(targetFilePath))
                {
                    // Returning early keeps repeated installs harmless. It also means an existing
                    // file is left as it is and is not replaced by the embedded copy.
                    Tracer.Trace($"Keyboard file already exists");
                    return true;
                }

                // Create directory if not existing
                if (!System.IO.Directory.Exists(targetDirectory))
                {
                    Tracer.Trace($"Creating directory '{targetDirectory}'");
                    // Extraction writes into this folder, so the folder is created first when it
                    // is missing.
                    System.IO.Directory.CreateDirectory(targetDirectory);
                }

                // Extract file
                Tracer.Trace("Extracting file");
                // Copies the embedded resource chosen by GetFileNames to the target path. The
                // resource is the .plist variant on macOS and the .xml variant otherwise.
                this.Assembly.ExtractFile(payloadFile, targetFilePath);

                Tracer.Trace("Installed");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Trace($"Cannot install plugin", ex);
                return false;
            }
        }

        /// <summary>
        /// Uninstall the plugin.
        /// 
        /// Called when the plugin is being uninstalled from the user's system. Perform any cleanup required to
        /// put the system in the same state as it was before the plugin was installed.
        /// </summary>
        public override Boolean Uninstall()
        {
            // Errors are traced but not passed on: the method returns true whether or not the file
            // was deleted, so the trace is the only record of a failure.
            try
            {
                Tracer.Trace("Uninstalling keyboard file");

                // System-wide keyboard shortcut file needs to be removed
                this.GetFileNames(out var targetDirectory, out var targetFilePath, out var payloadFile);

                // Check if file exists
                if (System.IO.File.Exists(targetFilePath))
                {
                    Tracer.Trace($"Deleting file '{targetFilePath}'");
                    // Only the layout file is removed. A folder that Install created stays in
                    // place.
                    System.IO.File.Delete(targetFilePath);
                }

                Tracer.Trace("Uninstalled");
            }
            catch (Exception ex)
            {
                Tracer.Trace($"Cannot uninstall plugin", ex);
            }
            return true;
        }

        /// <summary>
        /// Uninstallation with admin rights
        /// </summary>
        public override Boolean UninstallAdmin()
        {
            // Same steps as Uninstall: delete the layout file if it is present, trace any
            // exception, and return true in every case.
            try
            {
                Tracer.Trace("Uninstalling keyboard file");

                // System-wide keyboard shortcut file needs to be removed
                this.GetFileNames(out var targetDirectory, out var targetFilePath, out var payloadFile);

                // Check if file exists
                if (System.IO.File.Exists(targetFilePath))
                {
                    Tracer.Trace($"Deleting file '{targetFilePath}'");
                    System.IO.File.Delete(targetFilePath);
                }

                Tracer.Trace("Uninstalled");
            }
            catch (Exception ex)
            {
                Tracer.Trace($"Cannot uninstall plugin", ex);
            }
            return true;
        }

        /// <summary>
        /// Computes the three paths shared by Install, Uninstall and UninstallAdmin, so the file
        /// they create and delete is built from the same directory, layout name and extension.
        /// </summary>
        private void GetFileNames(out String targetDirectory, out String targetFilePath, out String payloadFile)
        {
            // The layout file format depends on the platform. On Windows the target is
            // "<dir>/Zalbevan_beta.xml" and the embedded resource is
            // "Zalbevan.Payload.keyboard.Zalbevan.xml". On macOS both use the ".plist" extension.
            var extension = Helpers.IsMacintosh() ? "plist" : "xml";
            targetDirectory = CaptureOneHelpers.GetKeyboardShortcutsDirectory();
            targetFilePath = Path.Combine(targetDirectory, $"{KeyboardLayoutName}.{extension}");
            payloadFile = $"Zalbevan.Payload.keyboard.Zalbevan.{extension}";
        }

        /// <summary>
        /// Caches the platform check once per instance for the Redo command.
        /// </summary>
        public CaptureOnePlugin()
        {
            this._isWindows = Helpers.IsWindows();
        }

        /// <summary>
        /// Subscribes first, then runs the check at once if the client is already running. A start
        /// that happened before the subscription raises no event, so without the direct call a
        /// running client would go unchecked.
        /// </summary>
        public override void Load()
        {
            // Stored for the Windows settings lookup in CheckShortcutFileInUse.
            this._appVersion = CaptureOneHelpers.GetAppVersion();

            this.ClientApplication.ApplicationStarted += this.OnApplicationStarted;

            if (ClientApplication.IsRunning())
            {
                this.CheckShortcutFileInUse();
            }
        }

        public override void Unload()
        {
            // Removes the handler that Load added, so an unloaded plugin no longer runs the layout
            // check on client start.
            this.ClientApplication.ApplicationStarted -= this.OnApplicationStarted;
        }

        /// <summary>
        /// Runs the layout check again on every client start, so a layout that was changed between
        /// sessions is reported again.
        /// </summary>
        private void OnApplicationStarted(Object sender, ClientApplicationChangedEventArgs e)
        {
            this.CheckShortcutFileInUse();
        }

        /// <summary>
        /// Runs the whole check on a task so the shell call, the file read and the five-second wait
        /// do not block the caller. The returned task is not kept, so the caller neither waits for
        /// it nor sees its result.
        /// </summary>
        private void CheckShortcutFileInUse()
        {
            Task.Factory.StartNew(
                () =>
                {
                    var ok = false;
                    // Read again inside the task instead of taken from _appVersion. On macOS it
                    // completes the preferences domain name: a version of 12 gives the domain with
                    // 12 appended. It also appears in the warning text.
                    var version = CaptureOneHelpers.GetAppVersion();

                    // macOS reads the selected set through the defaults command-line tool, while
                    // Windows parses the client's user.config XML file.
                    if (Helpers.IsMacintosh())
                    {
                        // Macintosh version
                        var result = this.NativeMethods.ShellExecute($"defaults read com.phaseone.captureone{version} KeyboardShortcutSet", out var output, out var error);
                        // A non-zero exit code ends the task with an exception before any message
                        // is built.
                        if (result != 0)
                        {
                            throw new Exception("Failed to check shortcut file in use");
                        }

                        // remove end of line
                        output = output.TrimEnd('\n');

                        // if keyboard shortcut set content equals to name
                        ok = output.EqualsNoCase(CaptureOnePlugin.KeyboardLayoutName);
                    }
                    else
                    {
                        // Windows version
                        var settingsUserFile = Path.Combine(CaptureOneHelpers.GetSettingsDirectory(this._appVersion), @"user.config");

                        // Loads the whole user.config file. A missing file or malformed XML throws
                        // inside the task.
                        var doc = new XmlDocument();
                        doc.Load(settingsUserFile);

                        // Selects the value element of the setting whose name attribute is
                        // CommandsShortcutsName, inside the application settings section of
                        // userSettings.
                        const String SettingPath = @"/configuration/userSettings/P1.C1.ApplicationSettings/setting[@name='CommandsShortcutsName']/value";
                        // The null-conditional access turns a missing node into null, and the next
                        // line treats null as not selected.
                        var value = doc.DocumentElement.SelectSingleNode(SettingPath)?.InnerText;
                        // On both platforms the name is compared without regard to case.
                        ok = value?.EqualsNoCase(CaptureOnePlugin.KeyboardLayoutName) ?? false;
                    }

                    // If keyboard shortcut set content is not set to the default plugin keyboard shortcut, send a message to the user
                    if (!ok)
                    {
                        // as Capture One takes a long time to start, wait few seconds before showing notification
                        // you can't show notification as soon as this plugin is started, Capture One would override the message
                        // with the icon tooltip
                        System.Threading.Thread.Sleep(5000);

                        // Chooses the menu the user is told to open, which differs by platform.
                        var message = Helpers.IsWindows() ? "Edit/Preferences" : "Edit Keyboard Shortcuts...";
                        // Shows a warning balloon with the expected layout name and the client
                        // version read above.
                        this.NativeGui.ShowBalloonTip($"Select '{CaptureOnePlugin.KeyboardLayoutName}' keyboard shortcuts layout in {message} for Capture One {version}", "Wrong Capture One setting", BalloonTipIcon.Warning);
                    }
                });
        }

        /// <summary>
        /// Sends the Windows pair on Windows and the macOS pair on every other platform, checking
        /// the platform on each call.
        /// </summary>
        public void SendCommand(VirtualKeyCode winKey, ModifierKey winMod, VirtualKeyCode macKey, ModifierKey macMod)
        {
            if (Helpers.IsWindows())
            {
                this.ClientApplication.SendKeyboardShortcut(winKey, winMod);
            }
            else
            {
                this.ClientApplication.SendKeyboardShortcut(macKey, macMod);
            }
        }

        /// <summary>
        /// Sends one shortcut unchanged on every platform. RunCommand, ActivateTab and
        /// SendAdjustment send their keys through this overload.
        /// </summary>
        public void SendCommand(VirtualKeyCode key, ModifierKey mod = ModifierKey.None)
        {
            this.ClientApplication.SendKeyboardShortcut(key, mod);
        }

        /// <summary>
        /// Sends Control plus the digit for tabInd. Values 1 to 9 map to keys 1 to 9, and any other
        /// value falls back to 1. The shortcut goes out only when _tabCntr is zero. Tracing from
        /// zero: call 1 sends, calls 2 to 11 only count (the 11th raises the counter to 11 and
        /// resets it to 0), and call 12 sends again. One counter serves every tab number, so a call
        /// for tab 4 right after a call for tab 5 sends nothing.
        /// </summary>
        public void ActivateTab(Int32 tabInd)
        {
            VirtualKeyCode key;
            switch (tabInd)
            {

                case 1: key = VirtualKeyCode.VK_1; break;
                case 2: key = VirtualKeyCode.VK_2; break;
                case 3: key = VirtualKeyCode.VK_3; break;
                case 4: key = VirtualKeyCode.VK_4; break;
                case 5: key = VirtualKeyCode.VK_5; break;
                case 6: key = VirtualKeyCode.VK_6; break;
                case 7: key = VirtualKeyCode.VK_7; break;
                case 8: key = VirtualKeyCode.VK_8; break;
                case 9: key = VirtualKeyCode.VK_9; break;
                default: key = VirtualKeyCode.VK_1; break;
            }
            if (_tabCntr == 0)
            {
                SendCommand(key, ModifierKey.Control);
            }
            _tabCntr += 1;
            // Resetting after 10 keeps the counter between 0 and 10.
            if (_tabCntr > 10) _tabCntr = 0;
        }

        /// <summary>
        /// Maps each command name to one or two shortcuts. Fixed commands send the same keys every
        /// time. Tool commands, rating commands and toggles also read or change _toolMode,
        /// _startModeOn, _colorFilter and _startFilter, so the result of a command can depend on
        /// earlier ones.
        /// </summary>
        public override void RunCommand(String commandName, String parameter)
        {
            switch (commandName)
            {

                case "ApplyAdjustments":
                    this.SendCommand(VirtualKeyCode.VK_V, ModifierKey.ControlShift);
                    break;

                case "CloneVariant":
                    this.SendCommand(VirtualKeyCode.VK_F8, ModifierKey.None);
                    break;

                case "ColorTagOrange":
                    this.SendCommand(VirtualKeyCode.VK_6, ModifierKey.Shift);
                    break;

                case "ColorTagPink":
                    this.SendCommand(VirtualKeyCode.VK_7, ModifierKey.Shift);
                    break;

                case "CopyAdjustments":
                    this.SendCommand(VirtualKeyCode.VK_C, ModifierKey.ControlShift);
                    break;

                // Each tool command toggles. The first press records the tool and sends its key; a
                // second press sends H and records Pan. Moving from one tool straight to another
                // sends the new key directly: Crop, then DrawMask, then DrawMask again sends C,
                // then B, then H.
                case "Crop":
                    if (this._toolMode != ToolMode.Crop)
                    {
                        this._toolMode = ToolMode.Crop;
                        this.SendCommand(VirtualKeyCode.VK_C, ModifierKey.None);
                    }
                    else
                    {
                        this._toolMode = ToolMode.Pan;
                        this.SendCommand(VirtualKeyCode.VK_H, ModifierKey.None);
                    }
                    break;

                case "DeselectAll":
                    this.SendCommand(VirtualKeyCode.VK_A, ModifierKey.ControlShift);
                    break;

                case "DrawMask":
                    if (this._toolMode != ToolMode.DrawMask)
                    {
                        this.SendCommand(VirtualKeyCode.VK_B, ModifierKey.None);
                        this._toolMode = ToolMode.DrawMask;
                    }
                    else
                    {
                        this.SendCommand(VirtualKeyCode.VK_H, ModifierKey.None);
                        this._toolMode = ToolMode.Pan;
                    }
                    break;

                // Same toggle pattern with E as the tool key. ExportOriginal and ExportVariant
                // also use E, but with Alt or Alt+Shift.
                case "EraseMaskTool":
                    if (this._toolMode != ToolMode.EraseMaskTool)
                    {
                        this.SendCommand(VirtualKeyCode.VK_E, ModifierKey.None);
                        this._toolMode = ToolMode.EraseMaskTool;
                    }
                    else
                    {
                        this.SendCommand(VirtualKeyCode.VK_H, ModifierKey.None);
                        this._toolMode = ToolMode.Pan;
                    }
                    break;

                case "ExportVariant":
                    this.SendCommand(VirtualKeyCode.VK_E, ModifierKey.AltShift);
                    break;

                case "ExportOriginal":
                    this.SendCommand(VirtualKeyCode.VK_E, ModifierKey.Alt);
                    break;

                case "FullScreen":
                    this.SendCommand(VirtualKeyCode.VK_F, ModifierKey.Alt);
                    break;

                case "GradientMask":
                    if (this._toolMode != ToolMode.GradientMask)
                    {
                        this._toolMode = ToolMode.GradientMask;
                        this.SendCommand(VirtualKeyCode.VK_G, ModifierKey.None);
                    }
                    else
                    {
                        this.SendCommand(VirtualKeyCode.VK_H, ModifierKey.None);
                        this._toolMode = ToolMode.Pan;
                    }
                    break;

                // Calls ActivateTab(3) before selecting the tool with K. ActivateTab sends the tab
                // shortcut only when the tab counter is zero. Pressing KeyStone a second time
                // returns to Pan without touching the tab.
                case "KeyStone":
                    if (this._toolMode != ToolMode.KeyStone)
                    {
                        this.ActivateTab(3);
                        this._toolMode = ToolMode.KeyStone;
                        this.SendCommand(VirtualKeyCode.VK_K, ModifierKey.None);
                    }
                    else
                    {
                        this.SendCommand(VirtualKeyCode.VK_H, ModifierKey.None);
                        this._toolMode = ToolMode.Pan;
                    }
                    break;

                case "NewVariant":
                    this.SendCommand(VirtualKeyCode.VK_F7, ModifierKey.None);
                    break;

                // Ratings depend on _startModeOn. With it on, Rating3 sends a plain 3; with it
                // off, it sends Shift+3. RatingClear follows the same rule with 0.
                case "Rating1":
                    if (this._startModeOn)
                    {
                        this.SendCommand(VirtualKeyCode.VK_1, ModifierKey.None);
                    }
                    else
                    {
                        this.SendCommand(VirtualKeyCode.VK_1, ModifierKey.Shift);
                    }
                    break;

                case "Rating2":
                    if (this._startModeOn)
                    {
                        this.SendCommand(VirtualKeyCode.VK_2, ModifierKey.None);
                    }
                    else
                    {
                        this.SendCommand(VirtualKeyCode.VK_2, ModifierKey.Shift);
                    }
                    break;

                case "Rating3":
                    if (this._startModeOn)
                    {
                        this.SendCommand(VirtualKeyCode.VK_3, ModifierKey.None);
                    }
                    else
                    {
                        this.SendCommand(VirtualKeyCode.VK_3, ModifierKey.Shift);
                    }
                    break;

                case "Rating4":
                    if (this._startModeOn)
                    {
                        this.SendCommand(VirtualKeyCode.VK_4, ModifierKey.None);
                    }
                    else
                    {
                        this.SendCommand(VirtualKeyCode.VK_4, ModifierKey.Shift);
                    }
                    break;

                case "Rating5":
                    if (this._startModeOn)
                    {
                        this.SendCommand(VirtualKeyCode.VK_5, ModifierKey.None);
                    }
                    else
                    {
                        this.SendCommand(VirtualKeyCode.VK_5, ModifierKey.Shift);
                    }
                    break;

                case "RatingClear":
                    if (this._startModeOn)
                    {
                        this.SendCommand(VirtualKeyCode.VK_0, ModifierKey.None);
                    }
                    else
                    {
                        this.SendCommand(VirtualKeyCode.VK_0, ModifierKey.Shift);
                    }
                    break;

                // Sends Shift+0, the same keys RatingClear sends while _startModeOn is false.
                case "ClearColorTag":
                    this.SendCommand(VirtualKeyCode.VK_0, ModifierKey.Shift);
                    break;

                // Same toggle pattern as the other tools, with Alt+M as the tool key.
                case "PickWhiteBalance":
                    if (this._toolMode != ToolMode.PickWhiteBalance)
                    {
                        this._toolMode = ToolMode.PickWhiteBalance;
                        this.SendCommand(VirtualKeyCode.VK_M, ModifierKey.Alt);
                    }
                    else
                    {
                        this.SendCommand(VirtualKeyCode.VK_H, ModifierKey.None);
                        this._toolMode = ToolMode.Pan;
                    }
                    break;

                // Uses the platform cached at construction: Control+Y on Windows, Control+Shift+Z
                // elsewhere.
                case "Redo":
                    if (this._isWindows)
                    {
                        this.SendCommand(VirtualKeyCode.VK_Y, ModifierKey.Control);
                    }
                    else
                    {
                        this.SendCommand(VirtualKeyCode.VK_Z, ModifierKey.ControlShift);
                    }
                    break;

                case "RemoveSpotTool":
                    if (this._toolMode != ToolMode.RemoveSpotTool)
                    {
                        this._toolMode = ToolMode.RemoveSpotTool;
                        this.SendCommand(VirtualKeyCode.VK_O, ModifierKey.None);
                    }
                    else
                    {
                        this.SendCommand(VirtualKeyCode.VK_H, ModifierKey.None);
                        this._toolMode = ToolMode.Pan;
                    }
                    break;

                case "Reset":
                    this.SendCommand(VirtualKeyCode.VK_R, ModifierKey.Shift);
                    break;

                case "RotationStraighten":
                    if (this._toolMode != ToolMode.RotationStraighten)
                    {
                        this._toolMode = ToolMode.RotationStraighten;
                        this.SendCommand(VirtualKeyCode.VK_R, ModifierKey.None);
                    }
                    else
                    {
                        this.SendCommand(VirtualKeyCode.VK_H, ModifierKey.None);
                        this._toolMode = ToolMode.Pan;
                    }
                    break;

                case "SelectAll":
                    this.SendCommand(VirtualKeyCode.VK_A, ModifierKey.Control);
                    break;

                case "SelectDown":
                    this.SendCommand(VirtualKeyCode.VK_DOWN, ModifierKey.None);
                    break;

                // Extending the selection uses Shift with the Right and Left arrows. SelectNext
                // and SelectPrev send the same arrows without Shift.
                case "SelectAddAbove":
                    this.SendCommand(VirtualKeyCode.VK_RIGHT, ModifierKey.Shift);
                    break;

                case "SelectAddBelove":
                    this.SendCommand(VirtualKeyCode.VK_LEFT, ModifierKey.Shift);
                    break;

                case "SelectUp":
                    this.SendCommand(VirtualKeyCode.VK_UP, ModifierKey.None);
                    break;

                case "SelectNext":
                    this.SendCommand(VirtualKeyCode.VK_RIGHT, ModifierKey.None);
                    break;

                case "SelectPrev":
                    this.SendCommand(VirtualKeyCode.VK_LEFT, ModifierKey.None);
                    break;

                case "ShowExposureWarning":
                    this.SendCommand(VirtualKeyCode.VK_E, ModifierKey.Control);
                    break;

                // Sends two shortcuts in order, Control+B and then Control+T, for a single
                // command.
                case "ShowHidePanels":
                    this.SendCommand(VirtualKeyCode.VK_B, ModifierKey.Control);
                    this.SendCommand(VirtualKeyCode.VK_T, ModifierKey.Control);
                    break;

                case "ShowMask":
                    this.SendCommand(VirtualKeyCode.VK_M, ModifierKey.None);
                    break;

                // Only flips the flag. No key is sent, and the recorded star and color filters
                // survive the switch.
                case "RatingMode":
                    this._startModeOn = !this._startModeOn;
                    break;

                // The recorded Orange bit chooses the shortcut: if set, Control+Shift+0 goes out;
                // if not, Shift+6. The bit is flipped afterwards either way. Every color clears
                // with the same shortcut but flips only its own bit, so with Orange and Pink both
                // recorded, toggling Orange sends Control+Shift+0 and Pink stays recorded as on.
                case "ToggleColorOrange":
                    const Colors orange = Colors.Orange;
                    if (Helpers.FlagIsSet(this._colorFilter, orange))
                    {
                        this.SendCommand(VirtualKeyCode.VK_0, ModifierKey.ControlShift);
                    }
                    else
                    {
                        this.SendCommand(VirtualKeyCode.VK_6, ModifierKey.Shift);
                    }
                    this._colorFilter = Helpers.FlagFlip(this._colorFilter, orange);
                    break;

                case "ToggleColorPink":
                    const Colors pink = Colors.Pink;
                    if (Helpers.FlagIsSet(this._colorFilter, pink))
                    {
                        this.SendCommand(VirtualKeyCode.VK_0, ModifierKey.ControlShift);
                    }
                    else
                    {
                        this.SendCommand(VirtualKeyCode.VK_7, ModifierKey.Shift);
                    }
                    this._colorFilter = Helpers.FlagFlip(this._colorFilter, pink);
                    break;

                // The meaning depends on _startModeOn. With it on, the star bit is toggled and
                // Alt+Shift plus the digit, or Alt+Shift+0 when the bit is already set, goes out.
                // With it off, the same slot toggles a color with Control+Alt instead: Red for
                // slot 1, then Yellow, Green, Blue and Purple for slots 2 to 5.
                case "ToggleRating1Start":

                    if (this._startModeOn)
                    {
                        const Stars star1 = Stars.Star1;
                        if (Helpers.FlagIsSet(this._startFilter, star1))
                        {
                            this.SendCommand(VirtualKeyCode.VK_0, ModifierKey.AltShift);
                        }
                        else
                        {
                            this.SendCommand(VirtualKeyCode.VK_1, ModifierKey.AltShift);
                        }
                        this._startFilter = Helpers.FlagFlip(this._startFilter, star1);
                    }
                    else
                    {
                        const Colors red = Colors.Red;
                        if (Helpers.FlagIsSet(this._colorFilter, red))
                        {
                            this.SendCommand(VirtualKeyCode.VK_0, ModifierKey.ControlAlt);
                        }
                        else
                        {
                            this.SendCommand(VirtualKeyCode.VK_1, ModifierKey.ControlAlt);
                        }
                        this._colorFilter = Helpers.FlagFlip(this._colorFilter, red);
                    }
                    break;

                // Same scheme as slot 1 with digit 2: Star2 while _startModeOn is set, Yellow
                // otherwise.
                case "ToggleRating2Start":
                    if (this._startModeOn)
                    {
                        const Stars star2 = Stars.Star2;
                        if (Helpers.FlagIsSet(this._startFilter, star2))
                        {
                            this.SendCommand(VirtualKeyCode.VK_0, ModifierKey.AltShift);
                        }
                        else
                        {
                            this.SendCommand(VirtualKeyCode.VK_2, ModifierKey.AltShift);
                        }
                        this._startFilter = Helpers.FlagFlip(this._startFilter, star2);
                    }
                    else
                    {
                        const Colors yellow = Colors.Yellow;
                        if (Helpers.FlagIsSet(this._colorFilter, yellow))
                        {
                            this.SendCommand(VirtualKeyCode.VK_0, ModifierKey.ControlAlt);
                        }
                        else
                        {
                            this.SendCommand(VirtualKeyCode.VK_2, ModifierKey.ControlAlt);
                        }
                        this._colorFilter = Helpers.FlagFlip(this._colorFilter, yellow);
                    }
                    break;

                case "ToggleRating3Start":

                    if (this._startModeOn)
                    {
                        const Stars star3 = Stars.Star3;
                        if (Helpers.FlagIsSet(this._startFilter, star3))
                        {
                            this.SendCommand(VirtualKeyCode.VK_0, ModifierKey.AltShift);
                        }
                        else
                        {
                            this.SendCommand(VirtualKeyCode.VK_3, ModifierKey.AltShift);
                        }
                        this._startFilter = Helpers.FlagFlip(this._startFilter, star3);
                    }
                    else
                    {
                        const Colors green = Colors.Green;
                        if (Helpers.FlagIsSet(this._colorFilter, green))
                        {
                            this.SendCommand(VirtualKeyCode.VK_0, ModifierKey.ControlAlt);
                        }
                        else
                        {
                            this.SendCommand(VirtualKeyCode.VK_3, ModifierKey.ControlAlt);
                        }
                        this._colorFilter = Helpers.FlagFlip(this._colorFilter, green);
                    }
                    break;

                case "ToggleRating4Start":

                    if (this._startModeOn)
                    {
                        const Stars star4 = Stars.Star4;
                        if (Helpers.FlagIsSet(this._startFilter, star4))
                        {
                            this.SendCommand(VirtualKeyCode.VK_0, ModifierKey.AltShift);
                        }
                        else
                        {
                            this.SendCommand(VirtualKeyCode.VK_4, ModifierKey.AltShift);
                        }
                        this._startFilter = Helpers.FlagFlip(this._startFilter, star4);
                    }
                    else
                    {
                        const Colors blue = Colors.Blue;
                        if (Helpers.FlagIsSet(this._colorFilter, blue))
                        {
                            this.SendCommand(VirtualKeyCode.VK_0, ModifierKey.ControlAlt);
                        }
                        else
                        {
                            this.SendCommand(VirtualKeyCode.VK_4, ModifierKey.ControlAlt);
                        }
                        this._colorFilter = Helpers.FlagFlip(this._colorFilter, blue);
                    }
                    break;

                case "ToggleRating5Start":

                    if (this._startModeOn)
                    {
                        const Stars star5 = Stars.Star5;
                        if (Helpers.FlagIsSet(this._startFilter, star5))
                        {
                            this.SendCommand(VirtualKeyCode.VK_0, ModifierKey.AltShift);
                        }
                        else
                        {
                            this.SendCommand(VirtualKeyCode.VK_5, ModifierKey.AltShift);
                        }
                        this._startFilter = Helpers.FlagFlip(this._startFilter, star5);
                    }
                    else
                    {
                        const Colors purple = Colors.Purple;
                        if (Helpers.FlagIsSet(this._colorFilter, purple))
                        {
                            this.SendCommand(VirtualKeyCode.VK_0, ModifierKey.ControlAlt);
                        }
                        else
                        {
                            this.SendCommand(VirtualKeyCode.VK_5, ModifierKey.ControlAlt);
                        }
                        this._colorFilter = Helpers.FlagFlip(this._colorFilter, purple);
                    }
                    break;

                case "Undo":
                    this.SendCommand(VirtualKeyCode.VK_Z, ModifierKey.Control);
                    break;

                // Zoom sends the numeric keypad plus and minus keys with Control.
                case "ZoomIn":
                    this.SendCommand(VirtualKeyCode.VK_ADD, ModifierKey.Control);
                    break;

                case "ZoomOut":
                    this.SendCommand(VirtualKeyCode.VK_SUBTRACT, ModifierKey.Control);
                    break;

                // Unknown names are only traced. Nothing is sent and no state changes.
                default:
                    Tracer.Trace($"Unknown command '{commandName}'");                    
                    break;
            }
        }

        /// <summary>
        /// Most adjustments first bring a tab forward with ActivateTab and then pass a positive and
        /// a negative shortcut to SendAdjustment, which repeats one of them once per unit of diff.
        /// Tab 4 serves color balance, temperature and tint. Tab 5 serves exposure, tone, levels
        /// and vignette. Tab 6 serves noise reduction and sharpening. A diff of zero still
        /// activates the tab.
        /// </summary>
        public override void ApplyAdjustment(String adjustmentName, String parameter, Int32 diff)
        {
            switch (adjustmentName)
            {

                case "Blacks":
                    this.ActivateTab(5);
                    this.SendAdjustment(VirtualKeyCode.VK_D, ModifierKey.ControlShift, VirtualKeyCode.VK_K, ModifierKey.ControlShift, diff);
                    break;

                case "Clarity":
                    this.ActivateTab(5);
                    this.SendAdjustment(VirtualKeyCode.VK_L, ModifierKey.ControlShift, VirtualKeyCode.VK_L, ModifierKey.AltShift, diff);
                    break;

                case "Contrast":
                    this.ActivateTab(5);
                    this.SendAdjustment(VirtualKeyCode.VK_R, ModifierKey.ControlShift, VirtualKeyCode.VK_R, ModifierKey.AltShift, diff);
                    break;

                // Color balance controls use Control+Shift+Alt with a different key for each
                // direction. For example, shadow hue sends 2 for each positive step and 1 for each
                // negative step.
                case "ColorBalanceShadowHue":
                    this.ActivateTab(4);
                    this.SendAdjustment(VirtualKeyCode.VK_2, ModifierKey.ControlShift | ModifierKey.Alt, VirtualKeyCode.VK_1, ModifierKey.ControlShift | ModifierKey.Alt, diff);
                    break;

                case "ColorBalanceShadowSaturation":
                    this.ActivateTab(4);
                    this.SendAdjustment(VirtualKeyCode.VK_3, ModifierKey.ControlShift | ModifierKey.Alt, VirtualKeyCode.VK_4, ModifierKey.ControlShift | ModifierKey.Alt, diff);
                    break;

                case "ColorBalanceShadowLight":
                    this.ActivateTab(4);
                    this.SendAdjustment(VirtualKeyCode.VK_5, ModifierKey.ControlShift | ModifierKey.Alt, VirtualKeyCode.VK_6, ModifierKey.ControlShift | ModifierKey.Alt, diff);
                    break;

                case "ColorBalanceMidtoneHue":
                    this.ActivateTab(4);
                    this.SendAdjustment(VirtualKeyCode.VK_8, ModifierKey.ControlShift | ModifierKey.Alt, VirtualKeyCode.VK_7, ModifierKey.ControlShift | ModifierKey.Alt, diff);
                    break;

                case "ColorBalanceMidtoneSaturation":
                    this.ActivateTab(4);
                    this.SendAdjustment(VirtualKeyCode.VK_9, ModifierKey.ControlShift | ModifierKey.Alt, VirtualKeyCode.VK_0, ModifierKey.ControlShift | ModifierKey.Alt, diff);
                    break;

                case "ColorBalanceMidtoneLight":
                    this.ActivateTab(4);
                    this.SendAdjustment(VirtualKeyCode.VK_W, ModifierKey.ControlShift | ModifierKey.Alt, VirtualKeyCode.VK_P, ModifierKey.ControlShift | ModifierKey.Alt, diff);
                    break;

                case "ColorBalanceHighlightHue":
                    this.ActivateTab(4);
                    this.SendAdjustment(VirtualKeyCode.VK_R, ModifierKey.ControlShift | ModifierKey.Alt, VirtualKeyCode.VK_E, ModifierKey.ControlShift | ModifierKey.Alt, diff);
                    break;

                case "ColorBalanceHighlightSaturation":
                    this.ActivateTab(4);
                    this.SendAdjustment(VirtualKeyCode.VK_Y, ModifierKey.ControlShift | ModifierKey.Alt, VirtualKeyCode.VK_T, ModifierKey.ControlShift | ModifierKey.Alt, diff);
                    break;

                case "ColorBalanceHighlightLight":
                    this.ActivateTab(4);
                    this.SendAdjustment(VirtualKeyCode.VK_I, ModifierKey.ControlShift | ModifierKey.Alt, VirtualKeyCode.VK_U, ModifierKey.ControlShift | ModifierKey.Alt, diff);
                    break;

                // Exposure uses the keypad plus and minus with Alt. Saturation, Temperature and
                // Tint use the same two keys with Control+Alt, Shift and Alt+Shift, so only the
                // modifier tells them apart.
                case "Exposure":
                    this.ActivateTab(5);
                    this.SendAdjustment(VirtualKeyCode.VK_ADD, ModifierKey.Alt, VirtualKeyCode.VK_SUBTRACT, ModifierKey.Alt, diff);
                    break;

                case "Highlights":
                    this.ActivateTab(5);
                    this.SendAdjustment(VirtualKeyCode.VK_H, ModifierKey.ControlShift, VirtualKeyCode.VK_H, ModifierKey.AltShift, diff);
                    break;

                // Levels use a bare key for one direction and Shift for the other. LevelsLowMid
                // puts Shift on the positive side, while the other three put it on the negative
                // side.
                case "LevelsTopLeft":
                    this.ActivateTab(5);
                    this.SendAdjustment(VirtualKeyCode.VK_D, ModifierKey.None, VirtualKeyCode.VK_D, ModifierKey.Shift, diff);
                    break;

                case "LevelsLowMid":
                    this.ActivateTab(5);
                    this.SendAdjustment(VirtualKeyCode.VK_T, ModifierKey.Shift, VirtualKeyCode.VK_T, ModifierKey.None, diff);
                    break;

                case "LevelsLowRight":
                    this.ActivateTab(5);
                    this.SendAdjustment(VirtualKeyCode.VK_Q, ModifierKey.None, VirtualKeyCode.VK_Q, ModifierKey.Shift, diff);
                    break;

                case "LevelsTopRight":
                    this.ActivateTab(5);
                    this.SendAdjustment(VirtualKeyCode.VK_S, ModifierKey.None, VirtualKeyCode.VK_S, ModifierKey.Shift, diff);
                    break;

                case "NoiseReduction":
                    this.ActivateTab(6);
                    this.SendAdjustment(VirtualKeyCode.VK_N, ModifierKey.AltShift, VirtualKeyCode.VK_N, ModifierKey.Alt, diff);
                    break;

                // The step keys come from _toolMode alone; in modes other than Crop, DrawMask and
                // Pan nothing is sent. In Pan a diff of +2 sends Down twice and -1 sends Up once.
                // In DrawMask it sends bare plus or minus keys. In Crop it sends P with
                // Control+Shift or Alt+Shift.
                case "Rotate":
                    switch (this._toolMode)
                    {

                        case ToolMode.Crop:
                            this.SendAdjustment(VirtualKeyCode.VK_P, ModifierKey.ControlShift, VirtualKeyCode.VK_P, ModifierKey.AltShift, diff);
                            break;

                        case ToolMode.DrawMask:
                            this.SendAdjustment(VirtualKeyCode.VK_ADD, ModifierKey.None, VirtualKeyCode.VK_SUBTRACT, ModifierKey.None, diff);
                            break;

                        case ToolMode.Pan:
                            this.SendAdjustment(VirtualKeyCode.VK_DOWN, ModifierKey.None, VirtualKeyCode.VK_UP, ModifierKey.None, diff);
                            break;
                    }
                    break;

                // Acts only in Pan mode, stepping Right for positive turns and Left for negative
                // ones. Every other mode ignores it.
                case "RotateFn":

                    switch (this._toolMode)
                    {
                        case ToolMode.Pan:
                            this.SendAdjustment(VirtualKeyCode.VK_RIGHT, ModifierKey.None, VirtualKeyCode.VK_LEFT, ModifierKey.None, diff);
                            break;
                    }
                    break;

                case "Saturation":
                    this.ActivateTab(5);
                    this.SendAdjustment(VirtualKeyCode.VK_ADD, ModifierKey.ControlAlt, VirtualKeyCode.VK_SUBTRACT, ModifierKey.ControlAlt, diff);
                    break;

                case "Shadows":
                    this.ActivateTab(5);
                    this.SendAdjustment(VirtualKeyCode.VK_S, ModifierKey.ControlShift, VirtualKeyCode.VK_S, ModifierKey.AltShift, diff);
                    break;

                case "Sharpening":
                    this.ActivateTab(6);
                    this.SendAdjustment(VirtualKeyCode.VK_F, ModifierKey.AltShift, VirtualKeyCode.VK_J, ModifierKey.AltShift, diff);
                    break;

                case "Structure":
                    this.ActivateTab(5);
                    this.SendAdjustment(VirtualKeyCode.VK_M, ModifierKey.ControlShift, VirtualKeyCode.VK_M, ModifierKey.ControlShift | ModifierKey.Alt, diff);
                    break;

                case "Temperature":
                    this.ActivateTab(4);
                    this.SendAdjustment(VirtualKeyCode.VK_ADD, ModifierKey.Shift, VirtualKeyCode.VK_SUBTRACT, ModifierKey.Shift, diff);
                    break;

                case "Tint":
                    this.ActivateTab(4);
                    this.SendAdjustment(VirtualKeyCode.VK_ADD, ModifierKey.AltShift, VirtualKeyCode.VK_SUBTRACT, ModifierKey.AltShift, diff);
                    break;

                // In DrawMask mode no tab is activated first, so the G shortcuts go straight to
                // the open mask. In every other mode tab 5 is brought forward first.
                case "Vignette":
                    if (this._toolMode == ToolMode.DrawMask)
                    {
                        this.SendAdjustment(VirtualKeyCode.VK_G, ModifierKey.ControlShift, VirtualKeyCode.VK_G, ModifierKey.AltShift, diff);
                    }
                    else
                    {
                        this.ActivateTab(5);
                        this.SendAdjustment(VirtualKeyCode.VK_G, ModifierKey.ControlShift, VirtualKeyCode.VK_G, ModifierKey.AltShift, diff);
                    }
                    break;

                case "Brightness":
                    this.ActivateTab(5);
                    this.SendAdjustment(VirtualKeyCode.VK_W, ModifierKey.ControlShift, VirtualKeyCode.VK_W, ModifierKey.AltShift, diff);
                    break;

                case "Vibrance":
                    break;

                // Unknown adjustments are traced and otherwise ignored.
                default:
                    Tracer.Trace($"Unknown adjustment '{adjustmentName}'");
                    break;
            }
        }

        /// <summary>
        /// Turns a signed dial change into repeated key presses: the sign picks the shortcut and
        /// the magnitude sets the count. A diff of -3 sends the negative key and modifier three
        /// times, +1 sends the positive pair once, and 0 sends nothing. Each press is a separate
        /// SendCommand call.
        /// </summary>
        private void SendAdjustment(VirtualKeyCode keyCodePositive, ModifierKey modPositive, VirtualKeyCode keyCodeNegative, ModifierKey modNegative, Int32 valueDiff)
        {
            if (valueDiff == 0) return;
            var keyCode = keyCodePositive;
            var mod = modPositive;
            if (valueDiff < 0)
            {
                valueDiff = -valueDiff;
                keyCode = keyCodeNegative;
                mod = modNegative;
            }
            for (Int32 i = 0; i < valueDiff; i++)
            {
                this.SendCommand(keyCode, mod);
            }
        }

        /// <summary>
        /// One bit per color, so _colorFilter can hold any mix. Red is 1 and Pink is 64, and all
        /// seven colors set give 127.
        /// </summary>
        [Flags]
        private enum Colors
        {
            None   = 0,
            Red    = 1 << 0,
            Yellow = 1 << 1,
            Green  = 1 << 2,
            Blue   = 1 << 3,
            Purple = 1 << 4,
            Orange = 1 << 5,
            Pink   = 1 << 6
        }

        /// <summary>
        /// Star bits for _startFilter, from Star1 at 1 up to Star5 at 16. All five set give 31.
        /// </summary>
        [Flags]
        private enum Stars
        {
            None  = 0,
            Star1 = 1 << 0,
            Star2 = 1 << 1,
            Star3 = 1 << 2,
            Star4 = 1 << 3,
            Star5 = 1 << 4
        }

        /// <summary>
        /// Pan is zero, so a new instance starts in Pan, and every tool toggle returns to it.
        /// </summary>
        private enum ToolMode
        {
            Pan = 0,
            DrawMask,
            Crop,
            RemoveSpotTool,
            RotationStraighten,
            GradientMask,
            KeyStone,
            PickWhiteBalance,
            EraseMaskTool
        }
    }
}
