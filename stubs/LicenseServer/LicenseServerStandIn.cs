// Stand-in for the licence server, the cloud's licence service that 017's ZalbevanCloudClient asks
// at "api/licenses", which is not here. It serves HTTP on a free localhost port and refuses every
// request with 403 Forbidden: no licence is ever granted. The service finds it through the setting
// Cloud/BaseUrl, which this program writes into ZalbevanSettings.ini when it starts; the service
// asks it when it starts. Each request is printed; the program runs until it is ended (Ctrl+C).
namespace Zalbevan.Stubs
{
    using System;
    using System.Net;
    using System.Text;
    using System.Threading;

    public class LicenseServerStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LicenseServerStandIn()
        {
            this.Url = $"http://localhost:{NetworkHelpers.GetFreeTcpPort()}/";
            this._listener.Prefixes.Add(this.Url);
        }

        public String Url { get; }

        /// <summary>
        /// Each request, as its method and path.
        /// </summary>
        public event Action<String> RequestReceived;

        public void Start()
        {
            this._listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public void Dispose() => this._listener.Close();

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var context = this._listener.GetContext();
                    this.RequestReceived?.Invoke($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery}: refused");
                    var body = Encoding.UTF8.GetBytes("Licence refused");
                    context.Response.StatusCode = (Int32)HttpStatusCode.Forbidden;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        public static void Main()
        {
            using (var server = new LicenseServerStandIn())
            {
                server.RequestReceived += Console.WriteLine;
                server.Start();
                System.IO.Directory.CreateDirectory(Helpers.GetZalbevanDataDirectory());
                ZalbevanSettings.Instance.Set("BaseUrl", server.Url, "Cloud");
                Console.WriteLine($"Licence server stand-in on {server.Url}, refusing every licence (setting Cloud/BaseUrl set)");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
