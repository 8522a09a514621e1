namespace EvteFen
{
    using System;

    /// <summary>
    /// The tokens of a browser sign-in or of a silent token request.
    /// </summary>
    public class NativeAuthenticationResult
    {
        public String AccessToken { get; set; }

        public DateTimeOffset ExpiresOn { get; set; }

        public String IdToken { get; set; }

        public Boolean IsExtendedLifeTimeToken { get; set; }

        public String TenandId { get; set; }

        public String TokenType { get; set; }

        public String UniqueId { get; set; }
    }
}
