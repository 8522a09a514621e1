namespace Zalbevan
{
    using System;

    /// <summary>
    /// The setting that changed, as "section/key".
    /// </summary>
    public class ZalbevanSettingsChangedEventArgs : EventArgs
    {
        public String Key { get; }

        public ZalbevanSettingsChangedEventArgs(String key)
        {
            this.Key = key;
        }
    }
}
