namespace Zalbevan
{
    using System;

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
    }
}
