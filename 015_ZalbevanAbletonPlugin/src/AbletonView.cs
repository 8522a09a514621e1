namespace Zalbevan.AbletonPlugin
{
    /// <summary>
    /// The views of the application, by the names that its "current view changed" event gives.
    /// </summary>
    public enum AbletonView
    {
        Session,
        NotesAndArranger,
        NotesAndSession,
        ClipOrDevice,
        Device,
    }
}
