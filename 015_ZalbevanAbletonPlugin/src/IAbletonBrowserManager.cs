namespace Zalbevan.AbletonPlugin
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Browses the application's library: FolderLoaded gives each page of a folder that the script sends.
    /// </summary>
    public interface IAbletonBrowserManager
    {
        void LoadBrowserFolder(List<String> folderPath, Int32 page = 1);

        void LoadBrowserItem(List<String> folderPath);

        void PreviewBrowserItem(List<String> itemPath);

        void StopItemPreview();

        event EventHandler<BrowserFolder> FolderLoaded;
    }
}
