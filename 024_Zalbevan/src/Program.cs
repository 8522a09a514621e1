/*
 * Runs one instance of the WinForms main window, guarded by a named, machine-wide mutex that any
 * account may open. Exceptions from the catch around Application.Run and from the AppDomain
 * handler both go to HandleUnhandledException. That method logs to file, launches LoupeTool.exe,
 * exits and records the plugin crash. On a normal exit the mutex is released and the process ends
 * with code 0.
 */
namespace Zalbevan
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading;
    using System.Windows.Forms;

    static class Program
    {
        [STAThread]
        static void Main()
        {
            // ThrowException lets UI-thread exceptions escape Application.Run into the catch below
            // instead of the WinForms error dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => HandleUnhandledException(e.ExceptionObject as Exception);

            Tracer.Trace("Starting Zalbevan service");

            // Granting Everyone full control lets processes under other accounts open this mutex
            // rather than fail with access denied.
            var mutexAllowEveryoneRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            var mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(mutexAllowEveryoneRule);

            using (var mutex = new Mutex(false, "RalvivioService", out var created, mutexSecurity))
            {
                var hasHandle = false;
                try
                {
                    try
                    {
                        hasHandle = mutex.WaitOne(500, false);
                        // A second instance returns here if the mutex already existed or was not
                        // acquired within 500 ms; the finally still releases any handle it got.
                        if (!created || !hasHandle)
                        {
                            Tracer.Trace("Zalbevan service is already running, exiting");
                            return;
                        }
                    }
                    catch (AbandonedMutexException)
                    {
                        // The mutex was abandoned in another process, it still gets acquired
                        hasHandle = true;
                    }

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new MainForm());
                }
                catch (Exception ex)
                {
                    HandleUnhandledException(ex);
                }
        		finally
        		{
        			// ReleaseMutex throws when the mutex is not owned, so it runs only after a
        			// successful acquire.
        			if (hasHandle)
        			{
        				mutex.ReleaseMutex();
        			}
        		}
            }
            Tracer.Trace("Exiting Zalbevan service");
            Tracer.EnableLogFile(false);
            Environment.Exit(0);
        }

        private static void HandleUnhandledException(Exception ex)
        {
            // Forces file logging on so the crash trace is kept.
            Tracer.EnableLogFile(true);
            Tracer.Trace("Unhandled exception", ex);
            Tracer.Trace("Program terminating");
            try
            {
                Process.Start(Path.Combine(Assembly.GetExecutingAssembly().GetFilePath(), "LoupeTool.exe"), "ex");
            }
            catch (Exception ex2)
            {
                // A failed launch is only warned about so that shutdown continues.
                Tracer.Warning("Cannot start tool", ex2);
            }
            Application.Exit();
            // Exit unloads the plugins, which deletes their crash markers; the marker of the plugin
            // that caused the crash is written after it, so that the next start finds it.
            PluginCrashChecker.FindPluginCrash(ex);
        }
    }
}
