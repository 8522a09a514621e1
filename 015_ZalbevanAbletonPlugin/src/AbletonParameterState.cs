namespace Zalbevan.AbletonPlugin
{
    /// <summary>
    /// The state of a device parameter, as a number in the script's JSON.
    /// </summary>
    public enum AbletonParameterState
    {
        active,
        inactive,
    }
}
