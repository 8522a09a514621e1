// Stand-in for the configuration program (configui/ZalbevanConfiguration.exe), which is not in the
// repository: it takes the REST port that the service passes, reads the service's version and
// plug-in list from the REST API once, prints them and exits.
namespace Zalbevan.Stubs
{
    using System;
    using System.Net;

    public static class ZalbevanConfiguration
    {
        public static Int32 Main(String[] args)
        {
            if (args.Length < 1 || !Int32.TryParse(args[0], out var port) || port <= 0)
            {
                Console.Error.WriteLine("usage: ZalbevanConfiguration <REST port>");
                return 1;
            }

            using (var client = new WebClient())
            {
                foreach (var path in new[] { "/api/application/version", "/api/plugins" })
                {
                    Console.WriteLine($"GET {path}: {client.DownloadString($"http://localhost:{port}{path}")}");
                }
            }

            return 0;
        }
    }
}
