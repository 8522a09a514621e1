namespace Zalbevan
{
    using System;

    /// <summary>
    /// Whether the cloud user is signed in after a sign-in or sign-out.
    /// </summary>
    public class CloudUserLoginStatusEventArgs : EventArgs
    {
        public CloudUserLoginStatusEventArgs(Boolean isUserLoggedIn) => this.IsUserLoggedIn = isUserLoggedIn;

        public Boolean IsUserLoggedIn { get; }
    }
}
