namespace Zalbevan
{
    using System;
    using System.IO;

    public static class DirectoryInfoExtensions
    {
        /// <summary>
        /// Returns the path of a file or folder given relative to the folder (an absolute path stays as it is).
        /// </summary>
        public static String GetSubitemPath(this DirectoryInfo directoryInfo, String subitemPath) => Path.Combine(directoryInfo.FullName, subitemPath);
    }
}
