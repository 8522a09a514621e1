// Stand-in for the Capture One photo editor, which is not here. The plug-in of 004 reaches the editor
// only through its process name "CaptureOne" (run this under a copy of the Mono runtime of that name,
// README), the keyboard shortcuts it sends (traced by the native layer, not received here) and the
// keyboard layout files in the editor's shortcuts folder, which the plug-in installs. This prints the
// layout files of that folder when it starts and on each "list" line of its input; it ends at the
// end of its input or on "quit".
namespace Zalbevan.Stubs
{
    using System;
    using System.IO;

    public static class CaptureOneStandIn
    {
        /// <summary>
        /// The editor's shortcuts folder off the Mac: CaptureOne/CustomCommands in the local
        /// application data folder.
        /// </summary>
        public static String GetKeyboardShortcutsDirectory()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaptureOne", "CustomCommands");

        public static void PrintLayouts()
        {
            var directory = GetKeyboardShortcutsDirectory();
            var files = Directory.Exists(directory) ? Directory.GetFiles(directory) : new String[0];
            Console.WriteLine($"Keyboard layouts in '{directory}': {files.Length}");
            foreach (var file in files)
            {
                Console.WriteLine($"Layout '{Path.GetFileNameWithoutExtension(file)}' ({Path.GetFileName(file)}, {new FileInfo(file).Length} bytes)");
            }
        }

        public static void Main()
        {
            Console.WriteLine("Capture One stand-in running");
            PrintLayouts();
            String line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim() == "list")
                {
                    PrintLayouts();
                }
                else if (line.Trim().Length > 0)
                {
                    Console.WriteLine($"Unknown command '{line.Trim()}' (list, quit)");
                }
            }
        }
    }
}
