/*
 * Lets a wheel control walk Ableton's browser tree. Encoder turns, touches and named actions
 * either move a selection index or ask the browser manager to open a folder, or to preview or load
 * an item. Loaded folders come back later through the manager's FolderLoaded event and pass
 * through SetFolder. SetFolder replaces the current folder or, for later pages, appends their
 * children to it, then redraws. Paths sent to the manager are lists of URIs: the current folder's
 * path plus the selected item's URI. OnInit must run before OnStart, because OnStart uses the
 * managers it resolves.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zalbevan.AbletonPlugin
{
    using System;

    using DryIoc;

    using Zalbevan;
    using Zalbevan.Devices.RalvivioDevices;

    public class WheelToolBrowser : WheelTool
    {
        /// <summary>
        /// When a selection change leaves this many or fewer loaded children from the new index on,
        /// and another page exists, the next page is requested. For example, 30 children and a new
        /// index of 20 leave 10, which triggers a load.
        /// </summary>
        private const int LoadNextPageThreshold = 10;
        /// <summary>
        /// URI of the synthetic back entry. GetSelectedItemPath turns it into the parent path
        /// instead of appending it.
        /// </summary>
        private const String PrevFolderUri = "prevFolder";

        private readonly List<String> _rootPath = new List<string> { Folders.User };

        /// <summary>
        /// Shared by all instances and built in the static constructor with one Library entry and
        /// no Path. It therefore never gets a back entry, and it is shown while disconnected.
        /// </summary>
        private static readonly BrowserFolder _rootFolder;

        private IAbletonBrowserManager _abletonBrowserManager;
        private IConnectionManager _connectionManager;
        private IAbletonEventListener _eventListener;
        /// <summary>
        /// Records that the root load has been requested. OnStart issues that load only when this
        /// is false, and connection changes reset or set it.
        /// </summary>
        private Boolean _browserInitialized;

        private BrowserFolder _folder;
        /// <summary>
        /// Index into _folder.Children. ChangeSelection clamps it, and SetFolder resets it on every
        /// first page.
        /// </summary>
        private Int32 _selectedIndex;

        private Boolean HasNextPage => this._folder.Page < this._folder.TotalPages;

        /// <summary>
        /// True only when the path has at least two elements. A top-level folder (one element) and
        /// the root folder (null path) have no parent to go back to.
        /// </summary>
        private Boolean HasPrevFolder => this._folder?.Path?.Count > 1;

        private List<String> PrevFolderPath => this.GetPrevFolderPath();

        private List<String> SelectedItemPath => this.GetSelectedItemPath();

        /// <summary>
        /// Null when the index is past the end, for example index 0 in an empty folder, so callers
        /// use null-conditional checks.
        /// </summary>
        private BrowserItem SelectedItem => this._selectedIndex < this._folder.Children.Count ? this._folder.Children[this._selectedIndex] : null;
        public WheelToolBrowser()
            : base("Browser", "Select items in Ableton")
        { }

        /// <summary>
        /// Resolves the managers from the plugin's container and subscribes to FolderLoaded for the
        /// life of the tool. Only ConnectionChanged and EventReceived are attached and detached
        /// with start and stop.
        /// </summary>
        protected override void OnInit()
        {
            var container = ((AbletonPlugin)this.Plugin).Container;
            this._abletonBrowserManager = container.Resolve<IAbletonBrowserManager>(IfUnresolved.ReturnDefault);
            this._abletonBrowserManager.FolderLoaded += this.OnFolderLoaded;
            this._connectionManager = container.Resolve<IConnectionManager>(IfUnresolved.ReturnDefault);
            this._eventListener = container.Resolve<IAbletonEventListener>(IfUnresolved.ReturnDefault);
            // Starts on the static root, so drawing and selection have a folder before any load
            // completes.
            this._folder = _rootFolder;
        }

        protected override void OnStart()
        {
            this._connectionManager.ConnectionChanged += this.AbletonConnectionChanged;
            this._eventListener.EventReceived += this.EventReceivedCallback;

            // While connected, the root folder is requested once per initialization and the
            // current view is redrawn; the reply arrives later through OnFolderLoaded. While
            // disconnected, the static root is shown.
            if (this._connectionManager.Connected)
            {
                if (!this._browserInitialized)
                {
                    this._browserInitialized = true;
                    this._abletonBrowserManager.LoadBrowserFolder(this._rootPath, 0);
                }

                this.Draw();
            }
            else
            {
                this.SetFolder(_rootFolder);
            }
        }

        protected override void OnStop()
        {
            this._connectionManager.ConnectionChanged -= this.AbletonConnectionChanged;
            this._eventListener.EventReceived -= this.EventReceivedCallback;
        }

        protected override void OnEncoderEvent(DeviceEncoderEvent encoderEvent)
        {
            if (!this._connectionManager.Connected)
            {
                return;
            }

            // With Fn held, a positive turn opens the selected folder and a zero or negative turn
            // goes to the parent. Without Fn, the clicks move the selection.
            if (encoderEvent.IsFnPressed())
            {
                if (encoderEvent.Clicks > 0)
                {
                    if (this.SelectedItem?.IsFolder == true)
                    {
                        this._abletonBrowserManager.LoadBrowserFolder(this.SelectedItemPath, 0);
                    }
                }
                else if (this.HasPrevFolder)
                {
                    this._abletonBrowserManager.LoadBrowserFolder(this.PrevFolderPath, 0);
                }
            }
            else
            {
                this.ChangeSelection(encoderEvent.Clicks);
            }
        }

        protected override void OnTouchEvent(DeviceTouchEvent touchEvent)
        {
            if (!this._connectionManager.Connected)
            {
                Tracer.Warning("Ableton connection inactive");
                return;
            }

            var selectedItem = this.SelectedItem;

            switch (touchEvent.EventType)
            {
                case DeviceTouchEventType.DragStart:
                    // A drag starting with negative DeltaY moves down by one; any other drag moves
                    // up by one.
                    this.ChangeSelection(touchEvent.DeltaY < 0 ? 1 : -1);
                    break;
                case DeviceTouchEventType.Tap:
                    // Items with an empty URI are ignored. Fn plus a tap stops any preview, and a
                    // plain tap previews only items that are not folders.
                    if (!String.IsNullOrEmpty(selectedItem?.Uri))
                    {
                        if (touchEvent.IsFnPressed())
                        {
                            this._abletonBrowserManager.StopItemPreview();
                        }
                        else if (!selectedItem.IsFolder)
                        {
                            this._abletonBrowserManager.PreviewBrowserItem(this.SelectedItemPath);
                        }
                    }

                    break;
                case DeviceTouchEventType.DoubleTap:
                    if (!String.IsNullOrEmpty(selectedItem?.Uri))
                    {
                        // Items that are not folders are loaded. A folder is loaded as an item
                        // only when Fn is held and it is Loadable; otherwise it is opened, which
                        // for the back entry means the parent folder.
                        if (!selectedItem.IsFolder || (touchEvent.IsFnPressed() && selectedItem.Loadable))
                        {
                            this._abletonBrowserManager.LoadBrowserItem(this.SelectedItemPath);
                        }
                        else
                        {
                            this._abletonBrowserManager.LoadBrowserFolder(this.SelectedItemPath, 0);
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Returns false for unknown action names or when disconnected. Recognized names return
        /// true even when their condition skips the call.
        /// </summary>
        protected override Boolean OnAction(String actionName, String actionParameter, Int32 valueDiff)
        {
            if (!this._connectionManager.Connected)
            {
                return false;
            }

            var selectedItem = this.SelectedItem;

            switch (actionName)
            {
                case "previousItem":
                    this.ChangeSelection(-1);
                    break;
                case "nextItem":
                    this.ChangeSelection(1);
                    break;
                case "loadItem":
                    if (selectedItem?.IsFolder == true)
                    {
                        this._abletonBrowserManager.LoadBrowserFolder(this.SelectedItemPath, 0);
                    }

                    break;
                case "previousFolder":
                    if (this.HasPrevFolder)
                    {
                        this._abletonBrowserManager.LoadBrowserFolder(this.PrevFolderPath, 0);
                    }

                    break;
                case "rootFolder":
                    this._abletonBrowserManager.LoadBrowserFolder(this._rootPath, 0);
                    break;
                case "preview":
                    if (selectedItem?.Loadable == true)
                    {
                        this._abletonBrowserManager.PreviewBrowserItem(this.SelectedItemPath);
                    }

                    break;
                case "stop":
                    this._abletonBrowserManager.StopItemPreview();
                    break;
                case "loadItemButton":
                    if (selectedItem?.Loadable == true)
                    {
                        this._abletonBrowserManager.LoadBrowserItem(this.SelectedItemPath);
                    }

                    break;
                default:
                    return false;
            }

            return true;
        }

        protected override BitmapImage CreateImage()
        {
            using (var bitmapBuilder = this.CreateBitmapBuilder())
            {
                bitmapBuilder.Clear(BitmapColor.Black);

                // Draws child i when it exists. Indices outside the list, such as selectedIndex -
                // 2 when the selection is 0, leave that row blank.
                void DrawFolderItem(int i, int y, int dy, int fontSize, int opacity)
                {
                    if (i >= 0 && i < this._folder.Children.Count)
                    {
                        bitmapBuilder.DrawText(this._folder.Children[i].DisplayName, 1, y, 114, dy, new BitmapColor(BitmapColor.White, opacity), fontSize, BitmapAlignment.Center, BitmapAlignment.Center);
                    }
                }

                // Five rows centred on the selection: two before it, the selection with its own
                // geometry and font, and two after it.
                DrawFolderItem(this._selectedIndex - 2, 10, 73, 31, 59);
                DrawFolderItem(this._selectedIndex - 1, 3, 73, 32, 71);
                DrawFolderItem(this._selectedIndex, 102, 35, 104, 57);
                DrawFolderItem(this._selectedIndex + 1, 116, 73, 32, 71);
                DrawFolderItem(this._selectedIndex + 2, 117, 73, 31, 59);

                return bitmapBuilder.ToImage();
            }
        }
        /// <summary>
        /// Every folder reply from the manager, whether a first page or a later one, goes through
        /// SetFolder.
        /// </summary>
        private void OnFolderLoaded(Object sender, BrowserFolder folder)
        {
            this.SetFolder(folder);
        }

        /// <summary>
        /// Clamps the new index to the range 0 to Count - 1; for example, index 3 with 5 children
        /// and ticks of +4 gives 4. With an empty list Count - 1 is -1, and Max brings it back to
        /// 0. When the index does not change, nothing is requested or redrawn.
        /// </summary>
        private void ChangeSelection(Int32 ticks)
        {
            var selectedIndex = this._selectedIndex + ticks;

            selectedIndex = Math.Min(selectedIndex, this._folder.Children.Count - 1);
            selectedIndex = Math.Max(selectedIndex, 0);

            if (this._selectedIndex != selectedIndex)
            {
                // The prefetch check uses the new index before it is stored. The page requested is
                // the current folder's path with Page + 1.
                if (this.HasNextPage && (this._folder.Children.Count - selectedIndex) <= WheelToolBrowser.LoadNextPageThreshold)
                {
                    this._abletonBrowserManager.LoadBrowserFolder(this._folder.Path, this._folder.Page + 1);
                }

                this._selectedIndex = selectedIndex;
                this.Draw();
            }
        }

        /// <summary>
        /// On reconnect, a started tool reloads the root at once, while a stopped one clears the
        /// flag so that OnStart reloads. Either way the static root is shown until the reply
        /// arrives. On disconnect the flag is set to true.
        /// </summary>
        private void AbletonConnectionChanged(Object sender, Boolean connected)
        {
            if (connected)
            {
                if (this.IsStarted)
                {
                    this._abletonBrowserManager.LoadBrowserFolder(this._rootPath, 0);
                }
                else
                {
                    this._browserInitialized = false;
                }

                this.SetFolder(_rootFolder);
            }
            else
            {
                this._browserInitialized = true;
            }
        }

        private void SetFolder(BrowserFolder folder)
        {
            // Pages after the first are appended to the folder already shown, which keeps the
            // selection and the back entry, and the page number is advanced.
            if (folder.Page > 0)
            {
                this._folder.Children.AddRange(folder.Children);
                this._folder.Page = folder.Page;
            }
            else
            {
                this._folder = folder;
                // Index 1 is the item directly after the back entry that AddBackButton inserts at
                // position 0.
                this._selectedIndex = this.HasPrevFolder && this._folder.Children.Count > 0 ? 1 : 0;

                // The back entry is inserted after the index is chosen, so index 1 lands on the
                // first real child.
                if (this.HasPrevFolder)
                {
                    this._folder = WheelToolBrowser.AddBackButton(this._folder);
                }
            }

            this.Draw();
        }

        private void EventReceivedCallback(Object sender, AbletonEvent abletonEvent)
        {
            // A currentSong event sends the browser back to its root folder.
            if (abletonEvent.EventName == "currentSong")
            {
                this._abletonBrowserManager.LoadBrowserFolder(this._rootPath, 0);
            }
        }

        private List<String> GetPrevFolderPath()
        {
            if (!this.HasPrevFolder)
            {
                return null;
            }

            if (this._folder.Path.Count == 0)
            {
                return this._rootPath;
            }

            // Drops the last path element, so the parent path is the current path with its tail
            // removed; for example, [a, b, c] gives [a, b].
            return new List<string>(this._folder.Path.GetRange(0, this._folder.Path.Count - 1));
        }

        /// <summary>
        /// Builds the path for the selected item. With a null folder path (the static root) it is
        /// just the item's URI, and for the back entry it is the parent path. Otherwise it is the
        /// folder path plus the URI, so [a, b] with c gives [a, b, c].
        /// </summary>
        private List<String> GetSelectedItemPath()
        {
            var selectedItem = this.SelectedItem;

            if (this._folder.Path == null)
            {
                return new List<string> { selectedItem.Uri };
            }

            if (selectedItem.Uri == WheelToolBrowser.PrevFolderUri)
            {
                return this.PrevFolderPath;
            }

            return new List<string>(this._folder.Path) { selectedItem.Uri };
        }

        /// <summary>
        /// Changes and returns the same folder object. A null path counts as length 1, so no entry
        /// is added for the root.
        /// </summary>
        private static BrowserFolder AddBackButton(BrowserFolder folder)
        {
            if ((folder.Path?.Count ?? 1) > 1)
            { // Add back button if not in root folder
                folder.Children.Insert(0, new BrowserItem("<< Back", false, true, WheelToolBrowser.PrevFolderUri));
            }

            return folder;
        }

        /// <summary>
        /// Creates the shared root with one Library item whose URI matches the only element of
        /// _rootPath.
        /// </summary>
        static WheelToolBrowser()
        {
            _rootFolder = new BrowserFolder
            {
                Children = new List<BrowserItem>
                {
                    new BrowserItem("Library", false, true, Folders.User),
                }
            };
        }
    }
}
