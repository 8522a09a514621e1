/*
 * Runs the tray side of the application: a form that stays hidden, owns the notification icon and
 * its context menu, and acts as the INativeGui handed to NativeApi. StartService starts NativeApi
 * with this form and then EvteFen on top of it, and menu handlers and public methods later reach
 * devices, profiles and state through EvteFen. Each time the menu opens it is rebuilt from live
 * state (languages, per-device profile lists, connected-device details, Bluetooth pairing) and
 * then translated through the plugin localization engine created when the window handle appears.
 * Work from other threads is marshalled to the UI thread, and a close request only hides the form
 * until CloseFromAnyThread allows closing and exits the application. It also starts and stops the
 * external configuration program, shows balloon tips and answers keyboard, modifier and idle-timer
 * queries from the native layer.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Media;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    // ----------------------------------------------------------------------------

    public class MainForm : Form, INativeGui
    {
        // ------------------------------------------------------------------------

        private INativeApi _nativeApi;

        /// <summary>
        /// Core service object built in StartService from the started native API; almost every menu
        /// handler reads device, profile and state managers through it, so those handlers assume
        /// StartService has run.
        /// </summary>
        private EvteFen _evteFen;

        /// <summary>
        /// Passed to base.SetVisibleCore in place of the requested visibility, so the form stays
        /// hidden whenever this is false; OnLostFocus resets it to false.
        /// </summary>
        private bool _allowFormVisible;

        /// <summary>
        /// Read by MainForm_FormClosing: while false, a close request is cancelled and the form
        /// only hides; CloseFromAnyThread sets it to true just before exiting.
        /// </summary>
        private bool _allowFormClosing;

        /// <summary>
        /// Created in InitLocalization when the handle is created; menu building, translation and
        /// XLIFF export all read it, and it stays null if creation throws.
        /// </summary>
        private PluginLocalizationEngine _localization;

        private Int32 _radialMenuHotKeyIndex = -1;

        // ------------------------------------------------------------------------

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>
        /// Win32 state of one virtual key; the high bit of the returned short is set while the key
        /// is down, which GetModifierKeys tests for the two Windows keys.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetKeyState(int nVirtKey);

        private const uint ES_CONTINUOUS = 0x80000000;

        /// <summary>
        /// Combined with the next flag in ResetSystemIdleTimer; because ES_CONTINUOUS is not
        /// included there, each call resets the system and display idle timers once rather than
        /// holding them.
        /// </summary>
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;

        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        // ------------------------------------------------------------------------

        public MainForm()
            : base()
        {
            // Builds the tray icon, the context menu items and their event wiring; the form itself
            // is set not to appear in the taskbar.
            this.InitializeComponent();
        }

        // ------------------------------------------------------------------------

        public Boolean StartService()
        {
            // The splash form is disposed when the using block ends, so it can be visible only
            // while the two services start.
            using (var splashForm = new SplashForm("Zalbevan.RalvivioWin.Resources.StartingZalbevan_en.png"))
            {
                // The splash is shown only when the command line carries the showSplashScreen
                // option; otherwise it is created and disposed without being seen.
                if (new CommandLine().HasOption("showSplashScreen"))
                {
                    splashForm.Show();
                }

                // NativeApi receives this form as its INativeGui. It is started before
                // EvteFen, which is constructed with it.
                this._nativeApi = new NativeApi(this);
                this._nativeApi.Start();

                this._evteFen = new EvteFen(this._nativeApi);
                // When EvteFen fails to start the method returns false with the native API still
                // running and both fields set; StopService handles that state through its
                // null-conditional calls.
                if (!this._evteFen.Start())
                {
                    return false;
                }

                return true;
            }
        }

        // ------------------------------------------------------------------------

        public void StopService()
        {
            // Stops in the reverse order of StartService, EvteFen before the native API it was
            // built on; clearing the fields makes a second call do nothing.
            this._evteFen?.Stop();
            this._evteFen = null;

            this._nativeApi?.Stop();
            this._nativeApi = null;
        }

        // ------------------------------------------------------------------------

        protected override void SetVisibleCore(Boolean value)
        {
            // Set initial form visibility
            base.SetVisibleCore(this._allowFormVisible);
        }

        // ------------------------------------------------------------------------

        protected override void OnHandleCreated(EventArgs e)
        {
            // The tray icon is set first so the notify icon has an image before it is made visible
            // below; which icon depends on _updateAvailable.
            this.SetTrayIcon();
            // The localization engine must exist before WriteStringsToLocalize, which reads its
            // plugin name.
            this.InitLocalization();
            // Exports the menu's designer texts at startup under the after-load directory
            // extension; the matching before-unload export runs in MainForm_FormClosing.
            this.WriteStringsToLocalize(LocalizationEngine.AfterLoadExtension);

            this.notifyIcon.Visible = true;

            // Any command-line argument equal to config, ignoring case, opens the configuration
            // program on a separate task once the handle exists.
            if (Environment.GetCommandLineArgs().FirstOrDefault(a => a.EqualsNoCase("config")) != null)
            {
                Helpers.StartNewTask(this.OpenConfigurationWindow);
            }
        }

        // ------------------------------------------------------------------------

        private void MainForm_Load(Object sender, EventArgs e)
        {
            this.notifyIcon.Visible = true;
        }

        // ------------------------------------------------------------------------

        private void MainForm_FormClosing(Object sender, FormClosingEventArgs e)
        {
            // Closing proceeds only after CloseFromAnyThread set the flag; the localizable strings
            // are then exported once more before the close goes through.
            if (this._allowFormClosing)
            {
                this.WriteStringsToLocalize(LocalizationEngine.BeforeUnloadExtension);

                e.Cancel = false;
            }
            else
            {
                // Any other close, such as the user closing the window, becomes a hide through
                // OnLostFocus and is cancelled, so the tray process keeps running.
                this.OnLostFocus(e);

                e.Cancel = true;
            }
        }

        // ------------------------------------------------------------------------

        protected override void OnLostFocus(EventArgs e)
        {
            // Clears the visibility flag as well as hiding, so later SetVisibleCore calls keep the
            // form hidden.
            this.ShowInTaskbar = false;
            this._allowFormVisible = false;

            this.Hide();
        }

        // ------------------------------------------------------------------------

        private void contextMenuStrip_Opening(Object sender, CancelEventArgs e)
        {
            // Read once per opening: Control and Shift held together, with Alt not held, reveal
            // the advanced settings, connected-device and Bluetooth sections for this opening
            // only.
            var advancedSettingsIsVisible = this.IsControlShiftPressed();

            // The Internal submenu with the debugging tools appears only when Helpers reports an
            // internal version.
            this.internalToolStripMenuItem.Visible = Helpers.IsInternalVersion;

            // Populate change language options
            this.changeLanguageToolStripMenuItem.DropDownItems.Clear();
            // Current and supported languages come from the shared localization manager; the
            // language submenu is cleared and rebuilt on every opening.
            var currentLanguage = (EvteFen.LocalizationManager.Instance as LocalizationEngine).CurrentLanguage;
            foreach (var language in (EvteFen.LocalizationManager.Instance as LocalizationEngine).SupportedLanguages)
            {
                var displayLanguage = language;

                try
                {
                    // The label is the native name of the culture named by the first two letters
                    // of the code, with an upper-case first letter; for fr-FR the culture fr gives
                    // français, shown as Français. A code shorter than two letters or an unknown
                    // culture throws, and the raw code stays as the label.
                    displayLanguage = new System.Globalization.CultureInfo(language.Substring(0, 2)).NativeName.FirstCharToUpper();
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, "Cannot get '" + language + "' language display name");
                }

                var languageMenuItem = new ToolStripMenuItem(displayLanguage);
                // The current language is checked and gets no Tag or click handler, so clicking it
                // changes nothing; every other item carries its language code for
                // changeLanguageToolStripMenuItem_Click.
                languageMenuItem.Checked = currentLanguage.EqualsNoCase(language);
                if (!languageMenuItem.Checked)
                {
                    languageMenuItem.Tag = language;
                    languageMenuItem.Click += this.changeLanguageToolStripMenuItem_Click;
                }
                this.changeLanguageToolStripMenuItem.DropDownItems.Add(languageMenuItem);
            }

            // Advanced settings
            this.advancedSettingsToolStripMenuItem.Visible = advancedSettingsIsVisible;

            // Update zalbevan
            this.updateZalbevanToolStripMenuItem.Visible = this._updateAvailable;

            // Device items are inserted after the Internal menu item
            var mainMenu = this.contextMenuStrip.ToDropDownMenu(this.internalToolStripMenuItem);

            // Populate device settings
            foreach (var deviceType in Service.SupportedDevices.DeviceTypes)
            {
                // A section is added only for supported device types that currently have at least
                // one device.
                if (this._evteFen.EvteFen2.DeviceManager.HasDevices(deviceType))
                {
                    PopulateDeviceSettings(deviceType);
                }
            }

            // Populate device info
            this.toolStripMenuItemConnectedDevices.Visible = advancedSettingsIsVisible;
            this.connectedDevicesToolStripMenuItem.Visible = advancedSettingsIsVisible;
            // With advanced mode on, the Connected Devices header and its separator stay visible
            // only if at least one device is listed; hasDevices turns true on the first device.
            if (advancedSettingsIsVisible)
            {
                var hasDevices = false;

                // Create the insertion point after the Connected Devices header
                mainMenu.SetInsertionPointAfter(this.connectedDevicesToolStripMenuItem);

                foreach (var deviceInfo in this._evteFen.EvteFen2.DeviceManager.GetDevices())
                {
                    // Each connected device gets its own submenu, inserted after the Connected
                    // Devices header.
                    AddConnectedDeviceInfo(deviceInfo);
                    hasDevices = true;
                }

                this.toolStripMenuItemConnectedDevices.Visible = hasDevices;
                this.connectedDevicesToolStripMenuItem.Visible = hasDevices;
            }

            // Populate Bluetooth submenu
            this.toolStripMenuItemBluetooth.Visible = advancedSettingsIsVisible;
            this.bluetoothToolStripMenuItem.Visible = advancedSettingsIsVisible;
            this.bluetoothEnableDisableToolStripMenuItem.Visible = advancedSettingsIsVisible;
            this.bluetoothPairToolStripMenuItem.Visible = advancedSettingsIsVisible;
            if (advancedSettingsIsVisible)
            {
                // The item's Tag holds DO_NOT_TRANSLATE, which keeps TranslateContextMenuStrip
                // from replacing the text chosen here from the current Bluetooth state.
                this.bluetoothEnableDisableToolStripMenuItem.Text = this._evteFen.EvteFen2.DeviceManager.IsBluetoothEnabled()
                    ? this._localization.FormatString(
                        "Disable Bluetooth")
                    : this._localization.FormatString("Enable Bluetooth");

                // Only ZalbevanCtfamily devices connected over USB are offered; each entry's Tag
                // is the device ID, and its label says Pair or Unpair according to the current
                // pairing of its serial number.
                var bluetoothMenu = this.bluetoothPairToolStripMenuItem.ToDropDownMenu();
                foreach (var deviceInfo in this._evteFen.EvteFen2.DeviceManager.GetDevices(DeviceType.ZalbevanCtfamily))
                {
                    if (deviceInfo.IsUsbConnection)
                    {
                        var isPaired = this._evteFen.EvteFen2.DeviceManager.IsBluetoothDevicePaired(deviceInfo.SerialNumberString);
                        bluetoothMenu.AppendMenuItem(
                            this._localization.FormatString(isPaired ? "Unpair" : "Pair") + " " + deviceInfo.SerialNumberString,
                            null,
                            this.bluetoothPairToolStripMenuItem_Click,
                            deviceInfo.DeviceId);
                    }
                }

                this.bluetoothNoDevicesToolStripMenuItem.Visible = this.bluetoothPairToolStripMenuItem.DropDownItems.Count == 0;
            }

            // Translation runs last, after every dynamic item exists, and walks the whole menu
            // tree recursively.
            this.TranslateContextMenuStrip(this.contextMenuStrip.Items);

            // --------------------------------------------------------------------

            void PopulateDeviceSettings(DeviceType deviceType)
            {
                // Each device section is a separator, a header with the device type's display
                // name, a Dynamic Mode toggle tagged with the device type, and a Change Profile
                // submenu.
                mainMenu.InsertSeparator();
                mainMenu.InsertHeader(deviceType.GetDisplayName());

                var followActiveApplicationMenuItem = mainMenu.InsertMenuItem(this._localization.GetString("Dynamic Mode"), null, this.followActiveApplicationToolStripMenuItem_Click, deviceType);
                followActiveApplicationMenuItem.SetToolTipText(this._localization.GetString("Follow Active Application"));
                // The toggle's check mark mirrors the follow-active-application mode stored for
                // this device type.
                followActiveApplicationMenuItem.Checked = this._evteFen.StateManager.GetFollowActiveApplicationMode(deviceType);

                var profilesSubMenu = mainMenu.InsertMenuItem(this._localization.GetString("Change Profile"), null);
                PopulateProfilesToChange(deviceType, profilesSubMenu.ToDropDownMenu());
            }

            // --------------------------------------------------------------------

            void PopulateProfilesToChange(DeviceType deviceType, DropDownMenu profileChangeMenu)
            {
                try
                {
                    // currentProfileName is the default profile of the device type's current
                    // application; AddMenuItemClickProfileToChange checks items against it.
                    var currentApplication = this._evteFen.StateManager.GetCurrentApplication(deviceType);
                    var currentProfileName = this._evteFen.ProfileManager.GetDefaultApplicationProfileName(deviceType, currentApplication.Name);

                    var supportedApplications = this._evteFen.ProfileManager.GetApplications(deviceType)
                        .OrderBy(p => p.DisplayName);

                    // In follow mode only one application's profiles are listed: the last seen
                    // application if the profile manager knows it, otherwise the current
                    // application; with neither, the Change Profile item is disabled.
                    if (this._evteFen.StateManager.GetFollowActiveApplicationMode(deviceType))
                    {
                        var lastSeenApplicationName = this._evteFen.StateManager.GetLastSeenApplicationName(deviceType);
                        var application = this._evteFen.ProfileManager.GetApplication(deviceType, lastSeenApplicationName) ?? this._evteFen.StateManager.GetCurrentApplication(deviceType);

                        if (application == null)
                        {
                            profileChangeMenu.ParentMenuItem.Enabled = false;
                        }
                        else
                        {
                            var profileName = this._evteFen.ProfileManager.GetDefaultApplicationProfileName(deviceType, application.Name);

                            profileChangeMenu.AppendHeader(String.Format(this._localization.GetString("{0} Profiles"), application.DisplayName), application.GetIconImage());

                            foreach (var profile in application.Profiles)
                            {
                                // Here the check mark is recomputed against the shown
                                // application's default profile, replacing the one
                                // AddMenuItemClickProfileToChange set from the current
                                // application.
                                AddMenuItemClickProfileToChange(application.Name, profile, null).Checked = profile.Name.EqualsNoCase(profileName);
                            }
                        }
                    }
                    else
                    {
                        // SYSTEM PROFILES

                        profileChangeMenu.AppendHeader(this._localization.GetString("System Profiles"));

                        // Outside follow mode the list has two parts: the default application's
                        // profiles as system profiles, then one entry per other application,
                        // sorted by display name, each standing for that application's default
                        // profile.
                        var defaultApplication = this._evteFen.ProfileManager.GetDefaultApplication(deviceType);
                        var defaultApplicationIcon = defaultApplication.GetIconImage();

                        if (defaultApplication != null)
                        {
                            foreach (var profile in defaultApplication.Profiles)
                            {
                                AddMenuItemClickProfileToChange(defaultApplication.Name, profile, defaultApplicationIcon);
                            }
                        }

                        // APPLICATION PROFILES

                        profileChangeMenu.AppendSeparator();
                        profileChangeMenu.AppendHeader(this._localization.GetString("Application Profiles"));

                        foreach (var supportedApp in supportedApplications)
                        {
                            // The default application is skipped here because its profiles are
                            // already listed as system profiles above.
                            if (supportedApp.Name.EqualsNoCase(defaultApplication.Name))
                            {
                                continue;
                            }

                            var profile = this._evteFen.ProfileManager.GetDefaultApplicationProfile(deviceType, supportedApp.Name);
                            AddMenuItemClickProfileToChange(supportedApp.Name, profile, supportedApp.GetIconImage())
                                .ToolTipText = supportedApp.DisplayName;
                        }
                    }

                    // Both modes end with a separator and an entry that opens the configuration
                    // program.
                    profileChangeMenu.AppendSeparator();
                    profileChangeMenu.AppendMenuItem(this._localization.GetString("Configure Profiles"), null, this.configureToolStripMenuItem_Click);

                    // ------------------------------------------------------------

                    ToolStripMenuItem AddMenuItemClickProfileToChange(String applicationName, Service.ApplicationProfile profile, Image profileIcon)
                    {
                        // The Tag packs device type, application name and profile name joined by a
                        // vertical bar, such as Type|AppName|ProfileName, which
                        // profileChangeToolStripMenuItem_Click splits back into its three parts.
                        var toolStripMenuItem = profileChangeMenu.AppendMenuItem(profile.DisplayName, profileIcon, this.profileChangeToolStripMenuItem_Click, $"{deviceType}|{applicationName}|{profile.Name}");
                        toolStripMenuItem.Checked = profile.Name.EqualsNoCase(currentProfileName);

                        return toolStripMenuItem;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while building the list is logged and the whole Change Profile
                    // item is disabled instead of being left half-filled.
                    Tracer.Error(ex, "Cannot populate profile change menu");

                    profileChangeMenu.ParentMenuItem.Enabled = false;
                }
            }

            // --------------------------------------------------------------------

            void AddConnectedDeviceInfo(Service.DeviceInfo deviceInfo)
            {
                // The device's submenu item carries the DeviceInfo itself as its Tag.
                var deviceInfoMenu = mainMenu.InsertMenuItem(deviceInfo.Type.GetDisplayName(), null, null, deviceInfo).ToDropDownMenu();

                // Information
                if (deviceInfo.Type.IsZalbevanCtFamily())
                {
                    // The serial number is a nested item whose Tag is the serial string, so
                    // clicking it copies the number to the clipboard.
                    deviceInfoMenu.AppendMenuItem(this._localization.GetString("Serial Number"), null)
                        .ToDropDownMenu()
                        .AppendMenuItem(deviceInfo.SerialNumberString, null, this.copyStringTagToolStripMenuItem_Click, deviceInfo.SerialNumberString);
                }

                // Image rotation
                if (deviceInfo.Type.IsZalbevanCtFamily())
                {
                    // Rotation is read only when the device state is a DeviceState20; otherwise
                    // the value is null and no rotation item gets a check mark.
                    var currentImageRotation = (this._evteFen.StateManager.GetDeviceState(deviceInfo.DeviceId) as Service.Devices.RalvivioDevices.DeviceState20)?.GetImageRotation();

                    var rotateImageMenu = deviceInfoMenu.AppendMenuItem(this._localization.GetString("Rotate Display"), null).ToDropDownMenu();
                    var index = 0;
                    // The four rotations map to indexes 0 to 3 in order, and the stored rotation
                    // is compared with the index rather than the degrees: a stored 2 checks the
                    // 180 degree item.
                    foreach (var rotation in new Int32[] { 0, 90, 180, 270 })
                    {
                        var subMenu = rotateImageMenu.AppendMenuItem(rotation == 0 ? this._localization.GetString("Don't rotate") : this._localization.FormatString("Rotate {0}° clockwise", rotation), null, this.rotateImageToolStripMenuItem_Click);
                        subMenu.Checked = currentImageRotation == index;
                        // The checked item gets no Tag, so clicking the current rotation does
                        // nothing; the others carry the device ID and their index for
                        // rotateImageToolStripMenuItem_Click.
                        subMenu.Tag = subMenu.Checked ? null : new RotateImageData(deviceInfo.DeviceId, index);

                        index++;
                    }
                }
            }
        }

        // ------------------------------------------------------------------------

        private void TranslateContextMenuStrip(ToolStripItemCollection items)
        {
            // The first call receives the top-level items; the recursion below reaches every
            // submenu level.
            foreach (var item in items)
            {
                if (item is ToolStripItem menuItem && this.CanBeLocalized(menuItem))
                {
                    // An item keeps its current text when its ID has no translation or when its
                    // Tag contains DO_NOT_TRANSLATE.
                    if (this._localization.TryGetString(this.GetMenuLocalizationId(menuItem), out var localization))
                    {
                        menuItem.Text = localization;
                    }
                }

                if (item is ToolStripMenuItem subMenuItem)
                {
                    this.TranslateContextMenuStrip(subMenuItem.DropDownItems);
                }
            }
        }

        // ------------------------------------------------------------------------

        private void advancedSettingsToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            // The form is created through Invoke so it is built on the UI thread; every click
            // opens a new settings window that gets the embedded AppIcon256.ico icon.
            this.Invoke(new MethodInvoker(() =>
            {
                var icon = this.GetIcon("AppIcon256.ico");

                var settingsForm = new SettingsForm(this._evteFen, icon);
                settingsForm.Show();
            }));
        }

        // ------------------------------------------------------------------------

        private Boolean IsControlShiftPressed()
        {
            // Exact comparison: Control and Shift must both be down and Alt must not be.
            return (Control.ModifierKeys == (Keys.Shift | Keys.Control));
        }

        // ------------------------------------------------------------------------

        private void notifyIcon_DoubleClick(Object sender, EventArgs e)
        {
            // A Control+Shift double-click on the tray icon opens the advanced settings instead of
            // the configuration program.
            if (this.IsControlShiftPressed())
            {
                // Exposed experimental settings
                this.advancedSettingsToolStripMenuItem.PerformClick();
                return;
            }

            this.OpenConfigurationWindow();
        }

        // ------------------------------------------------------------------------

        private void notifyIcon_MouseUp(Object sender, MouseEventArgs e)
        {
        }

        // ------------------------------------------------------------------------

        private void configureToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            this.OpenConfigurationWindow();
        }

        // ------------------------------------------------------------------------

        private void updateZalbevanToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            Helpers.StartProcess("https://vendor.example/get-started");
        }

        // ------------------------------------------------------------------------

        private void helpToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            Helpers.StartProcess("https://support.vendor.example/");
        }

        // ------------------------------------------------------------------------

        private void legalToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            Helpers.StartProcess("https://vendor.example/legal");
        }

        // ------------------------------------------------------------------------

        private void aboutToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            // The About box is modal, so this handler returns only after it closes.
            var aboutForm = new AboutForm();
            aboutForm.ShowDialog();
        }

        // ------------------------------------------------------------------------

        private void troubleshooterToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            Helpers.StartZalbevanExecutable("LoupeDiag.exe");
        }

        // ------------------------------------------------------------------------

        private void enableTracingToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            // Old logs are removed before file logging starts, so a later export holds only the
            // trace written from this point.
            Tracer.ClearLogDirectory();
            Tracer.EnableLogFile(true);
        }

        // ------------------------------------------------------------------------

        private void disableTracingToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            // File logging stops first so the log files are no longer being written when they are
            // zipped.
            Tracer.EnableLogFile(false);

            try
            {
                // The name carries a local time stamp in yyyyMMddTHHmmss form, so exports made in
                // different seconds get different names.
                var zipFileName = "Zalbevan-Logs-" + DateTime.Now.ToString("yyyyMMddTHHmmss") + ".zip";
                var zipFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), zipFileName);
                // With includeBaseDirectory true the log directory itself is the root entry of the
                // archive; an existing file of the same name or any other failure lands in the
                // catch and is only traced at verbose level.
                ZipFile.CreateFromDirectory(Tracer.GetLogFileDirectory(), zipFilePath, CompressionLevel.Fastest, true);

                this.ShowBalloonTip("Logs are copied to " + zipFileName + " file on your desktop", "", BalloonTipIcon.Info);

                // After the notice, the new archive is selected in Windows Explorer.
                WindowsExplorer.SelectFile(zipFilePath);
            }
            catch (Exception ex)
            {
                Tracer.Verbose(ex, "Cannot create zip file");
            }
        }

        // ------------------------------------------------------------------------

        private void restartToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            // The tool is looked for next to the entry assembly first, then at the fixed install
            // path under Program Files (x86); if neither file exists the click does nothing.
            var commandLineToolPath = Path.Combine(Assembly.GetEntryAssembly().GetFilePath(), "LoupeTool.exe");
            if (!File.Exists(commandLineToolPath))
            {
                commandLineToolPath = Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%"), "Zalbevan", "Ralvivio", "Ralvivio.exe");
            }

            if (File.Exists(commandLineToolPath))
            {
                Tracer.Trace("Starting '" + commandLineToolPath + "' 'restart'");

                Helpers.StartProcess(commandLineToolPath, "restart");
            }
        }

        // ------------------------------------------------------------------------

        private void exitToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            // Same route as StopZalbevan: allows the close and exits the application on the UI
            // thread.
            this.CloseFromAnyThread();
        }

        // ------------------------------------------------------------------------

        private void zalbevanCTDebuggerToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            Helpers.StartZalbevanExecutable("RalvivioDeviceDebugger.exe");
        }

        // ------------------------------------------------------------------------

        private void loupededckCTVideoPlayerToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            Helpers.StartZalbevanExecutable("ZalbevanVideoPlayer.exe");
        }

        // ------------------------------------------------------------------------

        private void zalbevanDebugToolToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            Helpers.StartZalbevanExecutable("LoupeTool.exe", "ui");
        }

        // ------------------------------------------------------------------------

        private void rotateImageToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            // Only items built with a RotateImageData Tag act; the checked rotation item, whose
            // Tag is null, is ignored.
            var rotateImageData = (sender as ToolStripMenuItem)?.Tag as RotateImageData;
            if (rotateImageData != null)
            {
                (this._evteFen.StateManager.GetDeviceState(rotateImageData.DeviceId) as Service.Devices.RalvivioDevices.DeviceState20)?.SetImageRotation(rotateImageData.ImageRotation);
            }
        }

        // ------------------------------------------------------------------------

        private void bluetoothEnableDisableToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            Tracer.Trace("Toggling Bluetooth support");

            // Reads the current state, requests the opposite, then reads it again only for the
            // trace; the warning balloon depends solely on the value EnableBluetooth returned.
            var enabled = this._evteFen.EvteFen2.DeviceManager.IsBluetoothEnabled();
            Tracer.Trace($"Bluetooth enabled {enabled}");

            var success = this._evteFen.EvteFen2.DeviceManager.EnableBluetooth(!enabled);
            enabled = this._evteFen.EvteFen2.DeviceManager.IsBluetoothEnabled();
            Tracer.Trace($"Bluetooth enabled {enabled}");

            if (!success)
            {
                this.ShowBalloonTip("Operation failed. Check that Bluetooth is enabled in Windows Settings", "", BalloonTipIcon.Warning);
            }
        }

        // ------------------------------------------------------------------------

        private void bluetoothPairToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            // The Tag is the device ID set when the Pair submenu was built; the device is looked
            // up again and the click ends with a trace if it is no longer found.
            var tag = (sender as ToolStripMenuItem)?.Tag;
            Tracer.Trace($"Toggling device '{tag}' Bluetooth pairing");

            if (tag is String deviceId)
            {
                var deviceInfo = this._evteFen.EvteFen2.DeviceManager.GetDevice(deviceId);
                if (deviceInfo == null)
                {
                    Tracer.Trace("Device not found");
                    return;
                }

                var result = this._evteFen.EvteFen2.DeviceManager.IsBluetoothDevicePaired(deviceInfo.SerialNumberString);
                Tracer.Trace($"Device paired {result}");

                // Pairing is toggled, a paired serial being unpaired and an unpaired one paired,
                // and then read back to decide the next step.
                this._evteFen.EvteFen2.DeviceManager.PairBluetoothDevice(deviceInfo.SerialNumberString, !result);
                result = this._evteFen.EvteFen2.DeviceManager.IsBluetoothDevicePaired(deviceInfo.SerialNumberString);
                Tracer.Trace($"Device paired {result}");

                // The device's own Bluetooth state is checked after the pairing change.
                var bluetoothEnabled = deviceInfo.IsBluetoothEnabled();
                Tracer.Trace($"Device Bluetooth enabled {bluetoothEnabled}");

                // Windows might pair the device without enabling Bluetooth - enable it manually
                if (result && !bluetoothEnabled)
                {
                    Tracer.Trace("Enable device Bluetooth");

                    deviceInfo.EnableBluetooth(true);
                    bluetoothEnabled = deviceInfo.IsBluetoothEnabled();
                    Tracer.Trace($"Device Bluetooth enabled {bluetoothEnabled}");
                }
            }
        }

        // ------------------------------------------------------------------------

        private void InitLocalization()
        {
            try
            {
                // The executing assembly and its name identify this plugin to the localization
                // manager; on failure the error is traced and _localization stays null.
                var pluginAssembly = Assembly.GetExecutingAssembly();
                this._localization = EvteFen.LocalizationManager.Instance.CreatePluginLocalizationEngine(pluginAssembly, pluginAssembly.GetName().Name);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Cannot init localiozation of 'Ralvivio'");
            }
        }

        // ------------------------------------------------------------------------

        private void WriteStringsToLocalize(String directoryExtension)
        {
            try
            {
                // Debug build or Debugger attached or Internal version
                if (!(Helpers.IsInternalVersion || Helpers.IsDebuggerAttached() || Helpers.IsDebugBuild()))
                {
                    return;
                }

                var pluginAssembly = Assembly.GetExecutingAssembly();
                // The XLIFF file path is derived from the directory extension and this assembly,
                // with no plugin image size.
                var xliffFilePath = XliffFileWriter.CreateXliffFilePath(directoryExtension, pluginAssembly, PluginImageSize.None);

                using (var xliffFileWriter = new XliffFileWriter(xliffFilePath))
                {
                    // One section named after the plugin holds the assembly's resource strings and
                    // a group for the context menu, named from the plugin and menu names.
                    xliffFileWriter.WriteStartSection(ActionString.ToString(this._localization.PluginName));
                    xliffFileWriter.WriteResourceStrings(pluginAssembly, this._localization.PluginName);
                    xliffFileWriter.WriteStartGroup(ActionString.ToString(this._localization.PluginName, this.contextMenuStrip.Name));
                    this.WriteStringsToLocalize(xliffFileWriter, this.contextMenuStrip.Items);
                    xliffFileWriter.WriteEndGroup();
                    xliffFileWriter.WriteEndSection();
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Cannot extract localizable strings from 'Ralvivio'");
            }
        }

        // ------------------------------------------------------------------------

        private void WriteStringsToLocalize(XliffFileWriter xliffFileWriter, ToolStripItemCollection toolStripItemCollection)
        {
            foreach (ToolStripItem item in toolStripItemCollection)
            {
                // Items whose Tag contains DO_NOT_TRANSLATE and items with empty text are skipped;
                // only the texts present at the moment of export are written.
                if (this.CanBeLocalized(item) && !String.IsNullOrEmpty(item.Text))
                {
                    xliffFileWriter.WriteString(this.GetMenuLocalizationId(item), item.Text);
                }

                // Check sub items
                if ((item as ToolStripMenuItem) is ToolStripMenuItem subMenu && subMenu.DropDownItems.Count > 0)
                {
                    // Recurses into submenus that have items, so nested entries such as the
                    // Internal tools are exported too.
                    this.WriteStringsToLocalize(xliffFileWriter, subMenu.DropDownItems);
                }
            }
        }

        // ------------------------------------------------------------------------

        private Boolean CanBeLocalized(ToolStripItem toolStripItem)
        {
            // A null or non-string Tag counts as localizable; only a string Tag containing
            // DO_NOT_TRANSLATE, in any letter case, excludes the item.
            return !((toolStripItem.Tag as String)?.ContainsNoCase("DO_NOT_TRANSLATE") ?? false);
        }

        // ------------------------------------------------------------------------

        private String GetMenuLocalizationId(ToolStripItem toolStripItem)
        {
            // The ID joins plugin name, menu name and item name; export and translation both build
            // it here, so renaming a designer item changes its ID and it no longer matches earlier
            // translations.
            return ActionString.ToString(this._localization.PluginName, this.contextMenuStrip.Name, toolStripItem.Name);
        }

        // ------------------------------------------------------------------------

        private void followActiveApplicationToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            // The Tag is the DeviceType stored when the Dynamic Mode item was inserted; the click
            // inverts the stored mode for that type.
            var deviceType = (DeviceType)(sender as ToolStripMenuItem).Tag;
            var currentValue = this._evteFen.StateManager.GetFollowActiveApplicationMode(deviceType);
            this._evteFen.StateManager.SetFollowActiveApplicationMode(deviceType, !currentValue);
        }

        // ------------------------------------------------------------------------

        private void profileChangeToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            // Tag format from AddMenuItemClickProfileToChange: part 0 is the device type, part 1
            // the application name, part 2 the profile name.
            var tagParts = ((sender as ToolStripMenuItem).Tag as String).SplitCsv('|');
            var deviceType = tagParts[0].ToDeviceType();
            var applicationName = tagParts[1];
            var profileName = tagParts[2];

            // The chosen profile first becomes the application's default; the application is then
            // made current only when its name differs, ignoring case, from the current one.
            this._evteFen.ProfileManager.SetDefaultApplicationProfile(deviceType, applicationName, profileName);

            // Make the application current if it is not already
            var isActiveApplicationActive = this._evteFen.StateManager.GetCurrentApplicationName(deviceType);
            if (!applicationName.EqualsNoCase(isActiveApplicationActive))
            {
                this._evteFen.StateManager.SetCurrentApplicationName(deviceType, applicationName);
            }
        }

        // ------------------------------------------------------------------------

        private void changeLanguageToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            // Only language items that are not current carry a string Tag; the current item and
            // the parent Language item have none, so their clicks are ignored.
            var selectedLanguage = (sender as ToolStripMenuItem)?.Tag as String;
            if (selectedLanguage != null)
            {
                (Service.LocalizationManager.Instance as LocalizationEngine).SetCurrentLanguage(selectedLanguage);
            }
        }

        // ------------------------------------------------------------------------

        private void copyStringTagToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            var stringToCopy = (sender as ToolStripMenuItem)?.Tag as String;
            if (stringToCopy != null)
            {
                // Clipboard.SetText rejects an empty string, so empty tags are skipped.
                if (!String.IsNullOrEmpty(stringToCopy))
                {
                    Clipboard.SetText(stringToCopy);
                }
            }
        }

        // ------------------------------------------------------------------------

        protected override void Dispose(Boolean disposing)
        {
            // The container owns the notify icon and the context menu, so disposing it also
            // disposes them.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        // ------------------------------------------------------------------------

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Its Name is part of every menu localization ID built by GetMenuLocalizationId.
        /// </summary>
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem configureToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem legalToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem3;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem enableTracingToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem disableTracingToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem restartToolStripMenuItem;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ToolStripMenuItem updateZalbevanToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItemConnectedDevices;
        private System.Windows.Forms.ToolStripMenuItem troubleshooterToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem internalToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem5;
        private System.Windows.Forms.ToolStripMenuItem zalbevanCTDebuggerToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem zalbevanDebugToolToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem loupededckCTVideoPlayerToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem connectedDevicesToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem4;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItemBluetooth;
        private System.Windows.Forms.ToolStripMenuItem bluetoothToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem bluetoothEnableDisableToolStripMenuItem;
        /// <summary>
        /// Parent of the pairing entries added at opening; it also holds the no-devices item
        /// created in the designer.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem bluetoothPairToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem changeLanguageToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem bluetoothNoDevicesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem advancedSettingsToolStripMenuItem;

        // ------------------------------------------------------------------------

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.configureToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.changeLanguageToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.advancedSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.updateZalbevanToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.internalToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.zalbevanCTDebuggerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.loupededckCTVideoPlayerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem5 = new System.Windows.Forms.ToolStripSeparator();
            this.zalbevanDebugToolToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemConnectedDevices = new System.Windows.Forms.ToolStripSeparator();
            this.connectedDevicesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemBluetooth = new System.Windows.Forms.ToolStripSeparator();
            this.bluetoothToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.bluetoothEnableDisableToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.bluetoothPairToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.bluetoothNoDevicesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem4 = new System.Windows.Forms.ToolStripSeparator();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.legalToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
            this.enableTracingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.disableTracingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.troubleshooterToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.restartToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
            this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
            this.notifyIcon.MouseUp += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseUp);
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.configureToolStripMenuItem,
            this.changeLanguageToolStripMenuItem,
            this.advancedSettingsToolStripMenuItem,
            this.updateZalbevanToolStripMenuItem,
            this.internalToolStripMenuItem,
            this.toolStripMenuItemConnectedDevices,
            this.connectedDevicesToolStripMenuItem,
            this.toolStripMenuItemBluetooth,
            this.bluetoothToolStripMenuItem,
            this.bluetoothEnableDisableToolStripMenuItem,
            this.bluetoothPairToolStripMenuItem,
            this.toolStripMenuItem4,
            this.helpToolStripMenuItem,
            this.legalToolStripMenuItem,
            this.aboutToolStripMenuItem,
            this.toolStripMenuItem3,
            this.enableTracingToolStripMenuItem,
            this.disableTracingToolStripMenuItem,
            this.troubleshooterToolStripMenuItem,
            this.restartToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.contextMenuStrip.Name = "contextMenuStrip";
            this.contextMenuStrip.Size = new System.Drawing.Size(253, 424);
            this.contextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip_Opening);
            // 
            // configureToolStripMenuItem
            // 
            this.configureToolStripMenuItem.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.configureToolStripMenuItem.Name = "configureToolStripMenuItem";
            this.configureToolStripMenuItem.Size = new System.Drawing.Size(252, 22);
            this.configureToolStripMenuItem.Text = "Open Zalbevan...";
            this.configureToolStripMenuItem.Click += new System.EventHandler(this.configureToolStripMenuItem_Click);
            // 
            // changeLanguageToolStripMenuItem
            // 
            this.changeLanguageToolStripMenuItem.Name = "changeLanguageToolStripMenuItem";
            this.changeLanguageToolStripMenuItem.Size = new System.Drawing.Size(252, 22);
            this.changeLanguageToolStripMenuItem.Text = "Language";
            this.changeLanguageToolStripMenuItem.Click += new System.EventHandler(this.changeLanguageToolStripMenuItem_Click);
            // 
            // advancedSettingsToolStripMenuItem
            // 
            this.advancedSettingsToolStripMenuItem.Name = "advancedSettingsToolStripMenuItem";
            this.advancedSettingsToolStripMenuItem.Size = new System.Drawing.Size(252, 22);
            this.advancedSettingsToolStripMenuItem.Text = "Advanced Settings (Experimental)";
            this.advancedSettingsToolStripMenuItem.Visible = false;
            this.advancedSettingsToolStripMenuItem.Click += new System.EventHandler(this.advancedSettingsToolStripMenuItem_Click);
            // 
            // updateZalbevanToolStripMenuItem
            // 
            this.updateZalbevanToolStripMenuItem.Name = "updateZalbevanToolStripMenuItem";
            this.updateZalbevanToolStripMenuItem.Size = new System.Drawing.Size(252, 22);
            this.updateZalbevanToolStripMenuItem.Text = "Download Zalbevan update";
            this.updateZalbevanToolStripMenuItem.Visible = false;
            this.updateZalbevanToolStripMenuItem.Click += new System.EventHandler(this.updateZalbevanToolStripMenuItem_Click);
            // 
            // internalToolStripMenuItem
            // 
            this.internalToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.zalbevanCTDebuggerToolStripMenuItem,
            this.loupededckCTVideoPlayerToolStripMenuItem,
            this.toolStripMenuItem5,
            this.zalbevanDebugToolToolStripMenuItem});
            this.internalToolStripMenuItem.Name = "internalToolStripMenuItem";
            this.internalToolStripMenuItem.Size = new System.Drawing.Size(252, 22);
            this.internalToolStripMenuItem.Text = "Internal";
            // 
            // zalbevanCTDebuggerToolStripMenuItem
            // 
            this.zalbevanCTDebuggerToolStripMenuItem.Name = "zalbevanCTDebuggerToolStripMenuItem";
            this.zalbevanCTDebuggerToolStripMenuItem.Size = new System.Drawing.Size(226, 22);
            this.zalbevanCTDebuggerToolStripMenuItem.Text = "Zalbevan CT Debugger...";
            this.zalbevanCTDebuggerToolStripMenuItem.Click += new System.EventHandler(this.zalbevanCTDebuggerToolStripMenuItem_Click);
            // 
            // loupededckCTVideoPlayerToolStripMenuItem
            // 
            this.loupededckCTVideoPlayerToolStripMenuItem.Name = "loupededckCTVideoPlayerToolStripMenuItem";
            this.loupededckCTVideoPlayerToolStripMenuItem.Size = new System.Drawing.Size(226, 22);
            this.loupededckCTVideoPlayerToolStripMenuItem.Text = "Zalbevan CT Video Player...";
            this.loupededckCTVideoPlayerToolStripMenuItem.Click += new System.EventHandler(this.loupededckCTVideoPlayerToolStripMenuItem_Click);
            // 
            // toolStripMenuItem5
            // 
            this.toolStripMenuItem5.Name = "toolStripMenuItem5";
            this.toolStripMenuItem5.Size = new System.Drawing.Size(223, 6);
            // 
            // zalbevanDebugToolToolStripMenuItem
            // 
            this.zalbevanDebugToolToolStripMenuItem.Name = "zalbevanDebugToolToolStripMenuItem";
            this.zalbevanDebugToolToolStripMenuItem.Size = new System.Drawing.Size(226, 22);
            this.zalbevanDebugToolToolStripMenuItem.Text = "Zalbevan Debug Tool...";
            this.zalbevanDebugToolToolStripMenuItem.Click += new System.EventHandler(this.zalbevanDebugToolToolStripMenuItem_Click);
            // 
            // toolStripMenuItemConnectedDevices
            // 
            this.toolStripMenuItemConnectedDevices.Name = "toolStripMenuItemConnectedDevices";
            this.toolStripMenuItemConnectedDevices.Size = new System.Drawing.Size(249, 6);
            // 
            // connectedDevicesToolStripMenuItem
            // 
            this.connectedDevicesToolStripMenuItem.Enabled = false;
            this.connectedDevicesToolStripMenuItem.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.connectedDevicesToolStripMenuItem.Name = "connectedDevicesToolStripMenuItem";
            this.connectedDevicesToolStripMenuItem.Size = new System.Drawing.Size(252, 22);
            this.connectedDevicesToolStripMenuItem.Text = "Connected Devices";
            // 
            // toolStripMenuItemBluetooth
            // 
            this.toolStripMenuItemBluetooth.Name = "toolStripMenuItemBluetooth";
            this.toolStripMenuItemBluetooth.Size = new System.Drawing.Size(249, 6);
            this.toolStripMenuItemBluetooth.Visible = false;
            // 
            // bluetoothToolStripMenuItem
            // 
            this.bluetoothToolStripMenuItem.Enabled = false;
            this.bluetoothToolStripMenuItem.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bluetoothToolStripMenuItem.Name = "bluetoothToolStripMenuItem";
            this.bluetoothToolStripMenuItem.Size = new System.Drawing.Size(252, 22);
            this.bluetoothToolStripMenuItem.Text = "Bluetooth (Experimental)";
            this.bluetoothToolStripMenuItem.Visible = false;
            // 
            // bluetoothEnableDisableToolStripMenuItem
            // 
            this.bluetoothEnableDisableToolStripMenuItem.Name = "bluetoothEnableDisableToolStripMenuItem";
            this.bluetoothEnableDisableToolStripMenuItem.Size = new System.Drawing.Size(252, 22);
            this.bluetoothEnableDisableToolStripMenuItem.Tag = "DO_NOT_TRANSLATE";
            this.bluetoothEnableDisableToolStripMenuItem.Text = "Switch Bluetooth On/Off";
            this.bluetoothEnableDisableToolStripMenuItem.Visible = false;
            this.bluetoothEnableDisableToolStripMenuItem.Click += new System.EventHandler(this.bluetoothEnableDisableToolStripMenuItem_Click);
            // 
            // bluetoothPairToolStripMenuItem
            // 
            this.bluetoothPairToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.bluetoothNoDevicesToolStripMenuItem});
            this.bluetoothPairToolStripMenuItem.Name = "bluetoothPairToolStripMenuItem";
            this.bluetoothPairToolStripMenuItem.Size = new System.Drawing.Size(252, 22);
            this.bluetoothPairToolStripMenuItem.Text = "Pair Device";
            this.bluetoothPairToolStripMenuItem.Visible = false;
            // 
            // bluetoothNoDevicesToolStripMenuItem
            // 
            this.bluetoothNoDevicesToolStripMenuItem.Name = "bluetoothNoDevicesToolStripMenuItem";
            this.bluetoothNoDevicesToolStripMenuItem.Size = new System.Drawing.Size(330, 22);
            this.bluetoothNoDevicesToolStripMenuItem.Text = "No Zalbevan CT devices are connected via USB";
            // 
            // toolStripMenuItem4
            // 
            this.toolStripMenuItem4.Name = "toolStripMenuItem4";
            this.toolStripMenuItem4.Size = new System.Drawing.Size(249, 6);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(252, 22);
            this.helpToolStripMenuItem.Text = "Support";
            this.helpToolStripMenuItem.Click += new System.EventHandler(this.helpToolStripMenuItem_Click);
            // 
            // legalToolStripMenuItem
            // 
            this.legalToolStripMenuItem.Name = "legalToolStripMenuItem";
            this.legalToolStripMenuItem.Size = new System.Drawing.Size(252, 22);
            this.legalToolStripMenuItem.Text = "Legal";
            this.legalToolStripMenuItem.Click += new System.EventHandler(this.legalToolStripMenuItem_Click);
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(252, 22);
            this.aboutToolStripMenuItem.Text = "About...";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // toolStripMenuItem3
            // 
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Size = new System.Drawing.Size(249, 6);
            // 
            // enableTracingToolStripMenuItem
            // 
            this.enableTracingToolStripMenuItem.Name = "enableTracingToolStripMenuItem";
            this.enableTracingToolStripMenuItem.Size = new System.Drawing.Size(252, 22);
            this.enableTracingToolStripMenuItem.Text = "Enable Tracing";
            this.enableTracingToolStripMenuItem.Visible = false;
            this.enableTracingToolStripMenuItem.Click += new System.EventHandler(this.enableTracingToolStripMenuItem_Click);
            // 
            // disableTracingToolStripMenuItem
            // 
            this.disableTracingToolStripMenuItem.Name = "disableTracingToolStripMenuItem";
            this.disableTracingToolStripMenuItem.Size = new System.Drawing.Size(252, 22);
            this.disableTracingToolStripMenuItem.Text = "Disable Tracing";
            this.disableTracingToolStripMenuItem.Visible = false;
            this.disableTracingToolStripMenuItem.Click += new System.EventHandler(this.disableTracingToolStripMenuItem_Click);
            // 
            // troubleshooterToolStripMenuItem
            // 
            this.troubleshooterToolStripMenuItem.Name = "troubleshooterToolStripMenuItem";
            this.troubleshooterToolStripMenuItem.Size = new System.Drawing.Size(252, 22);
            this.troubleshooterToolStripMenuItem.Text = "Troubleshooter";
            this.troubleshooterToolStripMenuItem.Click += new System.EventHandler(this.troubleshooterToolStripMenuItem_Click);
            // 
            // restartToolStripMenuItem
            // 
            this.restartToolStripMenuItem.Name = "restartToolStripMenuItem";
            this.restartToolStripMenuItem.Size = new System.Drawing.Size(252, 22);
            this.restartToolStripMenuItem.Text = "Restart Zalbevan";
            this.restartToolStripMenuItem.Click += new System.EventHandler(this.restartToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(252, 22);
            this.exitToolStripMenuItem.Text = "Stop Zalbevan";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(491, 246);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Zalbevan";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.contextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        // ------------------------------------------------------------------------

        private delegate void ExecuteThreadSafeDelegate(Action action);

        /// <summary>
        /// Created on the first cross-thread call and reused by both invoke methods.
        /// </summary>
        private ExecuteThreadSafeDelegate _executeThreadSafeDelegate;

        // ------------------------------------------------------------------------

        private void ExecuteThreadSafe(Action action)
        {
            // Reached through the cached delegate on the UI thread, where InvokeRequired is false,
            // so the nested call runs the action directly.
            this.InvokeOnMainThread(action);
        }

        // ------------------------------------------------------------------------

        public void InvokeOnMainThread(Action action)
        {
            // From another thread, Invoke blocks until the action has run on the UI thread; on the
            // UI thread the action runs immediately.
            if (this.InvokeRequired)
            {
                if (this._executeThreadSafeDelegate == null)
                {
                    this._executeThreadSafeDelegate = new ExecuteThreadSafeDelegate(this.ExecuteThreadSafe);
                }

                this.Invoke(this._executeThreadSafeDelegate, new Object[] { action });
                return;
            }

            action();
        }

        // ------------------------------------------------------------------------

        public void BeginInvokeOnMainThread(Action action)
        {
            if (this.InvokeRequired)
            {
                if (this._executeThreadSafeDelegate == null)
                {
                    this._executeThreadSafeDelegate = new ExecuteThreadSafeDelegate(this.ExecuteThreadSafe);
                }

                // The queued call returns at once; the action runs later on the UI thread.
                this.BeginInvoke(this._executeThreadSafeDelegate, new Object[] { action });
                return;
            }

            // On the UI thread the action is started through the delegate's own asynchronous
            // BeginInvoke instead of running inline.
            action.BeginInvoke(null, null);
        }

        // ------------------------------------------------------------------------

        public void StopZalbevan()
        {
            // Entry point for the native layer; it may be called from any thread.
            this.CloseFromAnyThread();
        }

        // ------------------------------------------------------------------------

        private void CloseFromAnyThread()
        {
            // The flag must be set before Application.Exit so MainForm_FormClosing lets the close
            // through instead of hiding the form.
            this._allowFormClosing = true;

            // Close on main thread
            this.InvokeOnMainThread(Application.Exit);
        }

        // ------------------------------------------------------------------------

        private Bitmap GetBitmap(String imagefileName)
        {
            using (var stream = this.GetStream(imagefileName))
            {
                return new Bitmap(stream);
            }
        }

        // ------------------------------------------------------------------------

        private Icon GetIcon(String iconName)
        {
            using (var stream = this.GetStream(iconName))
            {
                // The icon is built from an embedded resource stream that is disposed when the
                // using block ends.
                return new Icon(stream);
            }
        }

        // ------------------------------------------------------------------------

        private Stream GetStream(String fileName)
        {
            // The file name is first resolved to an embedded resource, which is then opened as a
            // stream.
            return EmbeddedResources.GetStream(EmbeddedResources.FindFile(fileName));
        }

        // ------------------------------------------------------------------------

        private void SetTrayIcon(String iconName)
        {
            Tracer.Trace("Tray icon: '" + iconName + "'");

            // Release resources to prevent emptying resources which may be used elsewhere
            if (this.notifyIcon.Icon != null)
            {
                this.notifyIcon.Icon.Dispose();
                this.notifyIcon.Icon = null;
            }

            // Assign new icon
            this.notifyIcon.Icon = this.GetIcon(iconName);
        }

        // ------------------------------------------------------------------------

        private void SetTrayIcon()
        {
            // The update flag chooses both the icon with the dot and the matching tooltip text;
            // ShowUpdateAvailable calls this after changing the flag.
            this.SetTrayIcon(this._updateAvailable ? "TrayIconDot32.ico" : "TrayIcon32.ico");
            this.notifyIcon.Text = this._updateAvailable ? "Zalbevan Update Available" : "Zalbevan";
        }

        // ------------------------------------------------------------------------

        private String _lastBalloonTipText;

        /// <summary>
        /// Together with _lastBalloonTipText it suppresses a repeat of the same text within five
        /// seconds.
        /// </summary>
        private DateTime _lastBalloonTipTime;

        /// <summary>
        /// Runs on the UI thread through ExecuteThreadSafe; only the text takes part in duplicate
        /// detection, not the title or icon.
        /// </summary>
        public void ShowBalloonTip(String text, String title, BalloonTipIcon balloonTipIcon)
        {
            try
            {
                this.ExecuteThreadSafe(() =>
                {
                    Tracer.Trace("Balloon tip: '" + title + "' / '" + text + "'");

                    // Do not show repeated balloon tips too often
                    if (text.Equals(this._lastBalloonTipText) && (DateTime.Now - this._lastBalloonTipTime).TotalSeconds < 5)
                    {
                        // For example, the same text 3 seconds after the last shown tip returns
                        // here, while 6 seconds later it is shown; the time is recorded only when
                        // a tip is actually shown.
                        return;
                    }

                    this.notifyIcon.BalloonTipTitle = title;
                    this.notifyIcon.BalloonTipText = text;
                    // Maps the application's icon value to the WinForms tooltip icon; any unknown
                    // value falls back to no icon.
                    switch (balloonTipIcon)
                    {
                        case BalloonTipIcon.None:
                            this.notifyIcon.BalloonTipIcon = ToolTipIcon.None;
                            break;

                        case BalloonTipIcon.Info:
                            this.notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                            break;

                        case BalloonTipIcon.Warning:
                            this.notifyIcon.BalloonTipIcon = ToolTipIcon.Warning;
                            break;

                        case BalloonTipIcon.Error:
                            this.notifyIcon.BalloonTipIcon = ToolTipIcon.Error;
                            break;

                        default:
                            this.notifyIcon.BalloonTipIcon = ToolTipIcon.None;
                            break;
                    }

                    this.notifyIcon.Visible = true;
                    // The icon is made visible first because a balloon needs a visible notify
                    // icon; 5000 is the requested display time in milliseconds.
                    this.notifyIcon.ShowBalloonTip(5000);

                    this._lastBalloonTipText = text;
                    this._lastBalloonTipTime = DateTime.Now;
                });

                // Runs even when the balloon was suppressed, and passes the overlay's error icon
                // whatever balloonTipIcon was.
                this._evteFen.Overlay.Show(text, Service.ZalbevanOverlayPrimaryIcon.Error);
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside the UI-thread call reach this catch through Invoke and
                // are only logged as a warning.
                Tracer.Warning("Cannot show balloon tip", ex);
            }
        }

        // ------------------------------------------------------------------------

        public void Beep()
        {
            try
            {
                // A failure to play the system sound is traced and ignored.
                SystemSounds.Beep.Play();
            }
            catch (Exception ex)
            {
                Tracer.Trace("Cannot beep", ex);
            }
        }

        // ------------------------------------------------------------------------

        public void OpenConfigurationWindow()
        {
            try
            {
                Tracer.Trace("Open configuration application");

                // Find config app in local directory
                var configAppPath = Path.GetDirectoryName(Application.ExecutablePath);
                // The configuration program is looked for in the configui2 subfolder next to the
                // running executable.
                configAppPath = Path.Combine(configAppPath, @"configui2\ZalbevanConfig.exe");
                var arguments = this._evteFen.GetConfigurationWindowCommandLineArguments();

                // The working directory is the program's own folder, and UseShellExecute starts it
                // through the shell.
                var processStartInfo = new ProcessStartInfo(configAppPath, arguments)
                {
                    WorkingDirectory = Path.GetDirectoryName(configAppPath),
                    UseShellExecute = true,
                };

                Tracer.Trace($"Starting UI app '{processStartInfo.FileName}' with command line '{processStartInfo.Arguments}' in '{processStartInfo.WorkingDirectory}'");

                var process = Process.Start(processStartInfo);
                Tracer.Trace($"UI app started: {process.Id} '{process.ProcessName}'");
            }
            catch (Exception ex)
            {
                // Any failure, including a missing executable, is logged as an error and not
                // rethrown.
                Tracer.Error(ex, "Cannot start config UI");
            }
        }

        // ------------------------------------------------------------------------

        public void CloseConfigurationWindow()
        {
            // Both process names are handled the same way, one after the other.
            StopProcess("ZalbevanConfiguration");
            StopProcess("ZalbevanConfig");

            // Internal method
            void StopProcess(String processName)
            {
                try
                {
                    Tracer.Trace("Closing configuration application process '" + processName + "'");

                    var runningProcesses = GetRunningProcesses(processName);
                    if (runningProcesses.Count == 0)
                    {
                        return;
                    }

                    // First try to close main window which gives UI app a chance to warn about unsaved changes
                    foreach (var process in runningProcesses)
                    {
                        try
                        {
                            Tracer.Trace($"Closing main window of process {process.Id}");
                            // CloseMainWindow only posts a close request; it returns false when
                            // the process has no main window or the message cannot be sent.
                            if (!process.CloseMainWindow())
                            {
                                Tracer.Warning("Cannot send message to main window");
                            }
                        }
                        catch (Exception ex)
                        {
                            Tracer.Warning(ex, $"Cannot close main window of process {process.Id}");
                        }
                    }

                    // Wait for main window to close
                    System.Threading.Thread.Sleep(1000);

                    // After the one-second wait, processes still running are listed again and the
                    // rest are killed.
                    runningProcesses = GetRunningProcesses(processName);
                    if (runningProcesses.Count == 0)
                    {
                        return;
                    }

                    // Kill remaining processes
                    foreach (var process in runningProcesses)
                    {
                        try
                        {
                            Tracer.Trace($"Killing process {process.Id}");
                            process.Kill();

                            // Waits for at most 20 checks spaced 50 ms apart, about one second; if
                            // HasExited is first true on the third check, the trace reads 100ms.
                            for (var i = 0; i < 20; i++)
                            {
                                if (process.HasExited)
                                {
                                    Tracer.Trace($"Process exited in {i * 50}ms");
                                    break;
                                }

                                System.Threading.Thread.Sleep(50);
                            }
                        }
                        catch (Exception ex)
                        {
                            Tracer.Trace(ex, $"Cannot kill process {process.Id}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Trace("Cannot stop process '" + processName + "'", ex);
                }
            }

            // Keeps only processes that IsRunning reports as running; a lookup error is traced and
            // the processes collected so far are returned.
            List<Process> GetRunningProcesses(String processName)
            {
                var runningProcesses = new List<Process>();

                try
                {
                    // Process lookup uses names without the .exe suffix, unlike the snapshot
                    // entries compared in IsConfigurationWindowProcess.
                    var processes = Process.GetProcessesByName(processName);

                    Tracer.Trace($"{processes.Length} processes found with name '{processName}'");

                    if (processes.Length == 0)
                    {
                        return runningProcesses;
                    }

                    foreach (var process in processes)
                    {
                        if (process.IsRunning())
                        {
                            runningProcesses.Add(process);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, "Cannot get processes with name '" + processName + "'");
                }

                Tracer.Trace($"{runningProcesses.Count} processes are running");

                return runningProcesses;
            }
        }

        // ------------------------------------------------------------------------

        public Boolean IsConfigurationWindowOpen()
        {
            try
            {
                var isRunning = false;

                // Walks the system process list; returning false from the callback on the first
                // match ends the enumeration early.
                Win32ApiHelpers.EnumerateProcesses(processEntry =>
                {
                    if (IsConfigurationWindowProcess(processEntry))
                    {
                        // Stop enumerating once a config UI process is found
                        isRunning = true;

                        return false;
                    }

                    return true;
                });

                return isRunning;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Cannot get config UI status");

                // Any error while enumerating counts as not open.
                return false;
            }
        }

        // ------------------------------------------------------------------------

        private Boolean IsConfigurationWindowProcess(Win32ApiHelpers.PROCESSENTRY32 processEntry)
        {
            // Compares the snapshot's executable file name, extension included, against the two
            // names, ignoring case.
            return processEntry.szExeFile.EqualsNoCase("ZalbevanConfiguration.exe")
                || processEntry.szExeFile.EqualsNoCase("ZalbevanConfig.exe");
        }

        // ------------------------------------------------------------------------

        public void ResetSystemIdleTimer()
        {
            // The call returns the previous execution state, with 0 meaning it failed.
            var result = SetThreadExecutionState(ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
            if (result == 0)
            {
                Tracer.Warning("SetThreadExecutionState failed");
            }
        }

        // ------------------------------------------------------------------------

        public ModifierKey GetModifierKeys()
        {
            var modifierKeys = default(ModifierKey);
            var windowsKeys = Control.ModifierKeys;

            void CheckKey(ModifierKey modifierKey, Keys windowsKey)
            {
                // Every bit of windowsKey must be present in the current modifiers. The Win keys
                // are not modifier bits, so their key state is read separately for Meta.
                if (windowsKey == (windowsKeys & windowsKey))
                {
                    modifierKeys |= modifierKey;
                }
            }

            // For example, with Control and Shift held the result is Shift | Control, and Meta is
            // added below when either Windows key is down.
            CheckKey(ModifierKey.Shift, Keys.Shift);
            CheckKey(ModifierKey.Control, Keys.Control);
            CheckKey(ModifierKey.Alt, Keys.Alt);
            // Both key states are combined before the high bit is tested, so either the left or
            // the right Windows key sets Meta.
            if (((GetKeyState((Int32)Keys.LWin) | GetKeyState((Int32)Keys.RWin)) & 0x8000) != 0)
            {
                modifierKeys |= ModifierKey.Meta;
            }

            Tracer.Trace($"Modifier keys '{windowsKeys}'");
            Tracer.Trace($"Modifier keys '{modifierKeys}'");

            return modifierKeys;
        }

        // ------------------------------------------------------------------------

        public Int32 GetKeyboardDelay()
        {
            // 0       = 250 ms
            // 1       = 500 ms
            // 2       = 750 ms
            // 3       = 1 s
            return (SystemInformation.KeyboardDelay + 1) * 250;
        }

        // ------------------------------------------------------------------------

        public Int32 GetKeyboardSpeed()
        {
            // 0       = 33ms approximately (30 repetitions/second)
            // 31      = 380ms approximately (2½ repetitions/second)
            return Convert.ToInt32(((31 - SystemInformation.KeyboardSpeed) * 11.83) + 33.3);
        }

        // ------------------------------------------------------------------------

        private Boolean _updateAvailable;

        public void ShowUpdateAvailable(Boolean updateAvailable, String version, String downloadUrl)
        {
            // Only a change of the flag refreshes the tray icon; repeated calls with the same
            // value return here.
            if (this._updateAvailable == updateAvailable)
            {
                return;
            }

            this._updateAvailable = updateAvailable;

            // Reset tray icon to update dot
            this.notifyIcon.Visible = false;
            // Hiding the icon around the swap and then showing it again refreshes the tray with
            // the new image and tooltip.
            this.SetTrayIcon();
            this.notifyIcon.Visible = true;
        }

        // ------------------------------------------------------------------------

        public Int32 GetDoubleClickTime()
        {
            // Windows double-click interval in milliseconds.
            return SystemInformation.DoubleClickTime;
        }

        // --------------------------------------------------------------------

        private class RotateImageData
        {
            /// <summary>
            /// The device ID is used to look up the device state on click; ImageRotation holds the
            /// rotation index 0 to 3, not degrees.
            /// </summary>
            public String DeviceId { get; }

            public Int32 ImageRotation { get; }

            public RotateImageData(String deviceId, Int32 imageRotation)
            {
                this.DeviceId = deviceId;
                this.ImageRotation = imageRotation;
            }
        }

        // ------------------------------------------------------------------------
    }
}
