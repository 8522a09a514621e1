namespace Zalbevan
{
    using System;

    /// <summary>
    /// How an action's image was built for a device.
    /// </summary>
    [Flags]
    public enum ActionImageBuilderFlags
    {
        None = 0,
    }
}
