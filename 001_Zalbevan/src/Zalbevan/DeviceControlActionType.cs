namespace Zalbevan
{
    /// <summary>
    /// The controls that a dynamic page asks its actions for: buttons (and encoder presses) or encoder turns.
    /// </summary>
    public enum DeviceControlActionType
    {
        button,
        encoder,
    }
}
