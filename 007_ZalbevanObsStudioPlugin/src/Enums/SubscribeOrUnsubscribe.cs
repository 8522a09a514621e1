namespace Zalbevan.ObsStudioPlugin.Enums
{
    /// <summary>
    /// Represents whether to subscribe or unsubscribe.
    /// </summary>
    public enum SubscribeOrUnsubscribe
    {
        /// <summary>Identifier for Subscribe action.</summary>
        Subscribe,

        /// <summary>Identifier for Unsubscribe action.</summary>
        Unsubscribe
    }
}
