namespace Zalbevan.AbletonPlugin
{
    /// <summary>
    /// The kind of a clip, as a number in the script's JSON.
    /// </summary>
    public enum ClipType
    {
        Empty,
        Audio,
        Midi,
    }
}
