// Stands in for SLOBSharp (not served as a package): one connection to the app's named pipe, which
// carries one JSON text per line each way. Under Mono a NamedPipeClientStream is the Unix socket
// /tmp/CoreFxPipe_<name>.
namespace SLOBSharp.Domain.Services
{
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Text;

    /// <summary>
    /// A connection to the named pipe: WriteLine sends one line, ReadLine gives the next line, or null
    /// when the app closed the connection.
    /// </summary>
    public class SlobsPipe : IDisposable
    {
        /// <summary>
        /// How long Connect waits for the app's pipe, in milliseconds.
        /// </summary>
        public const Int32 ConnectTimeout = 1000;

        private readonly NamedPipeClientStream stream;
        private readonly StreamReader reader;
        private readonly StreamWriter writer;

        /// <summary>
        /// Connects to the pipe; throws TimeoutException when no app serves it.
        /// </summary>
        public SlobsPipe(String pipeName)
        {
            this.stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            this.stream.Connect(ConnectTimeout);
            this.reader = new StreamReader(this.stream, new UTF8Encoding(false));
            this.writer = new StreamWriter(this.stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        }

        public void WriteLine(String text) => this.writer.WriteLine(text);

        public String ReadLine() => this.reader.ReadLine();

        public void Dispose() => this.stream.Dispose();
    }
}
