namespace Zalbevan.IxnoMex
{
    using System;

    internal class Program
    {
        private static Int32 Main(String[] args)
        {
            Tracer.EnableLogFile(true);

            var application = new Application(NativeApiLoader.Load(null));
            // Main returns Execute's result unchanged, so that value becomes the process exit
            // code.
            return application.Execute(args);
        }
    }
}
