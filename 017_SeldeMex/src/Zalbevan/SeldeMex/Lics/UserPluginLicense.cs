namespace Zalbevan.SeldeMex.Lics
{
    using System;

    /// <summary>
    /// A plug-in licence held by one of the user's devices.
    /// </summary>
    public class UserPluginLicense
    {
        public String PluginLicenseName { get; set; }

        public Boolean IsValid { get; set; }
    }
}
