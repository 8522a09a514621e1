/*
 * Attribute that carries a version string, which GetRegistryVersion returns in place of an enum
 * value's name.
 */
using System;

namespace Zalbevan.PremiereProHelpers
{
    class RegistryVersionAttribute : Attribute
    {
        #region Public properties

        public String Version { get; }

        #endregion

        #region Constructors

        public RegistryVersionAttribute(String version)
        {
            Version = version;
        }

        #endregion
    }
}
