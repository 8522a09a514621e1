namespace Zalbevan.AbletonPlugin
{
    /// <summary>
    /// The view that the application shows, and a way to switch it.
    /// </summary>
    public interface IAbletonViewControl
    {
        AbletonView FocusedView { get; }

        void SetView(AbletonView view);
    }
}
