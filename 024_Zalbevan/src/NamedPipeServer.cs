using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace Zalbevan
{
    /// <summary>
    /// Serves one client at a time on a named pipe: each connection sends a command line, and the
    /// handler may read more lines and writes the reply before the pipe is closed.
    /// </summary>
    public class NamedPipeServer
    {
        private readonly string _pipeName;

        public NamedPipeServer(string pipeName)
        {
            _pipeName = pipeName;
        }

        /// <summary>
        /// Serves on a background thread of its own until the process ends; a failed connection is
        /// traced and the next one is served.
        /// </summary>
        public void Run(Action<string, StreamReader, StreamWriter> handleCommand)
        {
            new Thread(() => Serve(handleCommand)) { IsBackground = true, Name = "NamedPipeServer" }.Start();
        }

        private void Serve(Action<string, StreamReader, StreamWriter> handleCommand)
        {
            while (true)
            {
                try
                {
                    using (var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1))
                    {
                        pipe.WaitForConnection();
                        var reader = new StreamReader(pipe);
                        var writer = new StreamWriter(pipe) { AutoFlush = true };
                        var command = reader.ReadLine();
                        if (command != null)
                        {
                            Tracer.Trace($"Named pipe command '{command}'");
                            handleCommand(command, reader, writer);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warning("Named pipe server error", ex);
                }
            }
        }
    }
}
