using System;
using System.IO;
using System.IO.Pipes;

namespace Zalbevan
{
    /// <summary>
    /// The overlay window of the service program, reached through its named pipe as "showoverlay"
    /// followed by the text; the window shows a text for its own time.
    /// </summary>
    public class NativeOverlay : INativeOverlay
    {
        public void Show(String text, BitmapImage image, String subText, Int32 durationMilliseconds)
        {
            try
            {
                using (var client = new NamedPipeClientStream("RalvivioServiceNamedPipe"))
                {
                    client.Connect(2500);
                    using (var reader = new StreamReader(client))
                    using (var writer = new StreamWriter(client))
                    {
                        writer.WriteLine("showoverlay");
                        writer.WriteLine(String.IsNullOrEmpty(subText) ? text : text + " " + subText);
                        writer.Flush();
                        reader.ReadLine();
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning("Cannot show the overlay '" + text + "'", ex);
            }
        }
    }
}
