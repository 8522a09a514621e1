/*
 * Starts the command-line tool and returns Application.Run's result as the process exit code.
 */
namespace Zalbevan.EvleRa
{
    using System;

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060", Justification = "Reviewed.")]
    internal class Program
    {
        private static Int32 Main(String[] args) => new Application(args).Run();
    }
}
