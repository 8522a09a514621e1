namespace Zalbevan
{
    using System;

    /// <summary>
    /// The names and words of the link to the editor's add-on: the suffixes of its two port files in
    /// the temporary folder (FeatherPluginServer, the port we send to; FeatherPluginClient, the port
    /// we receive from), and the lines "id|text\n", among them the handshake and the keep-alive ping.
    /// </summary>
    public static class Constants
    {
        public const String ServerPortFileName = "Server";

        public const String ClientPortFileName = "Client";

        public const Char NewLineChar = '\n';

        public const Char HeaderValueSeperator = '|';

        public const String CommandMessageEnd = "\n";

        public const String CommandMessageKeepAliveMessage = "ping|";

        public const String CommandMessageConnected = "handshake|";

        public const String SuccessResponseValue = "ok";
    }
}
