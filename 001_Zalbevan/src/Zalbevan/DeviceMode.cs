namespace Zalbevan
{
    /// <summary>
    /// The mode a device is in; no device here names one.
    /// </summary>
    public enum DeviceMode
    {
    }
}
