using System;
using System.Diagnostics;

namespace Zalbevan
{
    /// <summary>
    /// A process looked up by its id, for the title of its main window.
    /// </summary>
    public class Win32Process
    {
        private readonly Process _process;

        internal Win32Process(Process process)
        {
            _process = process;
        }

        /// <summary>
        /// Null when no process has that id.
        /// </summary>
        public static Win32Process FromProcessId(Int32 processId)
        {
            try
            {
                return new Win32Process(Process.GetProcessById(processId));
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Empty when the process has no main window; always so off Windows, where Mono knows no
        /// windows (and gives the text "null").
        /// </summary>
        public String GetMainWindowTitle()
        {
            return Helpers.IsWindows() ? _process.MainWindowTitle : String.Empty;
        }
    }
}
