namespace Zalbevan
{
    using System;
    using System.IO;

    /// <summary>
    /// Shows files in the desktop's file manager.
    /// </summary>
    public static class WindowsExplorer
    {
        /// <summary>
        /// Opens the file's folder with the file selected in Explorer; elsewhere than Windows, opens the folder with the desktop's default handler.
        /// </summary>
        public static void SelectFile(String filePath)
        {
            if (Helpers.IsWindows())
            {
                Helpers.StartProcess("explorer.exe", $"/select,\"{filePath}\"");
            }
            else
            {
                Helpers.StartProcess("xdg-open", $"\"{Path.GetDirectoryName(filePath)}\"");
            }
        }
    }
}
