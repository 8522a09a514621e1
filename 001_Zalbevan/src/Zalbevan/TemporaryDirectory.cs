namespace Zalbevan
{
    using System;
    using System.IO;

    /// <summary>
    /// A new empty folder in the system temporary folder, deleted with its contents on Dispose.
    /// </summary>
    public class TemporaryDirectory : IDisposable
    {
        public TemporaryDirectory()
        {
            this.DirectoryPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.DirectoryPath);
        }

        /// <summary>
        /// Full path of the folder.
        /// </summary>
        public String DirectoryPath { get; }

        /// <summary>
        /// Information on the folder.
        /// </summary>
        public DirectoryInfo DirectoryInfo => new DirectoryInfo(this.DirectoryPath);

        /// <summary>
        /// Returns the path of the named file or folder inside the folder.
        /// </summary>
        public String MakeFilePath(String fileName) => Path.Combine(this.DirectoryPath, fileName);

        /// <summary>
        /// Copies all files and folders of the source folder into this folder.
        /// </summary>
        public void CopyAllFrom(String sourceDirectoryPath) => IoHelpers.CopyDirectory(sourceDirectoryPath, this.DirectoryPath, true);

        /// <summary>
        /// Copies all files and folders of this folder into the target folder.
        /// </summary>
        public void CopyAllTo(String targetDirectoryPath) => IoHelpers.CopyDirectory(this.DirectoryPath, targetDirectoryPath, true);

        /// <summary>
        /// Deletes the folder with its contents.
        /// </summary>
        public void Dispose() => IoHelpers.DeleteDirectory(this.DirectoryPath);
    }
}
