namespace Zalbevan
{
    using System;
    using System.IO;
    using System.IO.Compression;

    /// <summary>
    /// Zip archive helpers.
    /// </summary>
    public static class ZipHelpers
    {
        /// <summary>
        /// Extracts the archive to the folder. Returns false on failure.
        /// </summary>
        public static Boolean ExtractToDirectory(String zipFilePath, String directoryPath)
        {
            try
            {
                ZipFile.ExtractToDirectory(zipFilePath, directoryPath);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot extract '{zipFilePath}' to '{directoryPath}'");
                return false;
            }
        }

        /// <summary>
        /// Returns the text of the named entry of the archive, or null when there is no such entry.
        /// </summary>
        public static String ExtractTextFile(String zipFilePath, String entryName)
        {
            using (var archive = ZipFile.OpenRead(zipFilePath))
            {
                var entry = archive.GetEntry(entryName);
                if (entry == null)
                {
                    return null;
                }

                using (var reader = new StreamReader(entry.Open()))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
