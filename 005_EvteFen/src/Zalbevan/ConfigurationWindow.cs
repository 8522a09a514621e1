namespace Zalbevan
{
    /// <summary>
    /// The configuration program, which the service's tray window starts and ends.
    /// </summary>
    public class ConfigurationWindow
    {
        private readonly INativeApi _nativeApi;

        public ConfigurationWindow(INativeApi nativeApi)
        {
            _nativeApi = nativeApi;
        }

        /// <summary>
        /// Whether the core closes the window when it stops.
        /// </summary>
        public bool CloseOnStop { get; set; } = true;

        public void Open() => _nativeApi.GetNativeGui().OpenConfigurationWindow();

        public void Close() => _nativeApi.GetNativeGui().CloseConfigurationWindow();
    }
}
