/*
 * Returns an enum value's RegistryVersionAttribute version, or the value's name when the attribute
 * or its Version is missing.
 */
using System;

namespace Zalbevan.PremiereProHelpers
{
    static class RegistryVersionExtensions
    {
        public static String GetRegistryVersion(this Enum enumValue)
        {
            var attribute = enumValue.GetCustomAttribute<RegistryVersionAttribute>();
            return attribute?.Version ?? enumValue.ToString();
        }
    }
}
