using System;

/// <summary>
/// The decoder of the text that the controller keeps hidden (its scripts, event names, separators
/// and numbers). Its table is not shipped: it gives no text back, and every number reads as 0.
/// </summary>
internal static class p
{
    internal static String bq(Int32 index) => "";
}

/// <summary>
/// The decoder of the controller's hidden numbers; see p.
/// </summary>
internal static class t
{
    internal static Int32 bu(Int32 index) => 0;

    internal static Double bx(Int32 index) => 0;
}
