// Stand-in for the service's cloud, which is not here: the licence server (the routes that 017's
// ZalbevanCloudClient asks for licences, e.g. "api/licenses") and the account services the same
// client uses. It serves HTTP on a free localhost port and prints each request. Every licence route
// is refused with 403 Forbidden: no licence is ever granted. "o/token/" grants one account, given at
// the start, a JWT with an expiry (60 minutes), and refuses any other with 403 (the one it marks for
// a second factor with the text "second factor auth"). With that token it stores and returns the
// user's profiles, settings files and linked accounts and answers the user data; it answers the
// update check from the file update-<packageType>.json in its folder (204 without one) and records
// update statistics and device usage. The service finds it through the setting Cloud/BaseUrl, which
// this program writes into ZalbevanSettings.ini when it starts; it runs until it is ended (Ctrl+C).
namespace Zalbevan.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    using Newtonsoft.Json;

    public class LicenseServerStandIn : IDisposable
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

        private readonly HttpListener _listener = new HttpListener();
        private readonly String _email;
        private readonly String _password;
        private readonly String _twoFactorEmail;
        private readonly String _folder;
        private readonly Object _lock = new Object();
        private readonly Dictionary<String, DateTime> _tokens = new Dictionary<String, DateTime>();
        private readonly Dictionary<String, KeyValuePair<Int64, Byte[]>> _profiles = new Dictionary<String, KeyValuePair<Int64, Byte[]>>();
        private readonly Dictionary<String, Byte[]> _settings = new Dictionary<String, Byte[]>();
        private readonly Dictionary<String, String> _linkedAccounts = new Dictionary<String, String>();

        public LicenseServerStandIn()
            : this(null, null, null, null)
        {
        }

        /// <summary>
        /// The account that signs in, the account asked for a second factor, and the folder of the
        /// update files.
        /// </summary>
        public LicenseServerStandIn(String email, String password, String twoFactorEmail, String folder)
        {
            this._email = email;
            this._password = password;
            this._twoFactorEmail = twoFactorEmail;
            this._folder = folder ?? Path.Combine(Helpers.GetZalbevanDataDirectory(), "LicenseServerStandIn");
            this.Url = $"http://localhost:{NetworkHelpers.GetFreeTcpPort()}/";
            this._listener.Prefixes.Add(this.Url);
        }

        public String Url { get; }

        /// <summary>
        /// Each request, as its method, path and what it got.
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
                    var request = context.Request;
                    Byte[] body;
                    using (var stream = new MemoryStream())
                    {
                        request.InputStream.CopyTo(stream);
                        body = stream.ToArray();
                    }

                    Answer answer;
                    lock (this._lock)
                    {
                        answer = this.GetAnswer(request, body);
                    }

                    this.RequestReceived?.Invoke($"{request.HttpMethod} {request.Url.PathAndQuery}: {answer.Note}");
                    context.Response.StatusCode = answer.StatusCode;
                    context.Response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        private Answer GetAnswer(HttpListenerRequest request, Byte[] body)
        {
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            var method = request.HttpMethod;
            if (method == "POST" && path == "/o/token/")
            {
                return this.SignIn(ReadForm(Encoding.UTF8.GetString(body)));
            }

            if (path.IndexOf("licen", StringComparison.OrdinalIgnoreCase) >= 0 || path.StartsWith("/api/linkedplugins/"))
            {
                return new Answer(403, "Licence refused", "refused");
            }

            if (path == "/api/1.0/" && method == "GET" && request.QueryString["packageType"] != null)
            {
                var updateFile = Path.Combine(this._folder, $"update-{request.QueryString["packageType"]}.json");
                return File.Exists(updateFile) ? new Answer(200, File.ReadAllBytes(updateFile), "update " + updateFile) : new Answer(204, "", "no update");
            }

            if (path == "/api/1.0/" && method == "POST")
            {
                return new Answer(200, "", "statistics " + Encoding.UTF8.GetString(body));
            }

            if (!this.IsSignedIn(request))
            {
                return new Answer(401, "Not signed in", "not signed in");
            }

            if (path == "/api/1.0/" && method == "GET")
            {
                var name = this._email.Split('@')[0];
                return new Answer(200, JsonConvert.SerializeObject(new { Email = this._email, FirstName = name, LastName = "", DisplayName = name, HasDeveloperProfile = false }), "user data");
            }

            if (path == "/api/usage/ReportDevicesInUse" && method == "POST")
            {
                return new Answer(200, "", "usage " + Encoding.UTF8.GetString(body));
            }

            if (path.StartsWith("/api/1.0/profiles/"))
            {
                return this.AnswerProfiles(method, path.Substring("/api/1.0/profiles/".Length), request, body);
            }

            if (path.StartsWith("/api/1.0/settings/"))
            {
                var fileName = path.Substring("/api/1.0/settings/".Length);
                if (method == "POST")
                {
                    this._settings[fileName] = body;
                    return new Answer(200, "", $"settings {fileName} saved, {body.Length} bytes");
                }

                return this._settings.TryGetValue(fileName, out var settings) ? new Answer(200, settings, "settings " + fileName) : new Answer(404, "", "no settings " + fileName);
            }

            if (path.StartsWith("/api/linkedAccounts/"))
            {
                var accountType = path.Substring("/api/linkedAccounts/".Length);
                if (method == "POST")
                {
                    // The accounts come as a JSON string.
                    this._linkedAccounts[accountType] = JsonConvert.DeserializeObject<String>(Encoding.UTF8.GetString(body));
                    return new Answer(200, "", $"linked accounts {accountType} saved");
                }

                return this._linkedAccounts.TryGetValue(accountType, out var accounts) ? new Answer(200, accounts, "linked accounts " + accountType) : new Answer(404, "", "no linked accounts " + accountType);
            }

            return new Answer(404, "", "not found");
        }

        private Answer SignIn(Dictionary<String, String> form)
        {
            form.TryGetValue("username", out var email);
            form.TryGetValue("password", out var password);
            if (email != null && String.Equals(email, this._twoFactorEmail, StringComparison.OrdinalIgnoreCase))
            {
                return new Answer(403, "second factor auth required", "second factor asked of " + email);
            }

            if (email == null || !String.Equals(email, this._email, StringComparison.OrdinalIgnoreCase) || password != this._password)
            {
                return new Answer(403, "Invalid credentials", "refused " + email);
            }

            var expiry = DateTimeOffset.UtcNow.AddMinutes(60);
            var token = ToBase64Url(JsonConvert.SerializeObject(new { alg = "none", typ = "JWT" })) + "." + ToBase64Url(JsonConvert.SerializeObject(new { sub = email, exp = expiry.ToUnixTimeSeconds() })) + ".";
            this._tokens[token] = expiry.UtcDateTime;
            return new Answer(200, JsonConvert.SerializeObject(new { access_token = token, token_type = "Bearer", expires_in = 3600 }), "signed in " + email);
        }

        private Boolean IsSignedIn(HttpListenerRequest request)
        {
            var authorization = request.Headers["Authorization"] ?? "";
            return authorization.StartsWith("Bearer ") && this._tokens.TryGetValue(authorization.Substring(7), out var expiry) && expiry > DateTime.UtcNow;
        }

        private Answer AnswerProfiles(String method, String name, HttpListenerRequest request, Byte[] body)
        {
            if (method == "POST")
            {
                // A multipart form: the ticks under "timestamp", the file under "profile", named as the profile.
                var parts = ReadMultipart(request.ContentType, body);
                var profile = parts["profile"];
                var timestamp = Int64.Parse(Latin1.GetString(parts["timestamp"].Value));
                this._profiles[profile.Key] = new KeyValuePair<Int64, Byte[]>(timestamp, profile.Value);
                return new Answer(200, timestamp.ToString(), $"profile {profile.Key} saved at {timestamp}, {profile.Value.Length} bytes");
            }

            if (name == "")
            {
                return new Answer(200, JsonConvert.SerializeObject(this._profiles.ToDictionary(pair => pair.Key, pair => pair.Value.Key)), $"{this._profiles.Count} profiles");
            }

            if (!this._profiles.TryGetValue(name, out var saved))
            {
                return new Answer(404, "", "no profile " + name);
            }

            if (method == "DELETE")
            {
                this._profiles.Remove(name);
                return new Answer(200, "", "profile deleted " + name);
            }

            // No timestamp (0) asks for the latest.
            var asked = Int64.TryParse(request.QueryString["timestamp"], out var ticks) ? ticks : 0;
            return asked == 0 || asked == saved.Key ? new Answer(200, saved.Value, "profile " + name) : new Answer(404, "", $"no profile {name} at {asked}");
        }

        private static Dictionary<String, String> ReadForm(String form)
        {
            return form.Split('&').Select(pair => pair.Split('=')).Where(pair => pair.Length == 2)
                .ToDictionary(pair => WebUtility.UrlDecode(pair[0]), pair => WebUtility.UrlDecode(pair[1]));
        }

        /// <summary>
        /// The parts of a multipart form by name, each with its file name and its bytes.
        /// </summary>
        private static Dictionary<String, KeyValuePair<String, Byte[]>> ReadMultipart(String contentType, Byte[] body)
        {
            var boundary = "--" + contentType.Substring(contentType.IndexOf("boundary=") + 9).Trim('"');
            var parts = new Dictionary<String, KeyValuePair<String, Byte[]>>();
            foreach (var part in Latin1.GetString(body).Split(new[] { boundary }, StringSplitOptions.None))
            {
                var headerEnd = part.IndexOf("\r\n\r\n");
                if (headerEnd < 0)
                {
                    continue;
                }

                var headers = part.Substring(0, headerEnd);
                var name = Regex.Match(headers, "[; ]name=\"?([^\";\r\n]+)").Groups[1].Value;
                var fileName = Regex.Match(headers, "filename=\"?([^\";\r\n]+)").Groups[1].Value;
                var data = part.Substring(headerEnd + 4, part.Length - headerEnd - 6);
                parts[name] = new KeyValuePair<String, Byte[]>(fileName, Latin1.GetBytes(data));
            }

            return parts;
        }

        private static String ToBase64Url(String text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private sealed class Answer
        {
            public Answer(Int32 statusCode, Byte[] body, String note)
            {
                this.StatusCode = statusCode;
                this.Body = body;
                this.Note = note;
            }

            public Answer(Int32 statusCode, String body, String note)
                : this(statusCode, Encoding.UTF8.GetBytes(body), note)
            {
            }

            public Int32 StatusCode { get; }

            public Byte[] Body { get; }

            public String Note { get; }
        }

        /// <summary>
        /// Arguments: the account that signs in (e-mail and password) and the account asked for a
        /// second factor, all optional.
        /// </summary>
        public static void Main(String[] args)
        {
            using (var server = new LicenseServerStandIn(args.ElementAtOrDefault(0), args.ElementAtOrDefault(1), args.ElementAtOrDefault(2), null))
            {
                server.RequestReceived += Console.WriteLine;
                server.Start();
                System.IO.Directory.CreateDirectory(Helpers.GetZalbevanDataDirectory());
                ZalbevanSettings.Instance.Set("BaseUrl", server.Url, "Cloud");
                Console.WriteLine($"Cloud stand-in on {server.Url}, refusing every licence (setting Cloud/BaseUrl set); account {args.ElementAtOrDefault(0) ?? "none"}, updates from {server._folder}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
