/*
 * Marks plugin assemblies that were running when the process died, so a later session can tell
 * whether a plugin crashed it. Around a plugin load, an instance writes a marker file holding the
 * assembly version and deletes it on Dispose. A marker left behind after an abnormal exit is found
 * by DidPluginCrash in the next session. FindPluginCrash blames the first plugin assembly in an
 * unhandled exception's stack, then writes both a report and a marker. Every file lives in a
 * PluginCrashes folder under the tracer's log directory.
 */
namespace Zalbevan
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    public sealed class PluginCrashChecker : IDisposable
    {
        /// <summary>
        /// Path of this instance's marker file; left unset for system plugins.
        /// </summary>
        private readonly string _crashFilePath;

        /// <summary>
        /// The marker written here stays on disk until Dispose runs, so it survives only if the
        /// process ends first.
        /// </summary>
        public PluginCrashChecker(string assemblyFilePath)
        {
            // System plugins are never tracked, so no marker is written for them.
            if (IsSystemPlugin(assemblyFilePath))
            {
                return;
            }

            var assemblyVersion = GetAssemblyVersion(assemblyFilePath);

            this._crashFilePath = GetCrashFilePath(assemblyFilePath);

            IoHelpers.WriteTextFile(this._crashFilePath, assemblyVersion);
        }

        public void Dispose()
        {
            IoHelpers.DeleteFile(this._crashFilePath);
        }

        /// <summary>
        /// Returns true when a marker from an earlier session exists and records the same version
        /// as the assembly now on disk. A missing or empty marker, a system plugin, or an error in
        /// the outer block all give false.
        /// </summary>
        public static bool DidPluginCrash(string assemblyFilePath)
        {
            var detected = false;
            
            try
            {
                if (IsSystemPlugin(assemblyFilePath))
                {
                    return detected;
                }

                var crashFilePath = GetCrashFilePath(assemblyFilePath);

                if (!File.Exists(crashFilePath))
                {
                    return detected;
                }

                var crashFileContents = IoHelpers.ReadTextFile(crashFilePath);

                if (string.IsNullOrEmpty(crashFileContents))
                {
                    // There is no way to compare the current plugin version.
                    return detected;
                }

                try
                {
                    var currentVersion = GetAssemblyVersion(assemblyFilePath);

                    if (crashFileContents.EqualsNoCase(currentVersion))
                    {
                        Tracer.Warning("Plugin " + Path.GetFileName(assemblyFilePath) + ":" + crashFileContents + " - Found a file indicating a crash in the previous session, and the plugin is the same version!");

                        detected = true;
                    }
                    else
                    {
                        Tracer.Trace("Plugin " + Path.GetFileName(assemblyFilePath) + ":" + crashFileContents + " - Found a file indicating a crash in the previous session, but the plugin version is now " + currentVersion + "!");
                    }
                }
                catch (Exception exception)
                {
                    Tracer.Error(exception, "Failed to check if the plugin has crashed on startup.");
                    // If the current version cannot be read, the plugin is treated as crashed.
                    return true;
                }
            }
            catch (Exception exception)
            {
                Tracer.Error("DidPluginCrash:", exception);
            }

            return detected;
        }

        /// <summary>
        /// Called with an unhandled exception; any failure is logged rather than rethrown.
        /// </summary>
        public static void FindPluginCrash(Exception unhandledException)
        {
            string targetAssemblyFilePath = null, dateTime = null, targetAssemblyVersion = null;

            try
            {
                Tracer.Trace("Capturing plugin crash report...");

                if (unhandledException == null)
                {
                    Tracer.Warning("UnhandledException == null");
                    return;
                }

                var frames = new StackTrace(unhandledException, true).GetFrames();
                if (frames == null)
                {
                    Tracer.Warning("frames == null");
                    return;
                }

                // Frames are walked from the innermost call outward, and only the first plugin
                // frame is used.
                foreach (var frame in frames)
                {
                    var assembly = frame.GetMethod()?.Module?.Assembly;
                    // Only assemblies holding a plugin class, as the plugin loader finds it, count as
                    // plugins; the first such frame from the top of the stack is blamed.
                    if ((assembly == null) || !assembly.GetTypes().Any(t => t.IsClass && !t.IsAbstract && typeof(Plugin).IsAssignableFrom(t)))
                    {
                        continue;
                    }

                    var assemblyName = assembly.GetName().Name;

                    Tracer.Error("Assembly " + assemblyName + " caused the crash!");

                    targetAssemblyFilePath = assembly.GetFilePathName();
                    // Without a file path, no marker can be named, so nothing is written.
                    if (targetAssemblyFilePath == null)
                    {
                        return;
                    }

                    dateTime = Tracer.GetDateTime();
                    targetAssemblyVersion = assembly.GetName().Version.ToString();

                    // Writes the full exception text to a report named like
                    // "<dateTime>_MyPlugin_1.2.0.0.txt".
                    IoHelpers.WriteTextFile(GetFilePath(dateTime + "_" + assemblyName + "_" + targetAssemblyVersion + ".txt"), unhandledException.ToString());

                    // This marker makes DidPluginCrash return true in the next session, unless the
                    // plugin's version changes first.
                    IoHelpers.WriteTextFile(GetCrashFilePath(targetAssemblyFilePath), targetAssemblyVersion);

                    return;
                }

                Tracer.Error("No plugin assembly found in the stack trace.");
            }
            catch (Exception exception)
            {
                Tracer.Error(nameof(FindPluginCrash), exception);
            }
        }

        /// <summary>
        /// Removes only the marker, not the dated reports, and returns DeleteFile's result.
        /// </summary>
        public static bool DeleteCrashReports(string assemblyFilePath)
        {
            return IoHelpers.DeleteFile(GetCrashFilePath(assemblyFilePath));
        }

        private static string GetFilePath(string reportFileName)
        {
            return Path.Combine(Tracer.GetLogFileDirectory(), "PluginCrashes", reportFileName);
        }

        private static string GetCrashFilePath(string assemblyFilePath)
        {
            // The marker is named after the assembly's file name alone, so C:\x\Foo.dll maps to
            // PluginCrashes\Foo.dll.
            return GetFilePath(Path.GetFileName(assemblyFilePath));
        }

        private static string GetAssemblyVersion(string assemblyFilePath)
        {
            // Reads the version from the file's metadata through AssemblyName.GetAssemblyName.
            return AssemblyName.GetAssemblyName(assemblyFilePath).Version.ToString();
        }

        private static bool IsSystemPlugin(string assemblyFilePath)
        {
            // Compared without extension, so EvteFen.dll and EvteFen.exe both count as system.
            var fileName = Path.GetFileNameWithoutExtension(assemblyFilePath);

            return
                (fileName.EqualsNoCase("EvteFen")) ||
                (fileName.EqualsNoCase("Zalbevan3Cloud")) ||
                fileName.EqualsNoCase("Client");
        }
    }
}
