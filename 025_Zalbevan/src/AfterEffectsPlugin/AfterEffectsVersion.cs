namespace Zalbevan.AfterEffectsPlugin
{
    /// <summary>
    /// The After Effects versions the plug-in knows, as 028's PremiereProVersion: the display name is the
    /// year in the application's folder name, the registry version the key under Software\Adobe\After Effects.
    /// </summary>
    public enum AfterEffectsVersion
    {
        /// <summary>
        /// Zero value: the latest installed version, found on the machine.
        /// </summary>
        [DisplayNameAttribute("None")]
        [RegistryVersionAttribute("")]
        None = 0,

        [DisplayNameAttribute("2018")]
        [RegistryVersionAttribute("15.0")]
        Version2018,

        [DisplayNameAttribute("2019")]
        [RegistryVersionAttribute("16.0")]
        Version2019
    }
}
