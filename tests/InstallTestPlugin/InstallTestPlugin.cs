namespace Zalbevan.Tests
{
    using System;
    using System.IO;

    /// <summary>
    /// Install() and Uninstall() each write a file named after them in the data directory.
    /// </summary>
    public class InstallTestPlugin : Plugin
    {
        public override Boolean Install() => IoHelpers.WriteTextFile(Path.Combine(Helpers.GetZalbevanDataDirectory(), "InstallTest.Install"), this.Name);

        public override Boolean Uninstall() => IoHelpers.WriteTextFile(Path.Combine(Helpers.GetZalbevanDataDirectory(), "InstallTest.Uninstall"), this.Name);
    }

    public class InstallTestApplication : ClientApplication
    {
    }
}
