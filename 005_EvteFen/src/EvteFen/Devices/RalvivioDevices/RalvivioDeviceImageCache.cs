/*
 * Caches encoded image bytes for plugin actions, keyed by action name, image size, rotation and
 * builder flags. Names containing a colon are never stored or looked up. The cache holds at most
 * 50 entries, and Start and Stop both empty it.
 */
namespace EvteFen.Devices.RalvivioDevices
{
    using System;
    using System.Linq;

    public class RalvivioDeviceImageCache
    {
        /// <summary>
        /// Holds encoded bytes, not bitmaps: TryGetImage rebuilds a new BitmapImage from them on
        /// every hit.
        /// </summary>
        private readonly ConcurrentDictionaryNoCase<Byte[]> _images = new ConcurrentDictionaryNoCase<Byte[]>();

        public RalvivioDeviceImageCache()
        {
        }

        public void Start() => this.Clear();

        public void Stop() => this.Clear();

        public void Clear() => this._images.Clear();

        private void OnPluginAdjustmentValueChanged(Object sender, PluginActionStateChangedEventArgs e) => this.RemoveImage(e.ActionName);

        public void AddImage(String actionName, PluginImageSize imageSize, BitmapRotation bitmapRotation, ActionImageBuilderFlags flags, BitmapImage bitmapImage)
        {
            if (this.IsDynamicAction(actionName))
            {
                return;
            }

            // Evicts randomly chosen entries until there is room, so the count stays at or below
            // 50 after the insert.
            while (this._images.Count >= 50)
            {
                var oldestItem = this._images.ElementAtOrDefault(Helpers.Random.Next(0, this._images.Count));
                this._images.TryRemove(oldestItem.Key, out var bytes);
            }

            var key = this.GetKey(actionName, imageSize, bitmapRotation, flags);

            // An invalid image is not stored, and any variants cached for this key are dropped
            // instead.
            if (bitmapImage.IsValid())
            {
                this._images[key] = bitmapImage.ToArray();
            }
            else
            {
                this.RemoveImage(key);
            }
        }

        public Boolean TryGetImage(String actionName, PluginImageSize imageSize, BitmapRotation bitmapRotation, ActionImageBuilderFlags flags, out BitmapImage bitmapImage)
        {
            if (this.IsDynamicAction(actionName))
            {
                bitmapImage = null;
                return false;
            }

            var key = this.GetKey(actionName, imageSize, bitmapRotation, flags);
            var imageFound = this._images.TryGetValue(key, out var bytes);

            if (imageFound)
            {
                bitmapImage = BitmapImage.FromArray(bytes);
            }
            else
            {
                bitmapImage = null;
            }

            return imageFound;
        }

        public void RemoveImage(String actionName)
        {
            if (!this.IsDynamicAction(actionName))
            {
                // Matches by case-insensitive prefix, so every size, rotation and flags variant of
                // the action is removed. The keys are copied to a list before any removal.
                var keys = this._images.Keys.Where(key => key.StartsWithNoCase(actionName)).ToList();

                foreach (var key in keys)
                {
                    this._images.TryRemove(key, out var bytes);
                }
            }
        }

        private String GetKey(String actionName, PluginImageSize imageSize, BitmapRotation bitmapRotation, ActionImageBuilderFlags flags) =>
            String.Format("{0}-{1}-{2}-{3}", actionName, imageSize, bitmapRotation, flags);

        private Boolean IsDynamicAction(String key) => key.ContainsNoCase(":");
    }
}
