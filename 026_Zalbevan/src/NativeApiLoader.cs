namespace Zalbevan
{
    using System;

    /// <summary>
    /// Makes the native layer for the programs that have no tray window of their own (the plug-in
    /// tools): a NativeApi, not started, so its process and foreground events do not flow.
    /// </summary>
    public static class NativeApiLoader
    {
        /// <summary>
        /// The tray window may be null. Returns null, after tracing why, when the native layer cannot
        /// be made.
        /// </summary>
        public static INativeApi Load(INativeGui nativeGui)
        {
            try
            {
                return new NativeApi(nativeGui);
            }
            catch (Exception ex)
            {
                Tracer.Error("Cannot load native API", ex);
                return null;
            }
        }
    }
}
