namespace Zalbevan.Tests
{
    using System;

    public class RefusingTestPlugin : Plugin
    {
        public override Boolean CanLoad() => false;
    }

    public class RefusingTestApplication : ClientApplication
    {
    }
}
