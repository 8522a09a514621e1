namespace Zalbevan
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// General helpers: platform checks, flags, tasks, processes and the program's folders.
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        /// Returns true when running on Windows.
        /// </summary>
        public static Boolean IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// Returns true when running on macOS (Mono reports macOS as Unix, so the system folder is checked too).
        /// </summary>
        public static Boolean IsMacintosh()
            => (Environment.OSVersion.Platform == PlatformID.MacOSX)
            || ((Environment.OSVersion.Platform == PlatformID.Unix) && File.Exists("/System/Library/CoreServices/SystemVersion.plist"));

        //#######################################################################

        /// <summary>
        /// Returns true when all bits of the flag are set in the value.
        /// </summary>
        public static Boolean FlagIsSet<T>(T value, T flag) where T : struct, Enum
            => (Convert.ToUInt64(value) & Convert.ToUInt64(flag)) == Convert.ToUInt64(flag);

        /// <summary>
        /// Returns the value with the bits of the flag flipped.
        /// </summary>
        public static T FlagFlip<T>(T value, T flag) where T : struct, Enum
            => (T)Enum.ToObject(typeof(T), Convert.ToUInt64(value) ^ Convert.ToUInt64(flag));

        //#######################################################################

        /// <summary>
        /// Calls the event handler on a pool thread without waiting; an exception from the handler is traced.
        /// </summary>
        public static void BeginInvoke<T>(EventHandler<T> handler, Object sender, T e)
        {
            Task.Run(() =>
            {
                try
                {
                    handler(sender, e);
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, $"Event handler {handler.Method.Name} failed");
                }
            });
        }

        /// <summary>
        /// Starts the action as a new task.
        /// </summary>
        public static Task StartNewTask(Action action)
            => Task.Factory.StartNew(action);

        /// <summary>
        /// Starts the action as a new task with the given options.
        /// </summary>
        public static Task StartNewTask(Action action, TaskCreationOptions creationOptions)
            => Task.Factory.StartNew(action, creationOptions);

        /// <summary>
        /// Starts the action as a new task with the given cancellation token and options.
        /// </summary>
        public static Task StartNewTask(Action action, CancellationToken cancellationToken, TaskCreationOptions creationOptions)
            => Task.Factory.StartNew(action, cancellationToken, creationOptions, TaskScheduler.Default);

        /// <summary>
        /// Calls the function and returns its result, or traces the exception and returns false.
        /// </summary>
        public static Boolean TryExecuteBooleanFunc(Func<Boolean> func)
        {
            try
            {
                return func();
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{nameof(TryExecuteBooleanFunc)}: {func.Method.Name} failed");
                return false;
            }
        }

        //#######################################################################

        /// <summary>
        /// Returns the value limited to the range from min to max.
        /// </summary>
        public static Int32 MinMax(Int32 value, Int32 min, Int32 max) => Math.Min(Math.Max(value, min), max);

        /// <summary>
        /// Shared random number generator.
        /// </summary>
        public static Random Random { get; } = new Random();

        /// <summary>
        /// Blocks the current thread for the given number of milliseconds.
        /// </summary>
        public static void Sleep(Int32 milliseconds) => Thread.Sleep(milliseconds);

        //#######################################################################

        /// <summary>
        /// True for internal builds. This build is not one.
        /// </summary>
        public static Boolean IsInternalVersion => false;

        /// <summary>
        /// True for beta builds. This build is not one.
        /// </summary>
        public static Boolean IsBetaVersion => false;

        /// <summary>
        /// True when test add-ins are enabled. They are not in this build.
        /// </summary>
        public static Boolean IsTestAddinsEnabled => false;

        /// <summary>
        /// Returns true when this library was built in the Debug configuration.
        /// </summary>
        public static Boolean IsDebugBuild()
        {
#if DEBUG
            return true;
#else
            return false;
#endif
        }

        /// <summary>
        /// Returns true when a debugger is attached.
        /// </summary>
        public static Boolean IsDebuggerAttached() => Debugger.IsAttached;

        /// <summary>
        /// Version of the running program.
        /// </summary>
        public static Version ZalbevanSoftwareVersion => (Assembly.GetEntryAssembly() ?? typeof(Helpers).Assembly).GetName().Version;

        /// <summary>
        /// Kind of the running program: the service hosts plug-ins of both API generations.
        /// </summary>
        public static ZalbevanSoftwareType ZalbevanSoftwareType => ZalbevanSoftwareType.PluginApiV2;

        //#######################################################################

        /// <summary>
        /// Returns the data directory: "Zalbevan" in the local application data folder.
        /// </summary>
        public static String GetZalbevanDataDirectory()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalbevan");

        /// <summary>
        /// Returns the temporary folder in the data directory.
        /// </summary>
        public static String GetZalbevanTempDirectory() => Path.Combine(GetZalbevanDataDirectory(), "temp");

        /// <summary>
        /// Returns the folder the program's binaries are in (the folder of this library, which is built beside every program).
        /// </summary>
        public static String GetZalbevanBinaryDirectory() => Path.GetDirectoryName(typeof(Helpers).Assembly.Location);

        //#######################################################################

        /// <summary>
        /// Starts a process for a file or URL and, if asked, waits for it to exit. Returns false when it cannot be started or exits with a nonzero code.
        /// </summary>
        public static Boolean StartProcess(String fileName, String arguments = null, Boolean waitForExit = false)
        {
            try
            {
                // Shell execute opens URLs and documents; elsewhere than Windows the file is run directly.
                var startInfo = new ProcessStartInfo(fileName, arguments ?? "") { UseShellExecute = IsWindows() || fileName.Contains("://") };
                using (var process = Process.Start(startInfo))
                {
                    if (waitForExit && (process != null))
                    {
                        process.WaitForExit();
                        return process.ExitCode == 0;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot start '{fileName}' '{arguments}'");
                return false;
            }
        }

        /// <summary>
        /// Starts a program from the binary directory; under Mono outside Windows a .exe is started through "mono".
        /// </summary>
        public static Boolean StartZalbevanExecutable(String fileName, String arguments = null)
        {
            var filePath = Path.Combine(GetZalbevanBinaryDirectory(), fileName);

            if (!IsWindows() && (Type.GetType("Mono.Runtime") != null) && filePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                return StartProcess("mono", $"\"{filePath}\" {arguments}".TrimEnd());
            }

            return StartProcess(filePath, arguments);
        }
    }
}
