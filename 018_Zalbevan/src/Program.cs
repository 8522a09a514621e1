/*
 * Handles a single command-line verb: it opens a control-panel or crash window, or asks LoupeTool
 * to stop, start or restart, or opens a configuration window. Main wraps the dispatch so that any
 * exception is traced and returns -22. A trace log file, enabled at startup, is switched off in
 * the finally block on every exit path.
 */
namespace Zalbevan
{
    using System;
    using System.Windows.Forms;

    using EvteFen;

    internal class Program
    {
        private static Int32 Main(String[] args)
        {
            // The log file is enabled only when the plugin log is traceable at the Verbose level.
            Tracer.EnableLogFileIfRequired(PluginLog.IsTraceable(PluginTraceLevel.Verbose));
            try
            {
                // With no arguments nothing runs and the exit code is 0.
                return args.Length > 0 ? ExecuteCommandLine(args) : 0;
            }
            catch (Exception ex)
            {
                Tracer.Trace(Tracer.Warning, ex);

                return -22; // E_INVALIDARG - An invalid parameter was passed to a function.
            }
            finally
            {
                Tracer.EnableLogFile(false);
            }
        }

        private static Int32 ExecuteCommandLine(String[] args)
        {
            // Only the first argument is read and it is lowercased, so "-START" matches "-start";
            // any further arguments are ignored.
            var cmd = args[0].ToLower();

            switch (cmd)
            {
                case "-cpanel":
                    // Visual styles and the text-rendering default must be set before the first
                    // form is created.
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new MainForm());
                    break;

                case "ex":
                case "-crash":
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new CrashForm());
                    break;

                case "-stop":
                    if (!LoupeTool.ExitZalbevan())
                    {
                        return -1;
                    }
                    break;

                case "-start":
                    if (!LoupeTool.StartZalbevan(String.Empty))
                    {
                        return -1;
                    }
                    break;

                case "restart":
                case "-restart":
                    if (!LoupeTool.RestartZalbevan())
                    {
                        return -1;
                    }
                    break;

                default:
                    if (cmd == "/config" || cmd == "--config")
                    {
                        // When OpenConfigurationWindow returns false, StartZalbevan is tried with
                        // "config", and -1 is returned only if that also fails.
                        if (ControlBusClient.OpenConfigurationWindow() == false)
                        {
                            if (LoupeTool.StartZalbevan("config") == false)
                            {
                                return -1;
                            }
                        }
                    }
                    else
                    {
                        Tracer.Trace($"Unrecognized command-line option '{cmd}'");

                        return -22; // E_INVALIDARG - An invalid parameter was passed to a function
                    }
                    break;
            }
            // Forms return 0 once they close; tool actions return -1 only when they report
            // failure.
            return 0;
        }
    }
}
