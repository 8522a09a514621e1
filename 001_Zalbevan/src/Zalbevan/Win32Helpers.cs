namespace Zalbevan
{
    using System;
    using Microsoft.Win32;

    /// <summary>
    /// Windows folder and registry helpers.
    /// </summary>
    public static class Win32Helpers
    {
        /// <summary>
        /// Returns the folder of 32-bit programs: "Program Files (x86)" on 64-bit Windows, "Program Files" elsewhere.
        /// </summary>
        public static String GetProgramFiles32()
            => Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        /// <summary>
        /// Reads a value from the 64-bit view of the registry (the key's default value when the value
        /// name is null); null when the key or the value is missing.
        /// </summary>
        public static Object ReadRegistry64Value(RegistryHive registryHive, String keyPath, String valueName)
        {
            // Windows shows the user's classes (HKEY_CURRENT_USER\Software\Classes) in HKEY_CLASSES_ROOT
            // over the machine's; Mono keeps the two apart, so the user's are read first here.
            if (registryHive == RegistryHive.ClassesRoot
                && ReadRegistry64Value(RegistryHive.CurrentUser, @"Software\Classes\" + keyPath, valueName) is Object userValue)
            {
                return userValue;
            }

            using (var baseKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64))
            using (var key = baseKey.OpenSubKey(keyPath))
            {
                return key?.GetValue(valueName);
            }
        }

        /// <summary>
        /// The names of a key's sub-keys in the 64-bit view of the registry; empty when the key is missing.
        /// </summary>
        public static String[] GetRegistry64SubKeyNames(RegistryHive registryHive, String keyPath)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64))
            using (var key = baseKey.OpenSubKey(keyPath))
            {
                return key?.GetSubKeyNames() ?? new String[0];
            }
        }
    }
}
