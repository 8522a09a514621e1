namespace Zalbevan.IxnoMex
{
    using System;

    /// <summary>
    /// The helper's command line: a word naming the job, then its argument. Returns 0 on success, -1
    /// when the job failed and -22 for an unknown word.
    /// </summary>
    public class Application
    {
        private readonly INativeApi _nativeApi;

        public Application(INativeApi nativeApi)
        {
            this._nativeApi = nativeApi;
        }

        public Int32 Execute(String[] args)
        {
            var command = args.Length > 0 ? args[0].ToLower() : "";
            var argument = args.Length > 1 ? args[1] : "";

            using (var ixnoMex = new IxnoMex(this._nativeApi))
            {
                Boolean succeeded;
                switch (command)
                {
                    case "install-plugin":
                        succeeded = ixnoMex.InstallPlugin(argument);
                        break;

                    case "uninstall-plugin":
                        succeeded = ixnoMex.UninstallPlugin(argument);
                        break;

                    // Run by UninstallPlugin in a child process, with the folder of the installed plugin.
                    case "do-uninstall-plugin-call":
                        succeeded = ixnoMex.CallUninstallMethod(argument);
                        break;

                    case "start":
                        succeeded = ixnoMex.StartService(argument);
                        break;

                    case "stop":
                        succeeded = ixnoMex.StopService();
                        break;

                    case "restart":
                        succeeded = ixnoMex.RestartService();
                        break;

                    case "ping":
                        succeeded = ixnoMex.PingService();
                        break;

                    case "url":
                        succeeded = ixnoMex.SendZalbevanUrl(argument);
                        break;

                    case "install-package-file":
                        succeeded = ixnoMex.SendInstallLibraryPackage(argument);
                        break;

                    case "uninstall-package-file":
                        succeeded = ixnoMex.SendUninstallLibraryPackage(argument);
                        break;

                    case "install-plugin-file":
                        succeeded = ixnoMex.SendInstallPlugin(argument);
                        break;

                    case "uninstall-plugin-file":
                        succeeded = ixnoMex.SendUninstallPlugin(argument);
                        break;

                    default:
                        Tracer.Trace($"Unrecognized command '{command}'");
                        return -22; // E_INVALIDARG - An invalid parameter was passed to a function
                }

                Tracer.Trace($"Command '{command}' {(succeeded ? "succeeded" : "failed")}");
                return succeeded ? 0 : -1;
            }
        }
    }
}
