// Stand-in for the plug-in marketplace, a web server that is not here. The service asks it for a
// plug-in's package ("plugin install <id>" on the control bus) as GET {Url}/plugins/<id>/package,
// where Url is the service's setting Marketplace/Url; this stand-in answers with the file <id>.lplug4
// of its folder, or 404, on a free port of localhost, and prints each request.
namespace Zalbevan.Stubs
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading;

    public static class MarketplaceStandIn
    {
        /// <summary>
        /// Arguments: [folder] [--configure]; the folder (default Zalbevan/MarketplaceStandIn in the
        /// local application data folder) holds the packages, named <id>.lplug4.
        /// </summary>
        public static Int32 Main(String[] args)
        {
            var configure = args.Contains("--configure");
            var dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalbevan");
            var directory = Path.GetFullPath(args.FirstOrDefault(a => a != "--configure") ?? Path.Combine(dataDirectory, "MarketplaceStandIn"));
            Directory.CreateDirectory(directory);

            var url = $"http://localhost:{NetworkHelpers.GetFreeTcpPort()}";
            var listener = new HttpListener();
            listener.Prefixes.Add(url + "/");
            listener.Start();

            if (configure)
            {
                // The settings file is not saved into a missing folder.
                Directory.CreateDirectory(dataDirectory);
                ZalbevanSettings.Instance.Set("Url", url, "Marketplace");
            }

            Console.WriteLine($"Marketplace stand-in on {url}, serving {directory}/<id>.lplug4 as /plugins/<id>/package");
            Console.WriteLine($"Service setting ({Path.Combine(dataDirectory, "ZalbevanSettings.ini")}, read when the service starts){(configure ? ", set:" : ": run with --configure or add")} Marketplace/Url={url}");

            new Thread(() => Serve(listener, directory)) { IsBackground = true }.Start();

            // Ends with "quit" or the end of a terminal's input; redirected input leaves it serving.
            String line;
            while ((line = Console.ReadLine()) != "quit" && (line != null || !Console.IsInputRedirected))
            {
                if (line == null)
                {
                    return 0;
                }
            }

            if (line == null)
            {
                Thread.Sleep(Timeout.Infinite);
            }

            return 0;
        }

        private static void Serve(HttpListener listener, String directory)
        {
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                var parts = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                var id = parts.Length == 3 && parts[0] == "plugins" && parts[2] == "package" ? Uri.UnescapeDataString(parts[1]) : null;
                var filePath = id != null && id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 ? Path.Combine(directory, id + ".lplug4") : null;
                context.Response.StatusCode = context.Request.HttpMethod == "GET" && File.Exists(filePath) ? 200 : 404;
                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} -> {context.Response.StatusCode}");
                if (context.Response.StatusCode == 200)
                {
                    var bytes = File.ReadAllBytes(filePath);
                    context.Response.ContentType = "application/zip";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }

                context.Response.Close();
            }
        }
    }
}
