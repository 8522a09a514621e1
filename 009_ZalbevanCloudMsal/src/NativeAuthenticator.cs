/*
 * Runs interactive and silent sign-in against an Azure AD B2C policy through MSAL, for either the
 * production or the staging tenant. The constructor picks the tenant's authority, client id and
 * scope. CreatePublicClientApplication must run next: it builds the MSAL client and binds its
 * token cache to the encrypted file in TokenCacheHelper. SignIn opens the system browser, while a
 * background task tries to bring that browser window to the front. Only one sign-in runs at a
 * time, and a new call cancels a pending one. AcquireTokenFromCache and SignOut work on the cached
 * accounts.
 */
namespace Zalbevan.Cloud.Msal
{
    #region

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using EvteFen;

    using Microsoft.Identity.Client;

    #endregion

    public class NativeAuthenticator : INativeAuthenticator
    {
        #region Constants

        private const string ProductionTenantName = "prodtenant";

        private const string ProductionTenant = "prodtenant.onmicrosoft.com";

        private const string ProductionAzureAdB2CHostname = "login.vendor.example";

        private const string StagingTenantName = "stagingtenant";

        private const string StagingTenant = "stagingtenant.onmicrosoft.com";

        private const string StagingAzureAdB2CHostname = "login-staging.vendor.example";

        private const string ProductionClientId = "YOUR_PRODUCTION_CLIENT_ID";

        private const string StagingClientId = "YOUR_STAGING_CLIENT_ID";

        private const string RedirectUri = "http://localhost";

        private const string ProductionLoginSuccessUrl = "https://login.vendor.example/static-pages/signin-success.html";

        private const string StagingLoginSuccessUrl = "https://login-staging.vendor.example/static-pages/signin-success.html";

        /// <summary>
        /// Policy name used as the last segment of the authority URI and as the user-flow filter
        /// when reading cached accounts.
        /// </summary>
        private const string AuthorityEndpoint = "B2C_1A_ACCOUNTLINK_SUSI-V2";

        #endregion

        #region Private Fields

        /// <summary>
        /// Holds one scope, added by the constructor for the selected tenant; the same list is sent
        /// to both interactive and silent token requests.
        /// </summary>
        private readonly List<string> _apiScopes = new List<string>();

        private readonly string _authorityUri;

        private readonly string _clientId;

        /// <summary>
        /// Initial count 1, so only one SignIn gets past the wait at a time; SignIn releases it
        /// only in its finally block.
        /// </summary>
        private readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1);

        private IPublicClientApplication _publicClientApplication;

        /// <summary>
        /// Set only while SignIn awaits the browser login, so a later SignIn can cancel that
        /// pending login; reset to null in SignIn's finally.
        /// </summary>
        private CancellationTokenSource _cancellationSource;

        #endregion

        public NativeAuthenticator()
        {
            if (ServiceHelpers.IsProduction)
            {
                this._authorityUri = $"https://{ProductionAzureAdB2CHostname}/tfp/{ProductionTenant}/{AuthorityEndpoint}";
                this._clientId = ProductionClientId;

                this._apiScopes.Add($"https://{ProductionTenant}/api/read");
            }
            else
            {
                this._authorityUri = $"https://{StagingAzureAdB2CHostname}/tfp/{StagingTenant}/{AuthorityEndpoint}";
                this._clientId = StagingClientId;

                this._apiScopes.Add($"https://{StagingTenant}/api/read");
            }
        }

        public void CreatePublicClientApplication()
        {
            // Any method below that uses _publicClientApplication fails until this has run. MSAL
            // log messages at Info level and above, with PII logging off, go to Log.
            this._publicClientApplication = PublicClientApplicationBuilder.Create(this._clientId)
                .WithB2CAuthority(this._authorityUri)
                .WithRedirectUri(RedirectUri)
                .WithLogging(Log, LogLevel.Info, enablePiiLogging: false)
                .Build();

            if (this._publicClientApplication == null)
            {
                Tracer.Error("MSAL PublicClientApplication is null");
                throw new Exception($"{nameof(NativeAuthenticator)}.{nameof(this.CreatePublicClientApplication)} failed");
            }

            // From here on, every cache read or write by MSAL loads from or saves to the encrypted
            // cache file.
            TokenCacheHelper.Bind(this._publicClientApplication.UserTokenCache);
        }

        /// <summary>
        /// Callback given to MSAL; it writes each message with its level and PII flag to the trace.
        /// </summary>
        private static void Log(LogLevel level, string message, bool containsPii)
        {
            var _ = $"{level} {message}{Environment.NewLine}";
            Tracer.Trace($"MSAL Logging: level({level.GetDisplayName()}), message({message}), containsPii({containsPii})");
        }

        public async Task<NativeAuthenticationResult> SignIn(string uiLanguage, params string[] additionalParameters)
        {
            // Values come as key, value, key, value; an odd count such as 3 is rejected before any
            // state is touched.
            if (additionalParameters.Length % 2 != 0)
            {
                throw new ArgumentException($"'{nameof(additionalParameters)}' parameter must be an array of key-value pairs", nameof(additionalParameters));
            }

            Tracer.Trace("Signing in started");
            // A pending sign-in is cancelled so its ExecuteAsync ends and its finally releases the
            // semaphore this call then waits for.
            if (this._cancellationSource != null)
            {
                Tracer.Trace("Cancelling MSAL logging process");
                this._cancellationSource.Cancel();
            }

            Tracer.Trace("TryEnter 1");
            // Waits at most 5000 ms; on timeout it throws before the try block, so the semaphore
            // is not released by this call.
            if (!await this._semaphoreSlim.WaitAsync(5000))
            {
                throw new TimeoutException("Sign in attempt not cancelled in given time");
            }
            Tracer.Trace("TryEnter 2");

            var browserCancellationSource = new CancellationTokenSource();
            // Runs apart from the login and is cancelled in the finally block below, so it cannot
            // outlive this call by more than its own loop.
            var browserTask = Helpers.StartNewTask(
                () =>
                {
                    Tracer.Trace($"Browser activation: started");
                    // Ten cancellation checks with no wait between them, returning before
                    // NativeMethods is created if SignIn has already reached its finally.
                    for (var i = 0; i < 10; i++)
                    {
                        if (browserCancellationSource.Token.IsCancellationRequested)
                        {
                            Tracer.Trace($"Browser activation: pre-cancelled on step {i}");
                            return;
                        }
                    }

                    var nativeMethods = new NativeMethods();
                    // Tries to bring the browser window whose title contains "Zalbevan" to the
                    // front. The loop runs at most 40 times with a 100 ms sleep, about 4 seconds,
                    // and stops at the first success or on cancel.
                    for (var i = 0; i < 40; i++)
                    {
                        if (browserCancellationSource.Token.IsCancellationRequested)
                        {
                            Tracer.Trace($"Browser activation: cancelled on step {i}");
                            break;
                        }

                        if (nativeMethods.ActivateBrowserProcessWithPageTitle("Zalbevan"))
                        {
                            Tracer.Trace($"Browser activation: done on step {i}");
                            break;
                        }

                        Thread.Sleep(100);
                    }

                    Tracer.Trace($"Browser activation: stopped");
                },
                browserCancellationSource.Token,
                TaskCreationOptions.DenyChildAttach);

            try
            {
                var systemWebViewOptions = new SystemWebViewOptions
                {
                    HtmlMessageError = "<p> An error occurred: {0}. Details {1}</p>",
                    BrowserRedirectSuccess = new Uri(ServiceHelpers.IsProduction ? ProductionLoginSuccessUrl : StagingLoginSuccessUrl),
                };

                // ui_locales goes in first, so an additional pair with the key ui_locales
                // overwrites it; a repeated key keeps its last value.
                var extraQueryParameters = new Dictionary<string, string> { { "ui_locales", uiLanguage } };
                // Walks pairs by index: for ("a","1","b","2") the length is 4, i runs 0 and 1,
                // index is 0 and 2, giving a=1 and b=2.
                for (var i = 0; i < (additionalParameters.Length / 2); i++)
                {
                    var index = i * 2;
                    extraQueryParameters[additionalParameters[index]] = additionalParameters[index + 1];
                }

                Tracer.Trace("Attempting to run AcquireTokenInteractive (webpage login)");
                Tracer.Trace("Extra parameters: '" + string.Join(", ", extraQueryParameters.Keys) + "'");

                // Created just before the login so a concurrent SignIn can cancel exactly this
                // request.
                this._cancellationSource = new CancellationTokenSource();

                // The login opens in the system browser rather than an embedded view; after
                // success the browser is sent to the tenant's success page.
                var authenticationResult = await this._publicClientApplication
                    .AcquireTokenInteractive(this._apiScopes)
                    .WithUseEmbeddedWebView(false)
                    .WithSystemWebViewOptions(systemWebViewOptions)
                    .WithExtraQueryParameters(extraQueryParameters)
                    .ExecuteAsync(this._cancellationSource.Token);

                // Copies the MSAL result field by field into the library's own result type, so
                // callers do not depend on MSAL types.
                var nativeAuthenticationResult = new NativeAuthenticationResult();
                nativeAuthenticationResult.AccessToken = authenticationResult.AccessToken;
                nativeAuthenticationResult.ExpiresOn = authenticationResult.ExpiresOn;
                nativeAuthenticationResult.IdToken = authenticationResult.IdToken;
                nativeAuthenticationResult.IsExtendedLifeTimeToken = authenticationResult.IsExtendedLifeTimeToken;
                nativeAuthenticationResult.TenandId = authenticationResult.TenantId;
                nativeAuthenticationResult.TokenType = authenticationResult.TokenType;
                nativeAuthenticationResult.UniqueId = authenticationResult.UniqueId;

                Tracer.Trace("AcquireTokenInteractive (webpage login) successfully ran");

                return nativeAuthenticationResult;
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, "AcquireTokenInteractive failed");
                // A bare throw keeps the original exception and stack for the caller after it is
                // logged.
                throw;
            }
            finally
            {
                // The activation task is stopped whether the login succeeded, failed or was
                // cancelled (also before it started). It gets 500 ms to end; if it is still
                // running, a warning is logged and the method goes on without it.
                browserCancellationSource.Cancel();
                
                var isBrowserTaskFinished = Task.WaitAny(new[] { browserTask }, 500) == 0;
                if (!isBrowserTaskFinished)
                {
                    Tracer.Warning($"Browser activation: not stopped");
                }

                // Cleared before the release so the next SignIn does not try to cancel a finished
                // request.
                this._cancellationSource = null;
                this._semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Takes the first cached account for the policy, or null if there is none, and asks MSAL
        /// for a token without a browser. Exceptions from MSAL are not caught here and reach the
        /// caller.
        /// </summary>
        public async Task<NativeAuthenticationResult> AcquireTokenFromCache()
        {
            var accounts = await this._publicClientApplication.GetAccountsAsync(AuthorityEndpoint);
            var authenticationResult = await this._publicClientApplication
                .AcquireTokenSilent(this._apiScopes, accounts.FirstOrDefault())
                .ExecuteAsync();

            if (authenticationResult == null)
            {
                Tracer.Warning("AcquireTokenSilent failed: authenticationResult is null");
                return null;
            }

            Tracer.Trace("AcquireTokenSilent successfully ran");

            return new NativeAuthenticationResult
            {
                AccessToken = authenticationResult.AccessToken,
                ExpiresOn = authenticationResult.ExpiresOn,
                IdToken = authenticationResult.IdToken,
                IsExtendedLifeTimeToken = authenticationResult.IsExtendedLifeTimeToken,
                TenandId = authenticationResult.TenantId,
                TokenType = authenticationResult.TokenType,
                UniqueId = authenticationResult.UniqueId,
            };
        }

        /// <summary>
        /// Returns true if at least one account was removed, false if the cache already held none.
        /// </summary>
        public async Task<Boolean> SignOut()
        {
            var result = false;

            var accounts = await this._publicClientApplication.GetAccountsAsync();
            // The account list is fetched again after each removal, and the loop ends only when
            // that list is empty.
            while (accounts.Any())
            {
                await this._publicClientApplication.RemoveAsync(accounts.FirstOrDefault());
                accounts = await this._publicClientApplication.GetAccountsAsync();
                result = true;
            }

            return result;
        }
    }
}
