namespace Zalbevan
{
    using System;
    using System.IO;

    /// <summary>
    /// File and folder helpers.
    /// </summary>
    public static class IoHelpers
    {
        /// <summary>
        /// Returns the text of the file, or null when it does not exist or cannot be read.
        /// </summary>
        public static String ReadTextFile(String filePath)
        {
            try
            {
                return File.Exists(filePath) ? File.ReadAllText(filePath) : null;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot read text file '{filePath}'");
                return null;
            }
        }

        /// <summary>
        /// Writes the text to the file, creating its folder if needed. Returns false on failure.
        /// </summary>
        public static Boolean WriteTextFile(String filePath, String text)
        {
            try
            {
                EnsureFileDirectoryExists(filePath);
                File.WriteAllText(filePath, text);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot write text file '{filePath}'");
                return false;
            }
        }

        /// <summary>
        /// Writes the bytes to the file, creating its folder if needed. Returns false on failure.
        /// </summary>
        public static Boolean WriteBinaryFile(String filePath, Byte[] bytes)
        {
            try
            {
                EnsureFileDirectoryExists(filePath);
                File.WriteAllBytes(filePath, bytes);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot write binary file '{filePath}'");
                return false;
            }
        }

        /// <summary>
        /// Creates an empty file, replacing an existing one.
        /// </summary>
        public static void CreateEmptyFile(String filePath)
        {
            EnsureFileDirectoryExists(filePath);
            File.WriteAllBytes(filePath, new Byte[0]);
        }

        /// <summary>
        /// Deletes the file. Returns true when the file no longer exists.
        /// </summary>
        public static Boolean DeleteFile(String filePath)
        {
            try
            {
                File.Delete(filePath);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot delete file '{filePath}'");
                return false;
            }
        }

        /// <summary>
        /// Deletes the folder with all its contents. Returns true when the folder no longer exists.
        /// </summary>
        public static Boolean DeleteDirectory(String directoryPath)
        {
            try
            {
                if (Directory.Exists(directoryPath))
                {
                    Directory.Delete(directoryPath, true);
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot delete directory '{directoryPath}'");
                return false;
            }
        }

        /// <summary>
        /// Deletes all files and folders in the folder, keeping the folder. Items that cannot be deleted are traced and kept.
        /// </summary>
        public static void ClearDirectory(String directoryPath)
        {
            var directoryInfo = new DirectoryInfo(directoryPath);
            if (!directoryInfo.Exists)
            {
                return;
            }

            foreach (var fileInfo in directoryInfo.GetFiles())
            {
                DeleteFile(fileInfo.FullName);
            }

            foreach (var subdirectoryInfo in directoryInfo.GetDirectories())
            {
                DeleteDirectory(subdirectoryInfo.FullName);
            }
        }

        /// <summary>
        /// Creates the folder if it does not exist. Returns false on failure.
        /// </summary>
        public static Boolean EnsureDirectoryExists(String directoryPath)
        {
            try
            {
                Directory.CreateDirectory(directoryPath);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot create directory '{directoryPath}'");
                return false;
            }
        }

        /// <summary>
        /// Creates the folder of the file if it does not exist. Returns false on failure.
        /// </summary>
        public static Boolean EnsureFileDirectoryExists(String filePath)
        {
            var directoryPath = Path.GetDirectoryName(Path.GetFullPath(filePath));
            return EnsureDirectoryExists(directoryPath);
        }

        /// <summary>
        /// Copies the files matching the pattern from the top of the source folder to the target folder.
        /// </summary>
        public static void CopyFiles(String sourceDirectoryPath, String searchPattern, String targetDirectoryPath, Boolean overwrite)
        {
            Directory.CreateDirectory(targetDirectoryPath);
            foreach (var filePath in Directory.GetFiles(sourceDirectoryPath, searchPattern))
            {
                File.Copy(filePath, Path.Combine(targetDirectoryPath, Path.GetFileName(filePath)), overwrite);
            }
        }

        /// <summary>
        /// Copies the source folder with all its files and subfolders to the target folder.
        /// </summary>
        public static void CopyDirectory(String sourceDirectoryPath, String targetDirectoryPath, Boolean overwrite)
        {
            CopyFiles(sourceDirectoryPath, "*", targetDirectoryPath, overwrite);
            foreach (var subdirectoryPath in Directory.GetDirectories(sourceDirectoryPath))
            {
                CopyDirectory(subdirectoryPath, Path.Combine(targetDirectoryPath, Path.GetFileName(subdirectoryPath)), overwrite);
            }
        }
    }
}
