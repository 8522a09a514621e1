namespace Zalbevan.AbletonPlugin
{
    using System;

    /// <summary>
    /// The top folders of the application's browser.
    /// </summary>
    public static class Folders
    {
        public const String User = "user_library";
    }
}
