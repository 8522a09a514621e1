// The decoders of the strings and characters that the plug-in keeps hidden (i.bh: a string by its
// number, l.bl: a number by its number). They are absent and have no working body here: every string
// is empty and every number 0, so the jobs that rest on hidden text do not work (README).
namespace Zalbevan.PhotoshopUxpPlugin
{
    using System;

    internal static class i
    {
        public static String bh(Int32 n) => String.Empty;
    }

    internal static class l
    {
        public static Int32 bl(Int32 n) => 0;
    }
}
