/*
 * Finds, stops and starts the processes named by the two name constants, and asks a service for
 * data over a named pipe. GetProcesses gathers the processes of both names and feeds
 * IsZalbevanRunning and ExitZalbevan. ExitZalbevan sets a named manual-reset event, and off
 * Windows also sends a stop request over the control bus. It then waits for each process it found,
 * resets the event and checks again. StartZalbevan looks in two folders in turn and starts the
 * first matching executable it finds there. The remaining methods switch services through
 * EvteFenManager, logging through Log.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Pipes;
    using System.Linq;
    using System.Reflection;
    using System.Threading;

    public static class LoupeTool
    {
        /// <summary>
        /// Both names also serve as executable base names, since TryStartProcess appends ".exe";
        /// StartZalbevan also uses this one as a folder name.
        /// </summary>
        private const String RalvivioProcessName = "Ralvivio";
        private const String ZalbevanXProcessName = "ZalbevanX";
        // -------------------------------------------------------------------------------------------------------------

        private static List<Process> GetProcesses()
        {
            Process[] GetProcessesByName(String processName)
            {
                // Under Mono elsewhere than Windows every program's process is named "mono": its command line names the program.
                var namedProcesses = Helpers.IsWindows() ? Process.GetProcessesByName(processName) : Process.GetProcesses().Where(p => RunsExecutable(p, processName + ".exe")).ToArray();
                Tracer.Trace($"{namedProcesses.Length} '{processName}' process(es)");
                return namedProcesses;
            }

            // Ralvivio processes come first in the list, then ZalbevanX ones; the list is empty
            // when neither runs.
            var processes = new List<Process>();
            processes.AddRange(GetProcessesByName(RalvivioProcessName));
            processes.AddRange(GetProcessesByName(ZalbevanXProcessName));
            Tracer.Trace($"Totally {processes.Count} process(es)");
            return processes;
        }

        /// <summary>
        /// Queries afresh on every call, so the answer reflects processes running at this moment.
        /// </summary>
        public static Boolean IsZalbevanRunning()
        {
            return GetProcesses().Count > 0;
        }

        public static Boolean ExitZalbevan()
        {
            // The list is taken before signalling, so a process that starts later is not waited
            // for; only the final IsZalbevanRunning check can see it.
            var processes = GetProcesses();

            // Signal exit event
            var eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, "RalvivioServiceEvent");
            // Manual reset keeps the event signalled for every process that waits on it, until
            // Reset below clears it.
            eventWaitHandle.Set();
            Tracer.Trace("Waiting for process(es) to exit");

            // Mono's named events do not reach other processes: elsewhere than Windows the control bus asks the service to stop.
            // Its connection stays open until this method returns, so the request is not dropped with a closing connection.
            using var controlBusClient = new ControlBusClient();
            if (!Helpers.IsWindows() && controlBusClient.Connect())
            {
                controlBusClient.StopZalbevan();
            }

            // Wait for exit
            foreach (var proc in processes)
            {
                try
                {
                    // Each process gets up to 30 s in turn, so with three processes the whole wait
                    // can reach 90 s.
                    proc.WaitForExit(30000);

                    // Mono does not wait for a process that is not its own child: elsewhere than Windows its end is polled, as long.
                    for (var polls = 0; !Helpers.IsWindows() && !proc.HasExited && (polls < 300); polls++)
                    {
                        Thread.Sleep(100);
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one process is only logged; the loop goes on with the next.
                    Tracer.Warning("Cannot wait for process: " + ex.Message);
                }
            }

            // Clear exit event
            eventWaitHandle.Reset();
            // True only when a fresh query finds no process of either name.
            return !IsZalbevanRunning();
        }

        /// <summary>
        /// Looks in the entry assembly's folder first, then in a fixed folder under
        /// Win32Helpers.GetProgramFiles32(). If neither holds an executable, nothing is started and
        /// no error is reported. Returns true when an executable was started.
        /// </summary>
        public static Boolean StartZalbevan(String arguments = "")
        {
            // The same struct is passed by ref to both attempts; only its path changes between
            // them.
            var loupeToolInfo = new LoupeToolInfo() { arguments = arguments };

            loupeToolInfo.path = Assembly.GetEntryAssembly().GetFilePath();
            if (StartProcess(ref loupeToolInfo))
            {
                return true;
            }

            // Second folder: program files (32-bit) path, then "Zalbevan", then "Ralvivio".
            loupeToolInfo.path = Path.Combine(Win32Helpers.GetProgramFiles32(), "Zalbevan", RalvivioProcessName);
            return StartProcess(ref loupeToolInfo);
        }

        public static Boolean RestartZalbevan()
        {
            // The start goes ahead whatever ExitZalbevan reports.
            ExitZalbevan();
            return StartZalbevan("");
        }

        public static void EnableZalbevan1()
        {
            // Log receives the manager's messages; service 2 is disabled before service 1 is
            // enabled.
            var serviceManager = new EvteFenManager(Log);
            serviceManager.DisableService2();
            serviceManager.EnableService1();
        }

        /// <summary>
        /// Sends one request line and reads one reply line over the pipe. The reply comes back
        /// trimmed, or null if the server closes without replying; any failure, including the 2.5 s
        /// connect timeout, gives "".
        /// </summary>
        public static String GetConfigurationUiPort()
        {
            try
            {
                using (var client = new NamedPipeClientStream("RalvivioServiceNamedPipe"))
                {
                    client.Connect(2500);
                    using (var reader = new StreamReader(client))
                    {
                        using (var writer = new StreamWriter(client))
                        {
                            writer.WriteLine("restapiport");
                            // StreamWriter buffers, so without Flush the request would not reach
                            // the server before ReadLine blocks.
                            writer.Flush();
                            return reader.ReadLine()?.Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning("Cannot get REST API port", ex);
                return "";
            }
        }

        /// <summary>
        /// Sends "config" over the pipe and discards the reply; if the pipe fails, it starts the
        /// executable with the "config" argument instead.
        /// </summary>
        public static void StartConfigurationUi()
        {
            try
            {
                using (var client = new NamedPipeClientStream("RalvivioServiceNamedPipe"))
                {
                    client.Connect(2500);
                    using (var reader = new StreamReader(client))
                    {
                        using (var writer = new StreamWriter(client))
                        {
                            writer.WriteLine("config");
                            writer.Flush();
                            var port = reader.ReadLine()?.Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning("Cannot communicate with named pipe", ex);
                StartZalbevan("config");
            }
        }

        public static void EnableRalvivio()
        {
            // Mirror of EnableZalbevan1: service 1 is disabled before service 2 is enabled.
            var serviceManager = new EvteFenManager(Log);
            serviceManager.DisableService1();
            serviceManager.EnableService2();
        }

        // -------------------------------------------------------------------------------------------------------------

        public static void Log(String message, Exception ex = null)
        {
            if (ex == null)
            {
                Tracer.Trace(message);
                return;
            }

            Tracer.Trace(message, ex);
        }

        // -------------------------------------------------------------------------------------------------------------

        private static Boolean RunsExecutable(Process process, String fileName)
        {
            try
            {
                // cmdline holds the arguments separated by NUL bytes. For example, "mono" NUL
                // "/opt/app/Ralvivio.exe" yields the file names "mono" and "Ralvivio.exe", and the
                // second matches.
                return File.ReadAllText($"/proc/{process.Id}/cmdline").Split('\0').Any(argument => Path.GetFileName(argument).EqualsNoCase(fileName));
            }
            catch (Exception)
            {
                // The process has ended, or the system keeps no /proc.
                return false;
            }
        }

        private static Boolean StartProcess(ref LoupeToolInfo loupeToolInfo)
        {
            // Short-circuits, so ZalbevanX is tried only when no Ralvivio executable exists in the
            // folder.
            return TryStartProcess(RalvivioProcessName, ref loupeToolInfo) || TryStartProcess(ZalbevanXProcessName, ref loupeToolInfo);
        }

        private static Boolean TryStartProcess(String fileName, ref LoupeToolInfo loupeToolInfo)
        {
            // The executable name with ".exe" is joined to the folder held in the struct.
            var filePath = Path.Combine(loupeToolInfo.path, fileName + ".exe");
            if (File.Exists(filePath))
            {
                Tracer.Trace($"Starting '{filePath}' '{loupeToolInfo.arguments}'");
                // The started process is not awaited; an exception from Process.Start is not
                // caught here and reaches the caller.
                Process.Start(filePath, loupeToolInfo.arguments);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Carries the folder to search and the command-line arguments through the start attempts.
        /// </summary>
        private struct LoupeToolInfo
        {
            public String path;
            public String arguments;
        }
    }
}
