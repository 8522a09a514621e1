namespace Zalbevan.Tests
{
    using System;
    using System.Threading;

    /// <summary>
    /// Its action Crash throws on a thread of its own, an exception that nothing catches.
    /// </summary>
    public class CrashTestPlugin : Plugin
    {
    }

    public class CrashTestApplication : ClientApplication
    {
    }

    public class Crash : PluginDynamicCommand
    {
        protected override void RunCommand(String actionParameter) => new Thread(Fail).Start();

        public static void Fail() => throw new InvalidOperationException("CrashTest fails on a thread of its own");
    }
}
