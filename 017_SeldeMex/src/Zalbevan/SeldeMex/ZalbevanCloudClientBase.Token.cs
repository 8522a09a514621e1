namespace Zalbevan.SeldeMex
{
    using System;
    using System.Net.Http;
    using System.Net.Http.Headers;

    public partial class ZalbevanCloudClientBase
    {
        /// <summary>
        /// True when a stored token is there and has not expired; the client then sends it, so no
        /// new sign-in is needed.
        /// </summary>
        private Boolean ValidateToken()
        {
            try
            {
                var token = this.GetJWTToken(out var jwtString);
                if (token == null || token.ValidTo < DateTime.UtcNow)
                {
                    Tracer.Trace("ZalbevanCloudClientBase.ValidateToken: no valid token");
                    return false;
                }

                this.HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwtString);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "ZalbevanCloudClientBase.ValidateToken Exception");
                return false;
            }
        }

        /// <summary>
        /// Puts the user's token on the request: the one the client is sending, or else the stored one.
        /// </summary>
        protected void AttachAuthorizationHeaders(HttpRequestMessage request, Boolean shouldUseActiveToken = false)
        {
            request.Headers.Authorization = shouldUseActiveToken
                ? this.HttpClient.DefaultRequestHeaders.Authorization
                : new AuthenticationHeaderValue("Bearer", this.GetData("zalbevanUserSecret"));
        }
    }
}
