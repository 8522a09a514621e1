namespace Zalbevan
{
    /// <summary>
    /// Numeric values are explicit, so reordering members does not change them.
    /// </summary>
    public enum SoftwareUpdateCheckResult
    {
        NotAvailable  = 0,
        Available     = 1,
        Error         = 2
    }
}
