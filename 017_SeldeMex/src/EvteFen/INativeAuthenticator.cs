namespace EvteFen
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// The browser sign-in to the account services (009's NativeAuthenticator), as its callers see it.
    /// </summary>
    public interface INativeAuthenticator
    {
        /// <summary>
        /// Creates the sign-in client and binds its token cache; called before the other members.
        /// </summary>
        void CreatePublicClientApplication();

        /// <summary>
        /// Signs in in the system browser in the given UI language, with extra query parameters given
        /// as key, value pairs.
        /// </summary>
        Task<NativeAuthenticationResult> SignIn(String uiLanguage, params String[] additionalParameters);

        /// <summary>
        /// Gets a token of the cached account without the browser.
        /// </summary>
        Task<NativeAuthenticationResult> AcquireTokenFromCache();

        /// <summary>
        /// Removes every cached account; true when one was removed.
        /// </summary>
        Task<Boolean> SignOut();
    }
}
