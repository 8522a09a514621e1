/*
 * Drives the host application's browser over a command channel: each public method serializes its
 * path list to JSON and sends it as a command argument, and the reply arrives later as an event.
 * The constructor subscribes to the event listener. OnEventReceived ignores every event except the
 * folder-loaded one, deserializes that event's first argument into a BrowserFolder and raises
 * FolderLoaded with it.
 */
namespace Zalbevan.AbletonPlugin
{
    using System;
    using System.Collections.Generic;

    public class AbletonBrowserManager : IAbletonBrowserManager
    {
        private readonly IAbletonCommandSender _abletonCommandSender;

        public AbletonBrowserManager(IAbletonCommandSender commandSender, IAbletonEventListener abletonEventListener)
        {
            this._abletonCommandSender = commandSender;
            abletonEventListener.EventReceived += this.OnEventReceived;
        }

        /// <summary>
        /// The page is sent as its decimal string after the JSON path, so a call with the default
        /// page sends a JSON array followed by "1".
        /// </summary>
        public void LoadBrowserFolder(List<String> folderPath, Int32 page = 1)
        {
            this._abletonCommandSender.Send(
                new AbletonCommand(Constants.LoadBrowserFolderCommand, new[] { JsonConvert.SerializeObject(folderPath), page.ToString() })
                );
        }

        public void LoadBrowserItem(List<String> folderPath)
        {
            this._abletonCommandSender.Send(
                new AbletonCommand(Constants.LoadBrowserItemCommand, new[] { JsonConvert.SerializeObject(folderPath) })
                );
        }

        public void PreviewBrowserItem(List<String> itemPath)
        {
            this._abletonCommandSender.Send(
                new AbletonCommand(Constants.PreviewBrowserItemCommand, new[] { JsonConvert.SerializeObject(itemPath) })
                );
        }

        public void StopItemPreview()
        {
            this._abletonCommandSender.Send(new AbletonCommand(Constants.StopItemPreviewCommand));
        }

        public event EventHandler<BrowserFolder> FolderLoaded;

        private void OnEventReceived(Object sender, AbletonEvent abletonEvent)
        {
            if (abletonEvent.EventName != Constants.FolderLoadedEvent)
                return;
            // Only the first argument is read; the handler is copied to a local so that a
            // subscriber leaving between the null check and the call cannot cause a null
            // invocation.
            var folder = JsonConvert.DeserializeObject<BrowserFolder>(abletonEvent.Args[0]);
            var eventHandler = this.FolderLoaded;
            if (eventHandler == null)
                return;
            eventHandler(this, folder);
        }
    }
}
