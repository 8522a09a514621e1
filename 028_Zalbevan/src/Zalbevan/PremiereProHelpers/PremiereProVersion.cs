/*
 * Lists Premiere Pro releases by year, each tagged with a display name and a registry version
 * string.
 */
namespace Zalbevan.PremiereProHelpers
{
    public enum PremiereProVersion
    {
        #region Properties

        [DisplayNameAttribute("None")]
        [RegistryVersionAttribute("")]
        None = 0,

        /// <summary>
        /// Values are implicit after None = 0, so Version2018 is 1 and Version2019 is 2.
        /// </summary>
        [DisplayNameAttribute("2018")]
        [RegistryVersionAttribute("12.0")]
        Version2018,

        [DisplayNameAttribute("2019")]
        [RegistryVersionAttribute("13.0")]
        Version2019

        #endregion
    }
}
