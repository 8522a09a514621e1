/*
 * Performs native operations on the current platform. It finds, closes, kills and focuses
 * processes by id and reads their local ports. It synthesizes keyboard, media-key and mouse input,
 * runs shell commands, and focuses a browser window by page title. All input goes through one
 * InputSender: the Add methods queue events and the Send methods flush the queue, so
 * AddKeyboardShortcut may be called several times before a single SendKeyboardShortcuts sends them
 * together. Process lookups return null, -1 or false rather than throwing, and failures are
 * traced.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Zalnenor.IpHelperDotNet;

namespace Zalbevan
{
    public class NativeMethods : INativeMethods
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern short VkKeyScanExW(char ch, uint dwhkl);

        /// <summary>
        /// The one queue behind every input method here. Queued events wait for the next Send, so
        /// events queued by an earlier AddKeyboardShortcut go out with whatever is sent next.
        /// </summary>
        private InputSender _inputSender = new InputSender();

        public int[] GetProcessPorts(int processId)
        {
            // Zero or negative ids give an empty array without asking the IP helper.
            if (processId <= 0)
            {
                return new int[0];
            }

            return IpHelper.GetRowsByPid(processId).Select(row => row.LocalPort).ToArray();
        }

        public int GetProcessId(string processName)
        {
            try
            {
                // If several processes share that name, the first one returned wins. No match, or
                // any exception, gives -1.
                return Process.GetProcessesByName(processName).FirstOrDefault()?.Id ?? -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Asks the main window to close, then polls by id every 50 ms for timeout/50 rounds. A
        /// 1000 ms timeout gives 20 polls, while a timeout under 50 gives none and returns false at
        /// once. A process that is not found counts as already closed and returns true.
        /// </summary>
        public bool ExitProcess(int processId, int timeoutInMiliseconds = 0)
        {
            try
            {
                Tracer.Trace($"Closing process {processId}");
                var process = GetProcessById(processId);
                if (process == null)
                {
                    Tracer.Trace("Already closed");
                    return true;
                }

                Tracer.Trace("Closing main window");
                if (process.CloseMainWindow() == false)
                {
                    Tracer.Warning("Cannot send message to main window");
                }

                Tracer.Trace("Closing process");
                // Releases only this Process object. The loop below waits for the process itself
                // to go away.
                process.Close();
                for (int i = 0; i < timeoutInMiliseconds / 50; i++)
                {
                    if (GetProcessById(processId) == null)
                    {
                        Tracer.Trace($"Process exited in {i * 50}ms");
                        return true;
                    }
                    Thread.Sleep(50);
                }

                Tracer.Trace($"Process not exited in {timeoutInMiliseconds}ms");
                return false;
            }
            catch (Exception e)
            {
                Tracer.Trace($"Cannot exit process {processId}", e);
                return false;
            }
        }

        public void KillProcess(int processId)
        {
            try
            {
                var process = GetProcessById(processId);
                process?.Kill();
            }
            catch (Exception e)
            {
                Tracer.Trace($"Cannot kill process {processId}", e);
            }
        }

        /// <summary>
        /// Scans all processes, so an unknown id gives null instead of the exception
        /// Process.GetProcessById throws.
        /// </summary>
        private Process GetProcessById(int processId)
        {
            return Process.GetProcesses().Where(p => p.Id == processId).FirstOrDefault();
        }

        private bool GetProcessMainWindowHandle(int processId, out IntPtr mainWindowHandle)
        {
            try
            {
                // Negative ids never match. A process without a main window yields a zero handle
                // and false, and any exception also gives false.
                if (processId >= 0)
                {
                    var process = GetProcessById(processId);
                    mainWindowHandle = process?.MainWindowHandle ?? IntPtr.Zero;
                    return mainWindowHandle != IntPtr.Zero;
                }
            }
            catch
            {
            }

            mainWindowHandle = IntPtr.Zero;
            return false;
        }

        public bool IsProcessActive(int processId)
        {
            // True only when the process's main window is itself the foreground window; another of
            // its windows being in front does not count.
            return GetProcessMainWindowHandle(processId, out var mainWindow) && mainWindow == GetForegroundWindow();
        }

        public void ActivateProcess(int processId)
        {
            if (GetProcessMainWindowHandle(processId, out var mainWindowHandle))
            {
                SetForegroundWindow(mainWindowHandle);
            }
            else
            {
                // Always so off Windows, where the runtime knows no windows.
                Tracer.Trace($"Process {processId} has no main window to activate");
            }
        }

        public void SendKeyboardShortcut(char c, ModifierKey modifierKeys = 0x00)
        {
            if (!Helpers.IsWindows())
            {
                // No keyboard layout to ask elsewhere: a letter or digit gives its key as
                // KeyboardShortcut maps it, either case without Shift.
                var keyboardKey = new KeyboardShortcut(c, modifierKeys).KeyboardKey1;
                this.SendKeyboardShortcut(keyboardKey.VirtualKeyCode, keyboardKey.ModifierKey);
                return;
            }

            // The character is lowered before the layout lookup; any Shift needed then comes back
            // in the high byte of the result.
            c = char.ToLower(c);
            var keyboardLayoutId = _inputSender.GetKeyboardLayoutId();
            var vkKeyScan = VkKeyScanExW(c, keyboardLayoutId);

            // The low byte is the virtual key and the high byte the shift state. For example, a
            // result of 0x0231 gives key 0x31 with Control added to the caller's modifiers. A
            // result of -1, returned for a character with no key, gives key 0xFF with Shift,
            // Control and Alt.
            VirtualKeyCode virtualKeyCode = (VirtualKeyCode)(vkKeyScan & 0xFF);
            var shiftState = (vkKeyScan & 0xFF00) >> 8;

            void AddModKey(int flag, ModifierKey modifierKey)
            {
                // A set flag adds its modifier; modifiers the caller passed are always kept.
                if (flag == (shiftState & flag))
                {
                    modifierKeys = modifierKeys | modifierKey;
                }
            }

            AddModKey(0x01, ModifierKey.Shift);
            AddModKey(0x02, ModifierKey.Control);
            AddModKey(0x04, ModifierKey.Alt);

            Tracer.Trace($"Sending '{virtualKeyCode}' {modifierKeys}");
            AddKeyboardShortcut(virtualKeyCode, modifierKeys);
            SendKeyboardShortcuts();
        }

        public void SendKeyboardShortcut(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys = 0x00)
        {
            AddKeyboardShortcut(virtualKeyCode, modifierKeys);
            SendKeyboardShortcuts();
        }

        /// <summary>
        /// Queues a chord without sending it. Modifiers go down in the order Windows, Control, Alt,
        /// Shift, RightAlt; then the key is pressed; then the modifiers come up in reverse order,
        /// so the key sees all of them held.
        /// </summary>
        public void AddKeyboardShortcut(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys = 0x00)
        {
            Tracer.Trace($"Key {GetKeyName(virtualKeyCode, modifierKeys)}");

            void AddModKey(ModifierKey modifierKey, bool isKeyUp)
            {
                if (modifierKey == (modifierKeys & modifierKey))
                {
                    _inputSender.AddKey(modifierKey, isKeyUp);
                }
            }

            // Key down
            AddModKey(ModifierKey.LeftWindows, false);
            AddModKey(ModifierKey.Control, false);
            AddModKey(ModifierKey.Alt, false);
            AddModKey(ModifierKey.Shift, false);
            AddModKey(ModifierKey.RightAlt, false);

            // Check Caps Lock
            bool isCapsLockPressed = ((int)modifierKeys & (int)ModifierKey.CapsLock) == (int)ModifierKey.CapsLock;

            // Caps Lock is not pressed like the other modifiers; it only reaches the key press as
            // a flag.
            _inputSender.AddKeyPress(virtualKeyCode, isCapsLockPressed);

            // Key up
            AddModKey(ModifierKey.RightAlt, true);
            AddModKey(ModifierKey.Shift, true);
            AddModKey(ModifierKey.Alt, true);
            AddModKey(ModifierKey.Control, true);
            AddModKey(ModifierKey.LeftWindows, true);
        }

        public void SendKeyboardShortcuts()
        {
            _inputSender.Send();
        }

        /// <summary>
        /// Sends a single down or up event at once. The modifiers appear only in the trace and are
        /// not pressed.
        /// </summary>
        public void SendKeyboardEvent(bool isPressed, VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys = 0x00)
        {
            Tracer.Trace($"Key {GetKeyName(virtualKeyCode, modifierKeys)} {(isPressed ? "down" : "up")}");
            _inputSender.AddKey(virtualKeyCode, !isPressed, false);
            _inputSender.Send();
        }

        /// <summary>
        /// Sets the order of modifiers in a traced name. Each entry must name a ModifierKey member,
        /// since Enum.Parse throws for any other.
        /// </summary>
        private static readonly String[] ModifierNames = { "Control", "Alt", "Shift", "Meta", "RightAlt", "CapsLock" };

        /// <summary>
        /// The key as traced, its modifiers first, e.g. "Control+Shift+VK_Z": the key by the first name
        /// VirtualKeyCode declares for it, or by its number when it has none, e.g. "0xB3".
        /// </summary>
        private static String GetKeyName(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys)
        {
            // Reflection takes the first public field whose value equals the code, so when two
            // names share a value, the one declared first is used.
            var keyName = typeof(VirtualKeyCode).GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(field => (VirtualKeyCode)field.GetValue(null) == virtualKeyCode)?.Name;
            var modifiers = ModifierNames.Where(name => modifierKeys.HasFlag((ModifierKey)Enum.Parse(typeof(ModifierKey), name)));
            return String.Join("+", modifiers.Concat(new[] { keyName ?? $"0x{(Int32)virtualKeyCode:X2}" }));
        }

        public void MouseButtonDown()
        {
            // Each mouse action is queued and sent at once, together with anything still waiting
            // in the queue.
            _inputSender.AddMouseButtonDown();
            _inputSender.Send();
        }

        public void MouseButtonUp()
        {
            _inputSender.AddMouseButtonUp();
            _inputSender.Send();
        }

        public void MouseMove(int dx, int dy)
        {
            _inputSender.AddMouseMove(dx, dy);
            _inputSender.Send();
        }

        // The media keys' virtual-key codes.
        public void MediaPlayPause() => SendKeyboardShortcut((VirtualKeyCode)0xB3);

        public void MediaStop() => SendKeyboardShortcut((VirtualKeyCode)0xB2);

        public void MediaNextTrack() => SendKeyboardShortcut((VirtualKeyCode)0xB0);

        public void MediaPrevTrack() => SendKeyboardShortcut((VirtualKeyCode)0xB1);

        /// <summary>
        /// Runs the command line through cmd.exe on Windows and /bin/sh elsewhere, and waits for it.
        /// </summary>
        public int ShellExecute(string commandLine, out string output, out string error)
        {
            // Both outputs stay empty when the process cannot be started.
            output = "";
            error = "";
            try
            {
                // With /s, cmd strips only the outer quotes and keeps any quotes inside the
                // command. For sh, backslashes and double quotes are escaped first, so a command
                // containing a double quote still reaches sh as one -c argument.
                var startInfo = Helpers.IsWindows()
                    ? new ProcessStartInfo("cmd.exe", $"/s /c \"{commandLine}\"")
                    : new ProcessStartInfo("/bin/sh", $"-c \"{commandLine.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"");
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;

                using (var process = Process.Start(startInfo))
                {
                    // Both streams are read at once, so a full error pipe cannot stall the command.
                    var errorTask = process.StandardError.ReadToEndAsync();
                    output = process.StandardOutput.ReadToEnd();
                    // Waits for the error read that began before standard output was drained.
                    error = errorTask.Result;
                    process.WaitForExit();
                    // The command's own exit code; -1 when starting or reading fails.
                    return process.ExitCode;
                }
            }
            catch (Exception e)
            {
                Tracer.Trace($"Cannot run '{commandLine}'", e);
                return -1;
            }
        }

        /// <summary>
        /// Matched against each running process's name, which carries no file extension.
        /// </summary>
        private static readonly string[] BrowserProcessNames = { "chrome", "msedge", "firefox", "opera", "brave", "vivaldi", "iexplore" };

        /// <summary>
        /// Brings to the front the first browser main window whose title holds the page title. False
        /// when there is none.
        /// </summary>
        public bool ActivateBrowserProcessWithPageTitle(string pageTitle)
        {
            foreach (var process in Process.GetProcesses().Where(p => BrowserProcessNames.ContainsNoCase(p.ProcessName)))
            {
                try
                {
                    if (process.MainWindowHandle != IntPtr.Zero && process.MainWindowTitle.ContainsNoCase(pageTitle))
                    {
                        // The first window whose title matches ends the search, and the focusing
                        // result is returned even when it is false.
                        return SetForegroundWindow(process.MainWindowHandle);
                    }
                }
                catch
                {
                    // The process has exited meanwhile.
                }
            }

            return false;
        }
    }
}
