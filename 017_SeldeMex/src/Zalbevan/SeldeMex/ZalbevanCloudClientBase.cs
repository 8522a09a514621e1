/*
 * Wraps an HttpClient for the cloud service and adds password-grant sign-in, sign-out and a
 * per-user license cache. Credentials, the bearer token and cached licenses are stored as UTF-8
 * strings in ProtectedData.Instance under fixed keys. SetToken copies the token onto the client's
 * default Authorization header, so every later request on the same client carries it. Callers send
 * requests through ExecuteCloudOperation, which signs in first when ValidateToken fails, blocks on
 * the request through ExecuteFunction, and turns the outcome or any thrown exception into a
 * ZalbevanErrorCodes value. ExecuteSignIn uses that same wrapper with its sign-in step turned off.
 */
namespace Zalbevan.SeldeMex
{
    using System;
    using System.Collections.Generic;
    using System.IdentityModel.Tokens.Jwt;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading.Tasks;

    using Zalbevan.SeldeMex.Exceptions;
    using Zalbevan.SeldeMex.Infrastructure;
    using Zalbevan.SeldeMex.Lics;
    using Zalbevan.SeldeMex.POCOs;
    using EvteFen;
    using Zalbevan.Shared;

    using Newtonsoft.Json;

    /// <summary>
    /// ZalbevanCloudClientBase
    /// </summary>
    public partial class ZalbevanCloudClientBase : IDisposable
    {
        /// <summary>
        /// Lets Dispose(Boolean) release the HttpClient once, even if Dispose is called more than
        /// once.
        /// </summary>
        private Boolean _disposed;
        /// <summary>
        /// True only for instances built by the constructor that accepts a message handler; the
        /// parameterless constructor leaves it false.
        /// </summary>
        private readonly Boolean _isTestSetup;

        /// <summary>
        /// Property HttpClient
        /// </summary>
        protected HttpClient HttpClient { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        public ZalbevanCloudClientBase()
        {
            this.HttpClient = new HttpClient(new HttpClientLogger());

            // GetBaseUrl runs while _isTestSetup is still false, so the address comes from
            // ServiceHelpers.GetCloudBaseUrl() and relative paths such as "o/token/" resolve
            // against it.
            this.HttpClient.BaseAddress = new Uri(GetBaseUrl());
            if (ServiceHelpers.IsProduction)
            {
                Tracer.Trace("ZalbevanCloudClientBase.Constructor: Running on Production Cloud instance.");
            }
            else
            {
                Tracer.Trace("ZalbevanCloudClientBase.Constructor: Running on Staging Cloud instance.");
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ZalbevanCloudClientBase(HttpMessageHandler httpMessageHandler = null)
        {
            Tracer.Trace("ZalbevanCloudClientBase.Constructor");
            // Set before the client is created so that this instance is marked as a test setup for
            // its whole lifetime.
            this._isTestSetup = true;
            if (httpMessageHandler != null)
            {
                this.HttpClient = new HttpClient(httpMessageHandler);
                // An injected handler gets a fixed localhost base so that relative request paths
                // still form absolute URIs; without a handler no BaseAddress is set.
                this.HttpClient.BaseAddress = new Uri("http://localhost/");
            }
            else
            {
                this.HttpClient = new HttpClient(new HttpClientLogger());
            }
        }

        /// <summary>
        /// Executes a sign out operation
        /// </summary>
        /// <returns>ZalbevanErrorCodes to indicate the result</returns>
        protected ZalbevanErrorCodes ExecuteSignOut()
        {
            var result = ZalbevanErrorCodes.UnknownErrorCode;

            try
            {
                Tracer.Trace("ZalbevanCloudClientBase.ExecuteSignOut()");

                // SetData turns null into an empty byte array, so these keys read back as
                // String.Empty and GetCredentials and GetJWTToken then treat them as absent.
                this.SetData("zalbevanUserSecret", null);
                this.SetData("zalbevanUserPassword", null);
                this.SetData("zalbevanUserEmail", null);
                this.SetData("zalbevanUserName", null);
                Tracer.Trace("ZalbevanCloudClientBase.ExecuteSignOut: Credentials deleted from store");

                // Removing the header stops later requests on this shared client from still
                // sending the old bearer token.
                this.HttpClient.DefaultRequestHeaders.Authorization = null;
                result = ZalbevanErrorCodes.Success;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "ZalbevanCloudClient.ExecuteSignOut Exception");
                result = ZalbevanErrorCodes.UnknownErrorCode;
            }

            return result;
        }

        /// <summary>
        /// Executes a sign in operation
        /// </summary>
        /// <param name="email">Email</param>
        /// <param name="password">Password</param>
        /// <returns>ZalbevanErrorCodes to indicate the result</returns>
        protected ZalbevanErrorCodes ExecuteSignIn(String email = null, String password = null)
        {
            Tracer.Trace("ZalbevanCloudClientBase.ExecuteSignIn");

            // Stored values fill only the missing parts, so an explicit email can be paired with a
            // stored password or the other way round.
            if (String.IsNullOrWhiteSpace(email) || String.IsNullOrWhiteSpace(password))
            {
                this.GetCredentials(ref email, ref password);
            }

            if (String.IsNullOrWhiteSpace(email))
            {
                // Missing credentials are reported with the same code as a two-factor request;
                // SignInIfNeeded turns that code into a ZalbevanNotAuthorizedException.
                return ZalbevanErrorCodes.TwoFactorCode;
            }

            if (String.IsNullOrWhiteSpace(password))
            {
                return ZalbevanErrorCodes.TwoFactorCode;
            }

            if (ServiceHelpers.IsProduction)
            {
                Tracer.Trace("ZalbevanCloudClientBase.ExecuteSignIn: Signing in against Zalbevan Cloud Production");
            }
            else
            {
                Tracer.Trace("ZalbevanCloudClientBase.ExecuteSignIn: Signing in against Zalbevan Cloud Staging");
            }

            // The final false skips SignInIfNeeded; with it on, a token that fails ValidateToken
            // would make sign-in call itself again.
            return this.ExecuteCloudOperation(
                        async () =>
                        {
                            var postData = new Dictionary<String, String>
                                            {
                                                { "client_id", "YOUR_CLIENT_ID" },
                                                { "client_secret", "YOUR_CLIENT_SECRET" },
                                                { "grant_type", "password" },
                                                { "username", email },
                                                { "password", password }
                                            };

                            var request = new HttpRequestMessage(HttpMethod.Post, "o/token/");
                            request.Content = new FormUrlEncodedContent(postData);

                            var response = await this.HttpClient.SendAsync(request).ConfigureAwait(false);

                            // A Forbidden response without the two-factor marker is returned
                            // unchanged and ends up as UnknownErrorCode because it is not a
                            // success status.
                            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                            {
                                var responseString = await response.Content.ReadAsStringAsync();

                                /* Forbidden is received for also for 2FA requests. So we need to double check whether
                                 * response contained the special string to recognize if this is a 2FA request or not. */
                                if (responseString.Contains("second factor auth"))
                                {
                                    Tracer.Trace("ZalbevanCloudClientBase.ExecuteSignIn: 2 Factor Authentication requested");
                                    // The exception thrown inside the lambda reaches
                                    // ExecuteCloudOperation wrapped in an AggregateException, and
                                    // ResponseStatusCodeFromException maps it to TwoFactorCode.
                                    throw new ZalbevanNotAuthorizedException("2 Factor Authentication requested"); // 2FA
                                }
                            }
                            Tracer.Trace("ZalbevanCloudClientBase.ExecuteSignIn() : About to call HttpClient.SendAsync");
                            return response;
                        },
                        (httpResponseMessage) =>
                        {
                            // Runs only for success status codes; a body that does not
                            // deserialize, or any other throw here, is caught by
                            // ExecuteCloudOperation and mapped to an error code instead of
                            // Success.
                            var response = httpResponseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                            var loginResponse = JsonConvert.DeserializeObject<SuccessfulAuthResponse>(response);
                            Tracer.Trace("ZalbevanCloudClientBase.ExecuteSignIn(): Received successful result from HttpClient.SendAsync");
                            // The token is stored and set on the header before the credentials are
                            // saved, so later operations in the same instance are authorized and a
                            // later sign-in can reuse the stored email and password.
                            SetToken(loginResponse.Access_Token);
                            this.SetData("zalbevanUserPassword", password);
                            this.SetData("zalbevanUserEmail", email);
                        },
                        false
                    );
        }

        /// <summary>
        /// Executes a cloud operation and wraps it in common operations
        /// related to sign in. 
        /// </summary>
        /// <param name="functionToExecute">The HTTP operation to execute</param>
        /// <param name="onSuccessAction">action to perform in case of success</param>
        /// <returns>ZalbevanErrorCodes to indicate the operation result</returns>
        protected ZalbevanErrorCodes ExecuteCloudOperation(
            Func<Task<HttpResponseMessage>> functionToExecute,
            Action<HttpResponseMessage> onSuccessAction = null,
            Boolean signInIfNeeded = true)
        {
            // The order is fixed: optional sign-in, then the request, then onSuccessAction, and
            // only after that Success. Non-success status codes yield UnknownErrorCode without
            // inspecting the body. Sign-in stops the operation only when it throws; if
            // ExecuteSignIn returns any code other than TwoFactorCode, the request still runs with
            // whatever header is set.
            ZalbevanErrorCodes result = ZalbevanErrorCodes.UnknownErrorCode;
            Tracer.Trace("ZalbevanCloudClientBase.ExecuteCloudOperation");

            try
            {
                if (signInIfNeeded)
                {
                    Tracer.Trace("ZalbevanCloudClientBase.ExecuteCloudOperation: signing in if needed");
                    // Throws ZalbevanNotAuthorizedException directly, not wrapped, when sign-in
                    // reports TwoFactorCode; the catch below maps it through the non-aggregate
                    // branch of ResponseStatusCodeFromException.
                    this.SignInIfNeeded();
                }

                var httpResponseMessage = ExecuteFunction(functionToExecute);
                Tracer.Trace(String.Format("ZalbevanCloudClientBase.ExecuteCloudOperation: Status Code was: {0}", httpResponseMessage.StatusCode));

                if (httpResponseMessage.IsSuccessStatusCode)
                {
                    if (onSuccessAction != null)
                    {
                        onSuccessAction.Invoke(httpResponseMessage);
                    }
                    result = ZalbevanErrorCodes.Success;
                }
                else
                {
                    result = ZalbevanErrorCodes.UnknownErrorCode;
                }
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, "ZalbevanCloudClientBase.ExecuteCloudOperation: Exception");
                // Every exception, including ones from onSuccessAction, is turned into a code
                // here, so this method returns a result instead of throwing.
                result = ResponseStatusCodeFromException(exception);
            }

            return result;
        }

        /// <summary>
        /// Executes a function one can pass as a lambda
        /// </summary>
        /// <param name="fn">Function to execute</param>
        /// <returns>HttpResponseMessage from the function</returns>
        private HttpResponseMessage ExecuteFunction(Func<Task<HttpResponseMessage>> fn)
        {
            // Runs the async delegate on the thread pool and then blocks on its result, giving a
            // synchronous API to the callers above.
            var t = Task.Run(async () => await fn().ConfigureAwait(false));

            if (t.IsFaulted && t.Exception != null)
            {
                throw t.Exception;
            }

            // Result waits for completion; if the delegate failed, its exception comes out wrapped
            // in an AggregateException, which is why ResponseStatusCodeFromException looks inside
            // AggregateException.
            return t.Result;
        }

        /// <summary>
        /// Sets the token to the HttpClient, so it will use in subsequent calls it 
        /// when calling the Zalbevan Cloud
        /// </summary>
        /// <param name="token">JWT token</param>
        private void SetToken(String token)
        {
            Tracer.Trace("ZalbevanCloudClientBase.SetToken");
            // Persisting the token lets a later instance find it through GetJWTToken under the
            // same key.
            this.SetData("zalbevanUserSecret", token);
            this.HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// Sets data with specified key
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="data">Data to set</param>
        protected void SetData(String key, String data)
        {
            Tracer.Trace("ZalbevanCloudClientBase.SetData");

            // Null is stored as an empty string, so clearing a key and setting it to "" give the
            // same stored bytes.
            ProtectedData.Instance.SetData(key, System.Text.Encoding.UTF8.GetBytes(data ?? String.Empty));
        }

        /// <summary>Gets the data</summary>
        /// <param name="key">Key</param>
        /// <returns>Data given key</returns>
        protected String GetData(String key)
        {
            Tracer.Trace("ZalbevanCloudClientBase.GetData");
            var data = ProtectedData.Instance.GetData(key);

            if (data == null)
            {
                // A missing key comes back as String.Empty, never null, so callers only need the
                // IsNullOrWhiteSpace checks they use.
                return String.Empty;
            }

            return System.Text.Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Tries to sets the credentials of current email and password
        /// if they are not set as masters
        /// </summary>
        /// <param name="email">Email</param>
        /// <param name="password">Password</param>
        private void GetCredentials(ref String email, ref String password)
        {
            // Only blank arguments are replaced; a non-blank value passed in wins over the stored
            // one.
            if (String.IsNullOrWhiteSpace(email))
            {
                email = this.GetData("zalbevanUserEmail");
            }

            if (String.IsNullOrWhiteSpace(password))
            {
                password = this.GetData("zalbevanUserPassword");
            }
        }

        /// <summary>
        /// Checks if the current saved email equals the user email
        /// </summary>
        /// <param name="userEmail">User email</param>
        /// <returns>True if matches</returns>
        protected Boolean EmailEqualsUserEmail(String userEmail)
        {
            var savedEmail = GetData("zalbevanUserEmail");
            // With no saved email the result is false even when userEmail is also empty.
            if (String.IsNullOrWhiteSpace(savedEmail))
            {
                Tracer.Trace("ZalbevanCloudClientBase.EmailEqualsUserEmail: No saved email found");
                return false;
            }

            return String.Equals(savedEmail, userEmail, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets a valid JWT access token
        /// </summary>
        /// <returns>JWt if valid, null otherwise</returns>
        private JwtSecurityToken GetJWTToken(out String jwtString)
        {
            Tracer.Trace("ZalbevanCloudClientBase.GetJWTToken");

            // The out value is set before the blank check, so callers receive the stored string
            // (possibly empty) even when null is returned.
            jwtString = this.GetData("zalbevanUserSecret");
            if (String.IsNullOrWhiteSpace(jwtString))
            {
                return null;
            }

            var handler = new JwtSecurityTokenHandler();
            Tracer.Trace("ZalbevanCloudClientBase.GetJWTToken: zalbevanUserSecret");

            // ReadJwtToken only parses the token and does not check its signature; a malformed
            // string throws from here.
            return handler.ReadJwtToken(jwtString);
        }

        /// <summary>
        /// Gets the cloud base URL
        /// </summary>
        /// <returns>Cloud base url</returns>
        private String GetBaseUrl()
        {
            if (this._isTestSetup)
            {
                return String.Empty;
            }
            else
            {
                return ServiceHelpers.GetCloudBaseUrl();
            }
        }

        /// <summary>
        /// Sign in the user to the cloud if needed
        /// </summary>
        private void SignInIfNeeded()
        {
            // Sign-in is attempted only when ValidateToken fails; a valid stored token skips the
            // network call entirely.
            if (!this.ValidateToken())
            {
                Tracer.Trace("ZalbevanCloudClientBase.SignInIfNeeded");
                if (ExecuteSignIn() == ZalbevanErrorCodes.TwoFactorCode)
                {
                    throw new ZalbevanNotAuthorizedException("User is not authorized/logged in");
                }
            }
        }

        /// <summary>
        /// Tries to set the cached licenses
        /// </summary>
        /// <param name="licenses">Licenses</param>
        /// <param name="cacheExpirationInMinutes">Expiration in minutes</param>
        protected void SetCachedLicenses(List<License> licenses, Int32 cacheExpirationInMinutes)
        {
            // Starting from empty strings makes GetCredentials always read the stored email, so
            // the cache key belongs to the last signed-in user.
            var email = String.Empty;
            var password = String.Empty;

            try
            {
                this.GetCredentials(ref email, ref password);

                // Without a stored email there is no per-user key, so nothing is cached.
                if (String.IsNullOrWhiteSpace(email))
                {
                    return;
                }

                // The expiry is stored in UTC next to the list; for example, 30 minutes at 10:00
                // UTC stores 10:30 UTC.
                var cacheObject = JsonConvert.SerializeObject(new Tuple<List<License>, DateTime>(licenses, DateTime.UtcNow.AddMinutes(cacheExpirationInMinutes)));
                this.SetData(Constants.GetLicDataPathForUser(email), cacheObject);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so caching never breaks the calling operation.
                Tracer.Error(ex, "ZalbevanCloudClientBase.SetCachedLicenses Exception");
            }
        }

        /// <summary>
        /// Tries to retrieve the cached licenses
        /// </summary>
        /// <param name="licenses">Licenses</param>
        /// <returns>True if was able to get the licenses</returns>
        protected Boolean TryToGetCachedLicenses(out List<License> licenses)
        {
            // Assigned up front so that every false path returns an empty list instead of null.
            licenses = new List<License>();
            var email = String.Empty;
            var password = String.Empty;

            try
            {
                this.GetCredentials(ref email, ref password);
                if (String.IsNullOrWhiteSpace(email))
                {
                    return false;
                }

                var cachedData = this.GetData(Constants.GetLicDataPathForUser(email));
                if (String.IsNullOrWhiteSpace(cachedData))
                {
                    return false;
                }

                var licData = JsonConvert.DeserializeObject<Tuple<List<License>, DateTime>>(cachedData);

                // Check if the cache is up to date
                if (licData.Item2 < DateTime.UtcNow)
                {
                    return false;
                }

                licenses = licData.Item1;
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "ZalbevanCloudClientBase.TryToGetCachedLicenses Exception");
                return false;
            }
        }

        /// <summary>
        /// Converts a possible exception returned from the HTTP call into a error code
        /// </summary>
        /// <param name="exception">Exception</param>
        /// <returns>ZalbevanErrorCodes</returns>
        private static ZalbevanErrorCodes ResponseStatusCodeFromException(Exception exception)
        {
            // Matching uses exact types, so subclasses of these exceptions fall through to
            // UnknownErrorCode. Only the direct InnerExceptions are searched, and a not-authorized
            // exception takes precedence over a missing-profile one.
            if (exception is AggregateException aggregateException)
            {
                if (aggregateException.InnerExceptions.Any(ex => ex.GetType() == typeof(ZalbevanNotAuthorizedException)))
                {
                    return ZalbevanErrorCodes.TwoFactorCode;
                }
                else if (aggregateException.InnerExceptions.Any(ex => ex.GetType() == typeof(ZalbevanUserProfileNotFounException)))
                {
                    return ZalbevanErrorCodes.NoAccessToCloudProfile;
                }
            }
            else if (exception.GetType() == typeof(ZalbevanNotAuthorizedException))
            {
                return ZalbevanErrorCodes.TwoFactorCode;
            }

            return ZalbevanErrorCodes.UnknownErrorCode;
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Cleanup is already complete, so the runtime is told not to run a finalizer for this
            // object.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            if (!this._disposed)
            {
                // The HttpClient, and the handler it owns, is released only on an explicit Dispose
                // call, not from a finalizer.
                if (disposing)
                {
                    this.HttpClient.Dispose();
                }

                this._disposed = true;
            }
        }
    }
}
