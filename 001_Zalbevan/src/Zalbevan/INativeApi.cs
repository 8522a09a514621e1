namespace Zalbevan
{
    /// <summary>
    /// The native layer as the core and the plug-ins reach it.
    /// </summary>
    public interface INativeApi
    {
        INativeMethods GetNativeMethods();

        INativeEvents GetNativeEvents();

        INativeGui GetNativeGui();
    }
}
