/*
 * Hosts the tray icon and its context menu in a hidden, off-screen window, and implements the
 * INativeGui members for balloon tips, key sending, keyboard timing and the configuration window.
 * On load it starts a NativeApi built around this form, then an EvteFen built around that
 * NativeApi, and closing the form stops them in the reverse order. Two background tasks serve
 * outside requests: one answers commands on a named pipe, the other waits on a named event and
 * then closes the form. Work that touches controls from other threads is posted to the UI thread
 * through ExecuteThreadSafe or CloseFromAnyThread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

using Zalbevan;

namespace Zalbevan
{
    /// <summary>
    /// The form is never meant to be seen: it has a fixed tool-window border, stays out of the
    /// taskbar and is moved off-screen on load, so it mainly owns the NotifyIcon and its menu.
    /// </summary>
    public class MainForm : Form, INativeGui
    {
        /// <summary>
        /// Created and started in MainForm_Load, stopped and cleared in MainForm_FormClosing, so it
        /// is null before load and after closing.
        /// </summary>
        private INativeApi _nativeApi;
        /// <summary>
        /// Built over _nativeApi, so it must be created after _nativeApi and stopped before it.
        /// </summary>
        private EvteFen _evteFen;

        /// <summary>
        /// Created with the form; the named pipe's "showoverlay" command passes text to it from a
        /// background task.
        /// </summary>
        private OverlayForm _overlayForm = new OverlayForm();

        private delegate void ExecuteThreadSafeDelegate(Action action);
        /// <summary>
        /// Cached on the first call from a background thread, so later marshalled calls reuse the
        /// same delegate instead of building a new one each time.
        /// </summary>
        private MainForm.ExecuteThreadSafeDelegate _executeThreadSafeDelegate;

        /// <summary>
        /// Text and time of the last balloon tip actually shown; ShowBalloonTip uses them to drop
        /// repeats within 5 seconds.
        /// </summary>
        private string _lastBalloonTipText;
        private DateTime _lastBalloonTipTime;

        const uint ES_CONTINUOUS = 0x80000000;
        const uint ES_SYSTEM_REQUIRED = 0x00000001;
        const uint ES_DISPLAY_REQUIRED = 0x00000002;
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern uint SetThreadExecutionState(uint esFlags);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern short GetKeyState(int nVirtKey);

        /// <summary>
        /// Set by ShowUpdateAvailable and read each time the context menu opens to show or hide the
        /// update item.
        /// </summary>
        private bool _updateAvailable;

        private System.ComponentModel.IContainer components;
        private ContextMenuStrip contextMenuStrip;
        private ToolStripMenuItem configureToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem1;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripMenuItem legalToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem3;
        private ToolStripMenuItem exitToolStripMenuItem;
        private ToolStripMenuItem aboutToolStripMenuItem;
        private ToolStripMenuItem keyboardModeToolStripMenuItem;
        private ToolStripMenuItem enableTracingToolStripMenuItem;
        private ToolStripMenuItem disableTracingToolStripMenuItem;
        private ToolStripMenuItem experimentalToolStripMenuItem;
        private ToolStripMenuItem showAllActionsToolStripMenuItem;
        private ToolStripMenuItem showAllAssignedActionsToolStripMenuItem;
        private ToolStripMenuItem restartToolStripMenuItem;
        private NotifyIcon notifyIcon;
        private ToolStripMenuItem updateZalbevanToolStripMenuItem;
        private ToolStripMenuItem secondaryFunctionButtonToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem2;
        private ToolStripMenuItem troubleshooterToolStripMenuItem;
        private ToolStripMenuItem startRalvivioEmulatorToolStripMenuItem;

        public MainForm()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// On a background thread the call posts itself back to the UI thread with BeginInvoke and
        /// returns at once without waiting; on the UI thread the action runs directly. An exception
        /// thrown by a posted action therefore surfaces on the UI thread, not in the caller.
        /// </summary>
        private void ExecuteThreadSafe(Action action)
        {
            if(this.InvokeRequired)
            {
                _executeThreadSafeDelegate = _executeThreadSafeDelegate ?? this.ExecuteThreadSafe;
                this.BeginInvoke(_executeThreadSafeDelegate, action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Runs once when the form loads; the tray icon is made visible before the native services
        /// start so balloon tips can be shown as soon as they are running.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            this.notifyIcon.Text = "Zalbevan";
            SetTrayIcon("TrayIcon32");

            // Notification icon will be visible when application loads
            this.notifyIcon.Visible = true;

            // Adjust the left upper corner of the form to be at the lowest x position across all screens
            // and the lowest y position across all screens
            var x = 0;
            var y = 0;

            // x and y start at 0 and only decrease, so with one screen at the origin both stay 0.
            Screen[] allscreens = Screen.AllScreens;
            foreach(Screen screen in allscreens)
            {
                var rect = screen.Bounds;
                x = Math.Min(x, rect.Left);
                y = Math.Min(y, rect.Bottom);
            }

            // Places the form 100 pixels beyond its own width and height to the left and above the
            // computed corner, e.g. x = 0 gives Left = -(Width + 100), keeping it outside every
            // screen.
            this.Location = new System.Drawing.Point(
                x - this.Width - 100,
                y - this.Height - 100);

            // Order matters: EvteFen takes the started NativeApi in its constructor.
            _nativeApi = new NativeApi(this);
            _nativeApi.Start();

            _evteFen = new EvteFen(_nativeApi);
            _evteFen.Start();

            // Listen for incoming named pipe requests
            Task.Factory.StartNew(() =>
            {
                var namedPipeServer = new NamedPipeServer(@"RalvivioServiceNamedPipe");

                // Each request is a command line; its text is lowercased, so matching ignores
                // case. Known commands write one reply line, with an empty line serving as the
                // acknowledgement for commands that return no data; unknown commands write
                // nothing.
                namedPipeServer.Run((command, reader, writer) =>
                {
                    switch(command.ToLower())
                    {
                        case "restapiport":
                            writer.WriteLine($"{_evteFen.RestApiPort}");
                            break;

                        case "config":
                            this.OpenConfigurationWindow();
                            writer.WriteLine($"");
                            break;
                        case "showoverlay":
                            // "showoverlay" reads a second line from the same request as the text
                            // to display, and shows it on a separate task so the pipe reply is not
                            // held up by the overlay.
                            var overlayText = reader.ReadLine();
                            Tracer.Warning(overlayText);
                            Task.Factory.StartNew(() =>
                            {
                                this._overlayForm.ShowText(overlayText);
                            });
                            writer.WriteLine($"");
                            break;
                            default:
                            break;
                    }
                });
            });


            // Wait for close signal
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // The named event uses manual reset; Reset clears any signal left from before,
                    // so only a signal set after this point ends the wait.
                    var eventWaitHandle = new System.Threading.EventWaitHandle(false,
                        System.Threading.EventResetMode.ManualReset,
                        @"RalvivioServiceEvent");
                    eventWaitHandle.Reset();
                    Tracer.Trace("Waiting for close signal");
                    // Blocks this task's thread until the event is set; CloseFromAnyThread then
                    // marshals the close to the UI thread.
                    eventWaitHandle.WaitOne();
                    Tracer.Trace("Close signal received, closing application");
                    this.CloseFromAnyThread();
                }
                catch(Exception exception)
                {
                    Tracer.Error("Error handling RalvivioServiceEvent", exception);
                }
            });

            // A "config" argument anywhere on the command line, matched with EqualsNoCase, opens
            // the configuration tool on a background task once loading is done.
            var args = Environment.GetCommandLineArgs();
            var configArg = args.FirstOrDefault(a => a.EqualsNoCase("config"));
            if(configArg != null)
            {
                Task.Factory.StartNew(() =>
                {
                    this.OpenConfigurationWindow();
                });
            }
        }

        private void SetTrayIcon(string iconName)
        {
            // The resource name is built as "Zalbevan.Resources.<iconName>.ico" and must match an
            // embedded icon.
            using(var iconSream = Assembly.GetExecutingAssembly().GetManifestResourceStream(@"Zalbevan.Resources." + iconName + ".ico"))
            {
                this.notifyIcon.Icon = new System.Drawing.Icon(iconSream);
            }
        }

        /// <summary>
        /// Close must run on the UI thread, so a call from elsewhere re-posts this same method with
        /// BeginInvoke and returns; the posted call then takes the direct path.
        /// </summary>
        private void CloseFromAnyThread()
        {
            if(this.InvokeRequired)
            {
                this.BeginInvoke((Action)this.CloseFromAnyThread);
                return;
            }
            Close();
        }

        /// <summary>
        /// Stops the services in the reverse order of MainForm_Load and clears the references; this
        /// runs for every close path, including the menu, the named event and StopZalbevan.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            _evteFen.Stop();
            _evteFen = null;

            _nativeApi.Stop();
            _nativeApi = null;
        }

        /// <summary>
        /// Runs each time the tray menu opens, so visibility, check marks and translated texts
        /// reflect the current state rather than the state at startup.
        /// </summary>
        private void contextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.startRalvivioEmulatorToolStripMenuItem.Visible = ZalbevanSoftwareType.PluginApiV2 == _evteFen.SoftwareType;

            this.InitSecondaryFunctionButtonMenu();

            // Localize context menu
            this.LocalizeDropDownItems(this.contextMenuStrip.Items);

            this.updateZalbevanToolStripMenuItem.Visible = _updateAvailable;
            this.keyboardModeToolStripMenuItem.Checked = _evteFen.KeyboardMode;

            // Debug items appear only when exactly Ctrl and Shift are held as the menu opens;
            // adding Alt fails the equality and hides them.
            var showDebugDialogs = Control.ModifierKeys == (Keys.Control | Keys.Shift);

            // Exactly one of the two tracing items is visible, chosen by whether the log file is
            // currently enabled.
            var logFileEnabled = Tracer.IsLogFileEnabled();
            this.enableTracingToolStripMenuItem.Visible = !logFileEnabled;
            this.disableTracingToolStripMenuItem.Visible = logFileEnabled;
            this.troubleshooterToolStripMenuItem.Visible = showDebugDialogs;
            this.experimentalToolStripMenuItem.Visible = showDebugDialogs;
        }

        /// <summary>
        /// Walks the menu tree recursively, translating each menu item's current text and then its
        /// sub-items; separators and other non-menu items are skipped.
        /// </summary>
        private void LocalizeDropDownItems(ToolStripItemCollection items)
        {
            foreach(var item in items)
            {
                if(item is ToolStripMenuItem menuItem)
                {
                    menuItem.Text = _evteFen.LocalizationManager.Translate(menuItem.Text);
                    this.LocalizeDropDownItems(menuItem.DropDownItems);
                }
            }
        }

        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            this.OpenConfigurationWindow();
        }

        private void configureToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.OpenConfigurationWindow();
        }

        private void startRalvivioEmulatorToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _evteFen.StartRalvivioDeviceEmulator();
        }

        private void updateZalbevanToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Process.Start("https://vendor.example/setup/");
        }

        private void keyboardModeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _evteFen.KeyboardMode = !_evteFen.KeyboardMode;
        }

        private void helpToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Process.Start("https://vendor.example/support/");
        }

        private void legalToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Process.Start("https://vendor.example/legal/");
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var aboutForm = new AboutForm(_evteFen.Version);
            aboutForm.ShowDialog();
        }

        /// <summary>
        /// Looks for the troubleshooter next to the entry assembly, then under the 32-bit Program
        /// Files folder; if neither file exists, nothing happens and nothing is traced.
        /// </summary>
        private void troubleshooterToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var troubleshooter = Path.Combine(Assembly.GetEntryAssembly().GetFilePath(), "LoupeDiag.exe");
            if(!File.Exists(troubleshooter))
            {
                troubleshooter = Path.Combine(Win32Helpers.GetProgramFiles32(), "Zalbevan", "Ralvivio", "LoupeDiag.exe");
            }
            if(File.Exists(troubleshooter))
            {
                Tracer.Trace($"Starting '{troubleshooter}'");
                Process.Start(troubleshooter);
            }
        }

        private void enableTracingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The log directory is emptied before logging is switched on, so the next export holds
            // only output from this tracing session.
            Tracer.ClearLogDirectory();
            Tracer.EnableLogFile(true);
        }

        /// <summary>
        /// Turns logging off, then zips the whole log directory, including the folder itself, onto
        /// the desktop, reports it in a balloon tip and selects the file in Explorer. Any failure
        /// in these steps is swallowed without a message.
        /// </summary>
        private void disableTracingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Tracer.EnableLogFile(false);

            try
            {
                var now = DateTime.Now;
                var zipFileName = Tracer.GetLogFileDirectory();
                var desktopFolder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                // The name carries the local time to the second, so exports made in different
                // seconds do not collide.
                var zipFile = $"Zalbevan-Logs-{now.ToString("yyyyMMddTHHmmss")}.zip";
                var zipPath = Path.Combine(desktopFolder, zipFile);

                System.IO.Compression.ZipFile.CreateFromDirectory(zipFileName, zipPath, System.IO.Compression.CompressionLevel.Fastest, true);
                this.ShowBalloonTip($"Logs are copied to {zipFile} file on your desktop", "", BalloonTipIcon.Info);

                Process.Start(@"explorer.exe", $"/select,\"{zipPath}\"");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prefers a tool executable next to the entry assembly and otherwise falls back to an
        /// executable under the 32-bit Program Files folder, started with the "restart" argument;
        /// if neither exists, nothing happens.
        /// </summary>
        private void restartToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var loadcarFile = Path.Combine(Assembly.GetEntryAssembly().GetFilePath(), "LoupeTool.exe");
            if(!File.Exists(loadcarFile))
            {
                var folder = Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%");
                loadcarFile = Path.Combine(folder, "Zalbevan", "Ralvivio", "Ralvivio.exe");
            }
            if(File.Exists(loadcarFile))
            {
                Tracer.Trace($"Starting '{loadcarFile}' 'restart'");
                Process.Start(loadcarFile, "restart");
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Maps the program's BalloonTipIcon to the WinForms ToolTipIcon, with unknown values
        /// falling back to None, and then shows the tip on the UI thread.
        /// </summary>
        public void ShowBalloonTip(string text, string title, BalloonTipIcon balloonTipIcon)
        {
            var notifyTipIcon = ToolTipIcon.None;
            switch(balloonTipIcon)
            {
                case BalloonTipIcon.None:
                    notifyTipIcon = ToolTipIcon.None;
                    break;
                case BalloonTipIcon.Info:
                    notifyTipIcon = ToolTipIcon.Info;
                    break;
                case BalloonTipIcon.Warning:
                    notifyTipIcon = ToolTipIcon.Warning;
                    break;
                case BalloonTipIcon.Error:
                    notifyTipIcon = ToolTipIcon.Error;
                    break;
                default:
                    notifyTipIcon = ToolTipIcon.None;
                    break;
            };

            void ShowBalloonTipAction()
            {
                Tracer.Trace($"Balloon tip: '{title}' / '{text}'");

                // Only the text is compared, so a tip with the same text but a different title or
                // icon is also dropped. Example: text shown at 0 s, the same text at 3 s is
                // dropped, at 6 s it is shown again, since only shown tips update the stored time.
                if(text.Equals(this._lastBalloonTipText))
                {
                    if((DateTime.Now - this._lastBalloonTipTime).TotalSeconds < 5)
                    {
                        return;
                    }
                }

                this.notifyIcon.BalloonTipTitle = title;
                this.notifyIcon.BalloonTipText = text;
                this.notifyIcon.BalloonTipIcon = notifyTipIcon;
                this.notifyIcon.Visible = true;
                this.notifyIcon.ShowBalloonTip(5000);

                this._lastBalloonTipText = text;
                this._lastBalloonTipTime = DateTime.Now;
            }

            // When called off the UI thread, the try only covers posting the action, not the
            // action itself.
            try
            {
                this.ExecuteThreadSafe(ShowBalloonTipAction);
            }
            catch(Exception e)
            {
                Tracer.Warning("Cannot show balloon tip", e);
            }
        }

        public void Beep()
        {
            try
            {
                System.Media.SystemSounds.Beep.Play();
            }
            catch(Exception e)
            {
                Tracer.Trace("Cannot beep", e);
            }
        }

        /// <summary>
        /// Starts the configuration executable from a "configui" folder beside this executable and
        /// passes the REST API port as its only argument; a missing file or start failure is
        /// traced, not thrown.
        /// </summary>
        public void OpenConfigurationWindow()
        {
            try
            {
                Tracer.Trace("Open configuration application");
                var configToolPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "configui", "ZalbevanConfiguration.exe");

                Tracer.Trace($"Starting config UI on port {_evteFen.RestApiPort}");
                Process.Start(configToolPath, $"{_evteFen.RestApiPort}");
            }
            catch(Exception e)
            {
                Tracer.Error("Cannot start config UI", e);
            }
        }

        /// <summary>
        /// Makes up to 10 rounds, so several running instances can be ended one per round. Each
        /// round looks up a process by name, stops when none is found, asks it to exit through
        /// ExitProcess and calls KillProcess when that returns false.
        /// </summary>
        public void CloseConfigurationWindow()
        {
            try
            {
                Tracer.Trace("Close configuration application");
                var nativeMethods = new NativeMethods();
                for(var i = 0; i < 10; i++)
                {
                    var processId = nativeMethods.GetProcessId("ZalbevanConfiguration");
                    if(processId <= 0)
                    {
                        Tracer.Trace("Configuration application not found");
                        break;
                    }
                    if(nativeMethods.ExitProcess(processId, 2500) == false)
                    {
                        nativeMethods.KillProcess(processId);
                    }
                }
            }
            catch(Exception ex)
            {
                Tracer.Trace("Cannot stop config UI", ex);
            }
        }

        /// <summary>
        /// The keystroke is sent on the UI thread; from another thread the call returns before the
        /// key has been sent.
        /// </summary>
        public void SendKey(char keyChar, ModifierKey modifierKeys = ModifierKey.None)
        {
            this.ExecuteThreadSafe(() =>
            {
                _nativeApi.GetNativeMethods().SendKeyboardShortcut(keyChar, modifierKeys);
            });
        }

        /// <summary>
        /// Without ES_CONTINUOUS the call resets the system and display idle timers once rather
        /// than holding them; a return of 0 means the call failed.
        /// </summary>
        public void ResetSystemIdleTimer()
        {
            var result = SetThreadExecutionState(ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
            if(result == 0)
                Tracer.Warning("SetThreadExecutionState failed");
        }

        /// <summary>
        /// Builds ModifierKey flags from the current keyboard state; each flag is added only when
        /// all bits of its Keys value are set in Control.ModifierKeys.
        /// </summary>
        public ModifierKey GetModifierKeys()
        {
            var modifierKeys = ModifierKey.None;

            var windowsKeys = Control.ModifierKeys;
            void CheckKey(ModifierKey modifierKey, Keys windowsKey)
            {
                if((windowsKey & windowsKeys) == windowsKey)
                {
                    modifierKeys |= modifierKey;
                }
            }

            CheckKey(ModifierKey.Shift, Keys.Shift);
            CheckKey(ModifierKey.Control, Keys.Control);
            CheckKey(ModifierKey.Alt, Keys.Alt);
            // The Windows keys are not modifier bits, so their key state is read for Meta.
            if(((GetKeyState((Int32)Keys.LWin) | GetKeyState((Int32)Keys.RWin)) & 0x8000) != 0)
            {
                modifierKeys |= ModifierKey.Meta;
            }

            Tracer.Trace($"Modifier keys '{windowsKeys}'");
            Tracer.Trace($"Modifier keys '{modifierKeys}'");

            return modifierKeys;
        }

        /// <summary>
        /// KeyboardDelay ranges 0 to 3, giving 250 to 1000; for example a setting of 1 returns (1 +
        /// 1) * 250 = 500.
        /// </summary>
        public int GetKeyboardDelay()
        {
            return (System.Windows.Forms.SystemInformation.KeyboardDelay + 1) * 250;
        }

        /// <summary>
        /// KeyboardSpeed ranges 0 to 31 and the mapping is reversed: 31 gives 0 * 11.83 + 33.3,
        /// rounded to 33, and 0 gives 31 * 11.83 + 33.3 = 400.03, rounded to 400.
        /// </summary>
        public int GetKeyboardSpeed()
        {
            return Convert.ToInt32((31 - System.Windows.Forms.SystemInformation.KeyboardSpeed) * 11.83 + 33.3);
        }

        /// <summary>
        /// Switches the tray icon to the variant with a dot and appends a translated note to the
        /// tooltip; the stored flag also controls the update menu item the next time the menu
        /// opens.
        /// </summary>
        public void ShowUpdateAvailable(bool updateAvailable, string version, string downloadUrl)
        {
            _updateAvailable = updateAvailable;

            // Toggle visibility to refresh taskbar icon
            this.notifyIcon.Visible = false;

            this.SetTrayIcon(_updateAvailable ? "TrayIconDot32" : "TrayIcon32");
            this.notifyIcon.Text = "Zalbevan" + (_updateAvailable ? $" ({_evteFen.LocalizationManager.Translate("Update Available")})" : "");

            this.notifyIcon.Visible = true;
        }

        public void StopZalbevan()
        {
            this.CloseFromAnyThread();
        }

        public int GetDoubleClickTime()
        {
            return System.Windows.Forms.SystemInformation.DoubleClickTime;
        }

        private void showAllActionsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _evteFen.ListAllActions(false);
        }

        private void showAllAssignedActionsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _evteFen.ListAllActions(true);
        }

        /// <summary>
        /// Rebuilds the secondary Fn submenu each time the menu opens. With no connected device, or
        /// an Unknown type, the submenu is hidden and left as it was.
        /// </summary>
        private void InitSecondaryFunctionButtonMenu()
        {
            var deviceType = _evteFen.DeviceManager.GetZalbevan1ConnectedDevice()?.Type ?? DeviceType.Unknown;
            this.secondaryFunctionButtonToolStripMenuItem.Visible = (deviceType != DeviceType.Unknown);

            if(deviceType == DeviceType.Unknown)
            {
                return;
            }

            // A stored button that this device type does not have is reset to None before the
            // items are built, so exactly one item can be checked.
            if(_evteFen.SecondaryFunctionButton.IsDeviceControl(deviceType) == false)
            {
                _evteFen.SecondaryFunctionButton = DeviceControlCode.None;
            }

            // Old items are cleared before new ones are added, so the submenu never holds
            // duplicates across openings.
            this.secondaryFunctionButtonToolStripMenuItem.DropDownItems.Clear();

            // Each item keeps its DeviceControlCode in Tag, which the click handler reads back.
            void AddItem(DeviceControlCode deviceControlCode)
            {
                var item = new ToolStripMenuItem(deviceControlCode.GetDisplayName());
                item.Tag = deviceControlCode;
                item.Click += this.secondaryFunctionButtonToolStripMenuItem_Click;
                item.Checked = deviceControlCode == _evteFen.SecondaryFunctionButton;
                this.secondaryFunctionButtonToolStripMenuItem.DropDownItems.Add(item);
            }

            AddItem(DeviceControlCode.None);

            var zalbevan1Buttons = new[]
            {
                DeviceControlCode.DialDown,
                DeviceControlCode.Fn1,
                DeviceControlCode.Fn2,
            };
            var ralvivioButtons = new[]
            {
                DeviceControlCode.Button7,
                DeviceControlCode.Button8,
                DeviceControlCode.Button9,
                DeviceControlCode.Button10,
            };

            // Zalbevan1 gets DialDown, Fn1 and Fn2. Every other known type gets Button7 to
            // Button10.
            foreach(var control in deviceType == DeviceType.Zalbevan1 ? zalbevan1Buttons : ralvivioButtons)
            {
                AddItem(control);
            }
        }

        /// <summary>
        /// Stores the clicked item's code, then re-checks the submenu so only the item whose Tag
        /// equals the new setting stays checked.
        /// </summary>
        private void secondaryFunctionButtonToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if(!(sender is ToolStripMenuItem item))
            {
                return;
            }

            _evteFen.SecondaryFunctionButton = (DeviceControlCode)item.Tag;

            foreach(var dropdownItem in this.secondaryFunctionButtonToolStripMenuItem.DropDownItems)
            {
                if(dropdownItem is ToolStripMenuItem dropdownMenuItem)
                {
                    dropdownMenuItem.Checked = dropdownMenuItem.Tag is DeviceControlCode itemCode && _evteFen.SecondaryFunctionButton == itemCode;
                }
            }
        }

        /// <summary>
        /// The components container owns the NotifyIcon and the ContextMenuStrip, so disposing it
        /// also removes the tray icon.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the tray menu in display order; the emulator item is created last but placed
        /// second. The update, secondary Fn, tracing, troubleshooter and emulator items start
        /// hidden and are shown by contextMenuStrip_Opening as needed.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.notifyIcon = new NotifyIcon(this.components);
            this.contextMenuStrip = new ContextMenuStrip(this.components);
            this.configureToolStripMenuItem = new ToolStripMenuItem();
            this.updateZalbevanToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripMenuItem2 = new ToolStripSeparator();
            this.keyboardModeToolStripMenuItem = new ToolStripMenuItem();
            this.secondaryFunctionButtonToolStripMenuItem = new ToolStripMenuItem();
            this.experimentalToolStripMenuItem = new ToolStripMenuItem();
            this.showAllActionsToolStripMenuItem = new ToolStripMenuItem();
            this.showAllAssignedActionsToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripMenuItem1 = new ToolStripSeparator();
            this.helpToolStripMenuItem = new ToolStripMenuItem();
            this.legalToolStripMenuItem = new ToolStripMenuItem();
            this.aboutToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripMenuItem3 = new ToolStripSeparator();
            this.enableTracingToolStripMenuItem = new ToolStripMenuItem();
            this.disableTracingToolStripMenuItem = new ToolStripMenuItem();
            this.troubleshooterToolStripMenuItem = new ToolStripMenuItem();
            this.restartToolStripMenuItem = new ToolStripMenuItem();
            this.exitToolStripMenuItem = new ToolStripMenuItem();
            this.startRalvivioEmulatorToolStripMenuItem = new ToolStripMenuItem();
            this.contextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            //
            // notifyIcon
            //
            this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
            this.notifyIcon.DoubleClick += this.notifyIcon_DoubleClick;
            //
            // contextMenuStrip
            //
            this.contextMenuStrip.Items.AddRange(new ToolStripItem[]
            {
                this.configureToolStripMenuItem,
                this.startRalvivioEmulatorToolStripMenuItem,
                this.updateZalbevanToolStripMenuItem,
                this.toolStripMenuItem2,
                this.keyboardModeToolStripMenuItem,
                this.secondaryFunctionButtonToolStripMenuItem,
                this.experimentalToolStripMenuItem,
                this.toolStripMenuItem1,
                this.helpToolStripMenuItem,
                this.legalToolStripMenuItem,
                this.aboutToolStripMenuItem,
                this.toolStripMenuItem3,
                this.enableTracingToolStripMenuItem,
                this.disableTracingToolStripMenuItem,
                this.troubleshooterToolStripMenuItem,
                this.restartToolStripMenuItem,
                this.exitToolStripMenuItem,
            });
            this.contextMenuStrip.Name = "contextMenuStrip";
            this.contextMenuStrip.Size = new System.Drawing.Size(230, 352);
            this.contextMenuStrip.Opening += this.contextMenuStrip_Opening;
            //
            // configureToolStripMenuItem
            //
            this.configureToolStripMenuItem.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.configureToolStripMenuItem.Name = "configureToolStripMenuItem";
            this.configureToolStripMenuItem.Size = new System.Drawing.Size(229, 22);
            this.configureToolStripMenuItem.Text = "&Zalbevan Setup...";
            this.configureToolStripMenuItem.Click += this.configureToolStripMenuItem_Click;
            //
            // updateZalbevanToolStripMenuItem
            //
            this.updateZalbevanToolStripMenuItem.Name = "updateZalbevanToolStripMenuItem";
            this.updateZalbevanToolStripMenuItem.Size = new System.Drawing.Size(229, 22);
            this.updateZalbevanToolStripMenuItem.Text = "Download Zalbevan &update";
            this.updateZalbevanToolStripMenuItem.Visible = false;
            this.updateZalbevanToolStripMenuItem.Click += this.updateZalbevanToolStripMenuItem_Click;
            //
            // toolStripMenuItem2
            //
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(226, 6);
            //
            // keyboardModeToolStripMenuItem
            //
            this.keyboardModeToolStripMenuItem.Name = "keyboardModeToolStripMenuItem";
            this.keyboardModeToolStripMenuItem.Size = new System.Drawing.Size(229, 22);
            this.keyboardModeToolStripMenuItem.Text = "&Keyboard mode";
            this.keyboardModeToolStripMenuItem.Click += this.keyboardModeToolStripMenuItem_Click;
            //
            // secondaryFunctionButtonToolStripMenuItem
            //
            this.secondaryFunctionButtonToolStripMenuItem.Name = "secondaryFunctionButtonToolStripMenuItem";
            this.secondaryFunctionButtonToolStripMenuItem.Size = new System.Drawing.Size(229, 22);
            this.secondaryFunctionButtonToolStripMenuItem.Text = "Secondary &Fn Button";
            this.secondaryFunctionButtonToolStripMenuItem.Visible = false;
            //
            // experimentalToolStripMenuItem
            //
            this.experimentalToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[]
            {
                this.showAllActionsToolStripMenuItem,
                this.showAllAssignedActionsToolStripMenuItem,
            });
            this.experimentalToolStripMenuItem.Name = "experimentalToolStripMenuItem";
            this.experimentalToolStripMenuItem.Size = new System.Drawing.Size(229, 22);
            this.experimentalToolStripMenuItem.Text = "E&xperimental";
            //
            // showAllActionsToolStripMenuItem
            //
            this.showAllActionsToolStripMenuItem.Name = "showAllActionsToolStripMenuItem";
            this.showAllActionsToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
            this.showAllActionsToolStripMenuItem.Text = "Show list of all actions";
            this.showAllActionsToolStripMenuItem.Click += this.showAllActionsToolStripMenuItem_Click;
            //
            // showAllAssignedActionsToolStripMenuItem
            //
            this.showAllAssignedActionsToolStripMenuItem.Name = "showAllAssignedActionsToolStripMenuItem";
            this.showAllAssignedActionsToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
            this.showAllAssignedActionsToolStripMenuItem.Text = "Show list of assigned actions";
            this.showAllAssignedActionsToolStripMenuItem.Click += this.showAllAssignedActionsToolStripMenuItem_Click;
            //
            // toolStripMenuItem1
            //
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(226, 6);
            //
            // helpToolStripMenuItem
            //
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(229, 22);
            this.helpToolStripMenuItem.Text = "Supp&ort";
            this.helpToolStripMenuItem.Click += this.helpToolStripMenuItem_Click;
            //
            // legalToolStripMenuItem
            //
            this.legalToolStripMenuItem.Name = "legalToolStripMenuItem";
            this.legalToolStripMenuItem.Size = new System.Drawing.Size(229, 22);
            this.legalToolStripMenuItem.Text = "&Legal";
            this.legalToolStripMenuItem.Click += this.legalToolStripMenuItem_Click;
            //
            // aboutToolStripMenuItem
            //
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(229, 22);
            this.aboutToolStripMenuItem.Text = "&About...";
            this.aboutToolStripMenuItem.Click += this.aboutToolStripMenuItem_Click;
            //
            // toolStripMenuItem3
            //
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Size = new System.Drawing.Size(226, 6);
            //
            // enableTracingToolStripMenuItem
            //
            this.enableTracingToolStripMenuItem.Name = "enableTracingToolStripMenuItem";
            this.enableTracingToolStripMenuItem.Size = new System.Drawing.Size(229, 22);
            this.enableTracingToolStripMenuItem.Text = "Enable &Tracing";
            this.enableTracingToolStripMenuItem.Visible = false;
            this.enableTracingToolStripMenuItem.Click += this.enableTracingToolStripMenuItem_Click;
            //
            // disableTracingToolStripMenuItem
            //
            this.disableTracingToolStripMenuItem.Name = "disableTracingToolStripMenuItem";
            this.disableTracingToolStripMenuItem.Size = new System.Drawing.Size(229, 22);
            this.disableTracingToolStripMenuItem.Text = "Disable &Tracing";
            this.disableTracingToolStripMenuItem.Visible = false;
            this.disableTracingToolStripMenuItem.Click += this.disableTracingToolStripMenuItem_Click;
            //
            // troubleshooterToolStripMenuItem
            //
            this.troubleshooterToolStripMenuItem.Name = "troubleshooterToolStripMenuItem";
            this.troubleshooterToolStripMenuItem.Size = new System.Drawing.Size(229, 22);
            this.troubleshooterToolStripMenuItem.Text = "Troubleshooter";
            this.troubleshooterToolStripMenuItem.Visible = false;
            this.troubleshooterToolStripMenuItem.Click += this.troubleshooterToolStripMenuItem_Click;
            //
            // restartToolStripMenuItem
            //
            this.restartToolStripMenuItem.Name = "restartToolStripMenuItem";
            this.restartToolStripMenuItem.Size = new System.Drawing.Size(229, 22);
            this.restartToolStripMenuItem.Text = "&Restart Zalbevan";
            this.restartToolStripMenuItem.Click += this.restartToolStripMenuItem_Click;
            //
            // exitToolStripMenuItem
            //
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(229, 22);
            this.exitToolStripMenuItem.Text = "&Stop Zalbevan";
            this.exitToolStripMenuItem.Click += this.exitToolStripMenuItem_Click;
            //
            // startRalvivioEmulatorToolStripMenuItem
            //
            this.startRalvivioEmulatorToolStripMenuItem.Name = "startRalvivioEmulatorToolStripMenuItem";
            this.startRalvivioEmulatorToolStripMenuItem.Size = new System.Drawing.Size(229, 22);
            this.startRalvivioEmulatorToolStripMenuItem.Text = "Zalbevan Emulator...";
            this.startRalvivioEmulatorToolStripMenuItem.Visible = false;
            this.startRalvivioEmulatorToolStripMenuItem.Click += this.startRalvivioEmulatorToolStripMenuItem_Click;
            //
            // MainForm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(537, 207);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "Zalbevan";
            this.FormClosing += this.MainForm_FormClosing;
            this.Load += this.MainForm_Load;
            this.contextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
