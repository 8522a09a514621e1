namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using INativeAuthenticator = global::EvteFen.INativeAuthenticator;
    using Microsoft.Identity.Client;
    using Newtonsoft.Json;
    using Xunit;
    using Zalbevan.Cloud.Msal;

    /// <summary>
    /// The browser sign-in (009) through INativeAuthenticator, as its example calls it. There is no
    /// browser and no sign-in service here: the interactive call fails where MSAL opens the system
    /// browser, and the token cache is filled by MSAL itself from a token answer of the test's own.
    /// </summary>
    public sealed class CloudSignInTests : IDisposable
    {
        private static readonly String CacheFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalbevan", "Temp", "msal", "msalcache.bin");

        private readonly List<String> _lines = new List<String>();

        private readonly LineTraceListener _listener;

        public CloudSignInTests()
        {
            File.Delete(CacheFilePath);
            this._listener = new LineTraceListener(this._lines);
            Trace.Listeners.Add(this._listener);
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(this._listener);
            File.Delete(CacheFilePath);
        }

        private static NativeAuthenticator CreateAuthenticator()
        {
            var authenticator = new NativeAuthenticator();
            authenticator.CreatePublicClientApplication();
            return authenticator;
        }

        private static T GetField<T>(Object instance, String name) => (T)instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(instance);

        private Boolean Traced(String text)
        {
            lock (this._lines)
            {
                return this._lines.Any(line => line.Contains(text));
            }
        }

        [Fact]
        public void SignInRunsTheInteractiveCallAndRethrowsItsTracedFailure()
        {
            INativeAuthenticator authenticator = CreateAuthenticator();

            var exception = Record.Exception(() => authenticator.SignIn("en").GetAwaiter().GetResult());

            Assert.NotNull(exception);
            Assert.True(this.Traced("Attempting to run AcquireTokenInteractive (webpage login)"));
            Assert.True(this.Traced("Scopes - https://prodtenant.onmicrosoft.com/api/read"));
            Assert.True(this.Traced("Using system browser."));
            Assert.True(this.Traced("ERROR AcquireTokenInteractive failed" + Environment.NewLine + exception.GetType().FullName));
            Assert.True(this.Traced("Browser activation: stopped"));
            Assert.Equal(1, GetField<SemaphoreSlim>(authenticator, "_semaphoreSlim").CurrentCount);
            Assert.Null(GetField<CancellationTokenSource>(authenticator, "_cancellationSource"));
        }

        [Fact]
        public void SignInAddsTheKeyValuePairsToTheLanguageAndRefusesAnOddCount()
        {
            var authenticator = CreateAuthenticator();

            Record.Exception(() => authenticator.SignIn("en", "a", "1", "b", "2", "a", "3", "ui_locales", "de").GetAwaiter().GetResult());
            Assert.True(this.Traced("Extra parameters: 'ui_locales, a, b'"));
            Assert.True(this.Traced("Extra Query Params Keys (space separated) - ui_locales a b"));

            lock (this._lines)
            {
                this._lines.Clear();
            }

            var exception = Assert.Throws<ArgumentException>(() => authenticator.SignIn("en", "a", "1", "b").GetAwaiter().GetResult());
            Assert.Equal("additionalParameters", exception.ParamName);
            Assert.False(this.Traced("Signing in started"));
            Assert.Equal(1, GetField<SemaphoreSlim>(authenticator, "_semaphoreSlim").CurrentCount);
        }

        [Fact]
        public void ANewSignInCancelsTheWaitingOneAndGivesUpWhenItDoesNotEndIn5Seconds()
        {
            var authenticator = CreateAuthenticator();
            var semaphore = GetField<SemaphoreSlim>(authenticator, "_semaphoreSlim");
            var field = typeof(NativeAuthenticator).GetField("_cancellationSource", BindingFlags.Instance | BindingFlags.NonPublic);

            // A sign-in waiting on the browser holds the semaphore and its source; this one ends a
            // second after it is cancelled.
            semaphore.Wait();
            var waiting = new CancellationTokenSource();
            waiting.Token.Register(() => Task.Delay(1000).ContinueWith(_ =>
            {
                field.SetValue(authenticator, null);
                semaphore.Release();
            }));
            field.SetValue(authenticator, waiting);

            var exception = Record.Exception(() => authenticator.SignIn("en").GetAwaiter().GetResult());

            Assert.True(waiting.IsCancellationRequested);
            Assert.IsNotType<TimeoutException>(exception);
            Assert.True(this.Traced("Cancelling MSAL logging process"));
            Assert.True(this.Traced("TryEnter 2"));
            Assert.True(this.Traced("Attempting to run AcquireTokenInteractive (webpage login)"));
            Assert.Equal(1, semaphore.CurrentCount);

            // One that does not end keeps the semaphore: the new call gives up after 5 s.
            lock (this._lines)
            {
                this._lines.Clear();
            }

            semaphore.Wait();
            var stuck = new CancellationTokenSource();
            field.SetValue(authenticator, stuck);
            var watch = Stopwatch.StartNew();

            var timeout = Assert.Throws<TimeoutException>(() => authenticator.SignIn("en").GetAwaiter().GetResult());

            Assert.InRange(watch.ElapsedMilliseconds, 4900, 9000);
            Assert.Equal("Sign in attempt not cancelled in given time", timeout.Message);
            Assert.True(stuck.IsCancellationRequested);
            Assert.False(this.Traced("TryEnter 2"));
            semaphore.Release();
        }

        [Fact]
        public void WithNothingCachedTheTokenThrowsUiRequiredAndSignOutAnswersFalse()
        {
            INativeAuthenticator authenticator = CreateAuthenticator();

            Assert.False(authenticator.SignOut().GetAwaiter().GetResult());
            var exception = Assert.Throws<MsalUiRequiredException>(() => authenticator.AcquireTokenFromCache().GetAwaiter().GetResult());
            Assert.Equal(MsalError.UserNullError, exception.ErrorCode);
            Assert.True(Directory.Exists(Path.GetDirectoryName(CacheFilePath)));
            Assert.False(File.Exists(CacheFilePath));
        }

        [Fact]
        public void TheCacheFileIsWrittenAfterAChangeReadBackAndAnUnreadableOneThrows()
        {
            // MSAL signs a user in through the test's token answer, on a client bound to the cache file
            // by TokenCacheHelper as the authenticator binds its own.
            var authenticator = CreateAuthenticator();
            var client = PublicClientApplicationBuilder.Create(GetField<String>(authenticator, "_clientId"))
                .WithB2CAuthority(GetField<String>(authenticator, "_authorityUri"))
                .WithHttpClientFactory(new TokenAnswerHttpClientFactory())
                .Build();
            typeof(NativeAuthenticator).Assembly.GetType("Zalbevan.Cloud.Msal.TokenCacheHelper")
                .GetMethod("Bind", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new Object[] { client.UserTokenCache });
            client.AcquireTokenByUsernamePassword(GetField<List<String>>(authenticator, "_apiScopes"), "user@example.com", "secret").ExecuteAsync().GetAwaiter().GetResult();

            var written = ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath), null, DataProtectionScope.CurrentUser);
            Assert.Contains("access-token-1", Encoding.UTF8.GetString(written));

            // Read back by the authenticator: the token comes from the cache, and signing out rewrites it.
            var token = authenticator.AcquireTokenFromCache().GetAwaiter().GetResult();
            Assert.Equal("access-token-1", token.AccessToken);
            Assert.Equal("tenant-1", token.TenandId);
            Assert.Equal("Bearer", token.TokenType);
            Assert.True(token.ExpiresOn > DateTimeOffset.UtcNow.AddMinutes(50));

            Assert.True(authenticator.SignOut().GetAwaiter().GetResult());
            var rewritten = ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath), null, DataProtectionScope.CurrentUser);
            Assert.DoesNotContain("access-token-1", Encoding.UTF8.GetString(rewritten));
            Assert.False(CreateAuthenticator().SignOut().GetAwaiter().GetResult());

            // A file that cannot be unprotected for this user fails the next access.
            File.WriteAllBytes(CacheFilePath, Enumerable.Reverse(written).ToArray());
            Assert.ThrowsAny<CryptographicException>(() => CreateAuthenticator().SignOut().GetAwaiter().GetResult());
        }

        /// <summary>
        /// Answers MSAL's token request with a token for the user of the code's policy.
        /// </summary>
        private sealed class TokenAnswerHttpClientFactory : IMsalHttpClientFactory
        {
            public HttpClient GetHttpClient() => new HttpClient(new TokenAnswerHandler());

            private static String Encode(Object value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

            private sealed class TokenAnswerHandler : HttpMessageHandler
            {
                protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
                {
                    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    var idToken = Encode(new { alg = "none", typ = "JWT" }) + "." + Encode(new { oid = "user-1", sub = "user-1", tid = "tenant-1", name = "User", tfp = "B2C_1A_ACCOUNTLINK_SUSI-V2", iat = now, exp = now + 3600 }) + ".";
                    var answer = new
                    {
                        access_token = "access-token-1",
                        token_type = "Bearer",
                        expires_in = 3600,
                        refresh_token = "refresh-token-1",
                        id_token = idToken,
                        client_info = Encode(new { uid = "user-1-b2c_1a_accountlink_susi-v2", utid = "tenant-1" }),
                        scope = "https://prodtenant.onmicrosoft.com/api/read",
                    };
                    return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonConvert.SerializeObject(answer), Encoding.UTF8, "application/json") });
                }
            }
        }
    }
}
