namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Net;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using Xunit;

    /// <summary>
    /// The service's tray window: its Load starts the native layer and the core, its named pipe
    /// answers, and its Exit item stops them.
    /// </summary>
    public class ServiceTests
    {
        private static String AskPipe(String command)
        {
            using (var pipe = new NamedPipeClientStream(".", "RalvivioServiceNamedPipe", PipeDirection.InOut))
            {
                pipe.Connect(5000);
                var writer = new StreamWriter(pipe) { AutoFlush = true };
                writer.WriteLine(command);
                return new StreamReader(pipe).ReadLine();
            }
        }

        [Fact]
        public void TheTrayWindowStartsTheCoreAndExitStopsIt()
        {
            var form = new MainForm();
            form.Show();

            var port = 0;
            for (var i = 0; i < 100 && port == 0; i++)
            {
                Application.DoEvents();
                port = Int32.Parse(AskPipe("restapiport"));
                Thread.Sleep(50);
            }

            var versionUrl = $"http://localhost:{port}/api/application/version";
            Assert.Equal($"\"{Helpers.ZalbevanSoftwareVersion}\"", new WebClient().DownloadString(versionUrl));

            var exit = (ToolStripMenuItem)typeof(MainForm).GetField("exitToolStripMenuItem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            exit.PerformClick();
            Application.DoEvents();

            Assert.True(form.IsDisposed);
            Assert.Throws<WebException>(() => new WebClient().DownloadString(versionUrl));
        }
    }
}
