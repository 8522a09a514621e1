/*
 * Tracks which processes are running, by id and name, and reports those that appear or vanish
 * between polls. Start fills the map silently once, then a timer polls every second and compares
 * the current list with the _processes dictionary. New ids raise ProcessStarted and ids that are
 * gone raise ProcessExited. On Windows the list comes from a Toolhelp snapshot, and elsewhere from
 * Process.GetProcesses. The dictionary is shared by the timer thread, GetProcessName callers and
 * Stop, and both refresh methods and GetProcessName lock on it.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;

    public class ProcessWatcher : IDisposable
    {
        // http://pinvoke.net/default.aspx/user32.setwineventhook
        [DllImport("user32.dll")]
        private static extern IntPtr SetWinEventHook(UInt32 eventMin, UInt32 eventMax, IntPtr hmodWinEventProc, WinEventProc lpfnWinEventProc, UInt32 idProcess, UInt32 idThread, UInt32 dwFlags);
        [DllImport("user32.dll")]
        private static extern bool UnhookWinEvent(IntPtr hWinEventHook);
        [DllImport("user32.dll")]
        private static extern UInt32 GetWindowThreadProcessId(IntPtr hWnd, out UInt32 lpdwProcessId);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(UInt32 dwDesiredAccess, Boolean bInheritHandle, UInt32 dwProcessId);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern Boolean GetExitCodeProcess(IntPtr hProcess, out UInt32 lpExitCode);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern Boolean CloseHandle(IntPtr hProcess);
        [DllImport("psapi.dll", SetLastError = true)]
        private static extern UInt32 GetModuleFileNameEx(IntPtr hProcess, IntPtr hModule, [Out] StringBuilder lpBaseName, [In][MarshalAs(UnmanagedType.U4)] Int32 nSize);

        // http://www.pinvoke.net/default.aspx/kernel32/CreateToolhelp32Snapshot.html
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(UInt32 flags, UInt32 processID);

        // http://www.pinvoke.net/default.aspx/kernel32/Process32First.html
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        // http://www.pinvoke.net/default.aspx/kernel32/Process32Next.html
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        // https://msdn.microsoft.com/ru-ru/library/windows/desktop/ms686701(v=vs.85).aspx
        public struct PROCESSENTRY32
        {
            /// <summary>
            /// Must hold the struct's marshalled size before Process32First is called, and
            /// UpdateProcessList sets it from Marshal.SizeOf.
            /// </summary>
            public UInt32 dwSize;

            public UInt32 cntUsage;

            public UInt32 th32ProcessID;

            public IntPtr th32DefaultHeapID;

            public UInt32 th32ModuleID;

            public UInt32 cntThreads;

            public UInt32 th32ParentProcessID;

            public Int32 pcPriClassBase;

            public UInt32 dwFlags;

            /// <summary>
            /// Marshalled as an inline buffer of 260 characters, the same as MAX_PATH, holding the
            /// executable's file name.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public String szExeFile;
        }

        // https://msdn.microsoft.com/en-us/library/windows/desktop/dd318066(v=vs.85).aspx
        private delegate void WinEventProc(IntPtr hWinEventHook, UInt32 @event, IntPtr hwnd, Int32 idObject, Int32 idChild, UInt32 dwEventThread, UInt32 dwmsEventTime);

        private const UInt32 EVENT_SYSTEM_FOREGROUND = 3;
        private const UInt32 WINEVENT_OUTOFCONTEXT = 0;
        private const UInt32 WINEVENT_SKIPOWNTHREAD = 1;
        private const UInt32 WINEVENT_SKIPOWNPROCESS = 2;
        private const UInt32 WINEVENT_INCONTEXT = 4;
        private const UInt32 PROCESS_QUERY_INFORMATION = 1024;
        private const UInt32 PROCESS_VM_READ = 16;
        private const UInt32 STILL_ACTIVE = 259;
        /// <summary>
        /// Passed to CreateToolhelp32Snapshot so that the snapshot lists processes.
        /// </summary>
        private const Int32 TH32CS_SNAPPROCESS = 2;
        private const Int32 TH32CS_SNAPNOHEAPS = 1073741824;
        /// <summary>
        /// CreateToolhelp32Snapshot signals failure with a handle of -1, not zero, which is why
        /// both values are checked around it.
        /// </summary>
        private const Int32 INVALID_HANDLE_VALUE = -1;
        private const Int32 MAX_PATH = 260;

        private Boolean _isDisposed;

        private System.Timers.Timer _timer = new System.Timers.Timer();

        /// <summary>
        /// Maps process id to a bare name with no path. It is the last known state that each poll
        /// is compared against, and it also answers GetProcessName.
        /// </summary>
        private Dictionary<UInt32, String> _processes = new Dictionary<UInt32, String>();

        /// <summary>
        /// Raised while the _processes lock is held, on whichever thread ran the refresh, so a slow
        /// handler delays polling and lookups.
        /// </summary>
        public event EventHandler<ProcessWatcherEventArgs> ProcessStarted;

        public event EventHandler<ProcessWatcherEventArgs> ProcessExited;

        public void Start()
        {
            // Stop clears _processes, so the first snapshot below starts from an empty map.
            this.Stop();
            try
            {
                // Fills the map without raising events, so processes already running at start are
                // not reported as started.
                this.UpdateProcessList(false);

                _timer.AutoReset = true;
                // Polls once a second, so a process that starts and exits within one interval is
                // never seen.
                _timer.Interval = 1000;
                // Elapsed runs on a thread-pool thread, so refreshes can overlap GetProcessName
                // calls and are kept apart only by the lock.
                _timer.Elapsed += (s, e) => this.UpdateProcessList(true);
                _timer.Start();
                Tracer.Trace("Process watcher started");
            }
            catch (Exception ex)
            {
                Tracer.Warning("Error starting process watcher", ex);
            }
        }

        /// <summary>
        /// Stops polling and forgets every known process, and raises no ProcessExited events for
        /// them.
        /// </summary>
        public void Stop()
        {
            try
            {
                _timer.Stop();
                _processes.Clear();
                Tracer.Trace("Process watcher stopped");
            }
            catch (Exception ex)
            {
                Tracer.Warning("Error stopping process watcher", ex);
            }
        }

        /// <summary>
        /// Returns the cached name. After a miss it forces a full refresh with events and looks
        /// again, and it returns null if the id is still unknown or the refresh throws. Monitor
        /// locks are reentrant, so the nested UpdateProcessList takes the same lock again without
        /// blocking.
        /// </summary>
        public String GetProcessName(UInt32 processId)
        {
            lock (_processes)
            {
                try
                {
                    if (!_processes.ContainsKey(processId))
                    {
                        this.UpdateProcessList(true);
                    }

                    return _processes.ContainsKey(processId) ? _processes[processId] : null;
                }
                catch (Exception ex)
                {
                    Tracer.Warning("Error getting process name", ex);
                    return null;
                }
            }
        }

        private void UpdateProcessList(Boolean raiseEvent)
        {
            // The Toolhelp API exists only on Windows, so other platforms use the Process-based
            // variant.
            if (!Helpers.IsWindows())
            {
                this.UpdateProcessListFromProcesses(raiseEvent);
                return;
            }

            lock (_processes)
            {
                var snapshotPtr = IntPtr.Zero;
                try
                {
                    snapshotPtr = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
                    if (snapshotPtr.ToInt32() == INVALID_HANDLE_VALUE)
                    {
                        Tracer.Warning(String.Format("Error getting process list snapshot: error {0}", Marshal.GetLastWin32Error()));
                        return;
                    }

                    var updatedProcesses = new List<UInt32>();
                    var pe32 = new PROCESSENTRY32();
                    // Process32First rejects the struct unless dwSize matches its marshalled size.
                    pe32.dwSize = (UInt32)Marshal.SizeOf(typeof(PROCESSENTRY32));
                    if (Process32First(snapshotPtr, ref pe32))
                    {
                        do
                        {
                            var processId = pe32.th32ProcessID;
                            updatedProcesses.Add(processId);
                            // A known id keeps its first name, so an id reused by a new program
                            // between two polls raises no events.
                            if (!_processes.ContainsKey(processId))
                            {
                                // For example, "notepad.exe" is stored as "notepad".
                                var processName = System.IO.Path.GetFileNameWithoutExtension(pe32.szExeFile);
                                _processes[processId] = processName;
                                if (raiseEvent)
                                {
                                    ProcessStarted?.Invoke(this, new ProcessWatcherEventArgs(processId, processName));
                                }
                            }
                        }
                        while (Process32Next(snapshotPtr, ref pe32));
                    }
                    else
                    {
                        // When the snapshot yields no first entry, the map is left as it was and
                        // no exits are reported.
                        Tracer.Warning(String.Format("Error first process: error {0}", Marshal.GetLastWin32Error()));
                        return;
                    }

                    // The silent first pass only adds entries and never removes them or reports
                    // exits.
                    if (!raiseEvent)
                    {
                        Tracer.Trace(String.Format("{0} processes found", updatedProcesses.Count));
                        return;
                    }

                    // raise process exited event for all disappeared processes
                    Dictionary<UInt32, String> processStopped = new Dictionary<UInt32, String>();
                    // Vanished ids are first collected into a separate dictionary, because the map
                    // cannot be changed while it is being enumerated.
                    foreach (var process in _processes)
                    {
                        if (!updatedProcesses.Contains(process.Key))
                        {
                            processStopped.Add(process.Key, process.Value);
                        }
                    }

                    // Each entry is removed before its exit is raised, so handlers already find it
                    // gone from the map.
                    foreach (var process in processStopped)
                    {
                        _processes.Remove(process.Key);
                        ProcessExited?.Invoke(this, new ProcessWatcherEventArgs(process.Key, process.Value));
                    }
                }
                catch (System.ComponentModel.Win32Exception win32Exception) when (win32Exception.NativeErrorCode == 5)
                {
                    // Native error 5 is access denied, and it is logged without the exception.
                    Tracer.Warning("Error updating process list: access denied");
                }
                catch (Exception ex)
                {
                    Tracer.Warning("Error updating process list", ex);
                }
                finally
                {
                    // Runs after early returns and exceptions too, and closes the handle only if
                    // it was actually created.
                    if (snapshotPtr != IntPtr.Zero && snapshotPtr.ToInt64() != INVALID_HANDLE_VALUE)
                    {
                        CloseHandle(snapshotPtr);
                    }
                }
            }
        }

        /// <summary>
        /// Elsewhere than Windows, where there is no Toolhelp snapshot: the processes that
        /// Process.GetProcesses gives, each named by its ProcessName, as NativeMethods.GetProcessId
        /// finds it (under Mono the full file name of its executable, e.g. "mono-sgen").
        /// </summary>
        private void UpdateProcessListFromProcesses(Boolean raiseEvent)
        {
            lock (_processes)
            {
                try
                {
                    // Unlike the Windows path, the fresh list is kept as a map so its names can be
                    // compared with the stored ones.
                    var updatedProcesses = new Dictionary<UInt32, String>();
                    foreach (var process in Process.GetProcesses())
                    {
                        // Each Process object is disposed as soon as its id and name have been
                        // read.
                        using (process)
                        {
                            try
                            {
                                // Around its exec Mono may give the program's path.
                                updatedProcesses[(UInt32)process.Id] = System.IO.Path.GetFileName(process.ProcessName);
                            }
                            catch (InvalidOperationException)
                            {
                                // The process has exited meanwhile.
                            }
                        }
                    }

                    // A process seen between its fork and its exec had its parent's name: once it
                    // runs its own program, it ends under the old name and starts under the new one.
                    // An ending process shows the kernel's shortened name, the start of its own.
                    foreach (var process in updatedProcesses.Where(p => _processes.TryGetValue(p.Key, out var name) && name != p.Value && !name.StartsWith(p.Value, StringComparison.Ordinal)).ToList())
                    {
                        // For example, a stored "bash" against a fresh "python3" fails both tests,
                        // so the id is reported exited as bash here and started as python3 below.
                        // A stored "my-long-daemon" against a fresh "my-long-daemo" passes the
                        // prefix test and is kept. This exit is raised even when raiseEvent is
                        // false.
                        ProcessExited?.Invoke(this, new ProcessWatcherEventArgs(process.Key, _processes[process.Key]));
                        _processes.Remove(process.Key);
                    }

                    // Adds every id the map does not hold, including those just removed as
                    // renamed.
                    foreach (var process in updatedProcesses.Where(p => !_processes.ContainsKey(p.Key)))
                    {
                        _processes[process.Key] = process.Value;
                        if (raiseEvent)
                        {
                            ProcessStarted?.Invoke(this, new ProcessWatcherEventArgs(process.Key, process.Value));
                        }
                    }

                    // ToList takes a copy so that entries can be removed during the loop. These
                    // exits are raised whatever raiseEvent says.
                    foreach (var process in _processes.Where(p => !updatedProcesses.ContainsKey(p.Key)).ToList())
                    {
                        _processes.Remove(process.Key);
                        ProcessExited?.Invoke(this, new ProcessWatcherEventArgs(process.Key, process.Value));
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warning("Error updating process list", ex);
                }
            }
        }

        /// <summary>
        /// The flag lets Stop run only once however often Dispose is called. With disposing false,
        /// only the flag is set.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    Stop();
                }

                _isDisposed = true;
            }
        }

        /// <summary>
        /// Public entry point that stops polling through Dispose(true).
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
