namespace EvteFen
{
    using System;

    /// <summary>
    /// Handles the calls of the service's URI scheme: the account scheme that
    /// ZalbevanBackendManager.Login opens brings the customer portal's parameters back to the backend.
    /// </summary>
    public class UrlProtocolHandler
    {
        public const String AccountScheme = "zalbevan000zalbevanaccount";

        private readonly ZalbevanBackendManager _backendManager;

        public UrlProtocolHandler(ZalbevanBackendManager backendManager) => this._backendManager = backendManager;

        /// <summary>
        /// False for a URL of another scheme.
        /// </summary>
        public Boolean ExecuteUrl(String url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.Scheme.EqualsNoCase(AccountScheme))
            {
                Tracer.Warning($"UrlProtocolHandler: cannot handle '{url}'");
                return false;
            }

            this._backendManager.Callback(uri.Query.TrimStart('?'));
            return true;
        }
    }
}
