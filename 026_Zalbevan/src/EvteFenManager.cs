namespace Zalbevan
{
    using System;
    using System.IO;
    using Microsoft.Win32;

    /// <summary>
    /// Chooses which of the two Zalbevan programs starts when the user logs on to Windows: service 1
    /// is ZalbevanX (for the first console, Zalbevan1), service 2 is Ralvivio. A program starts with
    /// Windows while its value stands in the user's Run key.
    /// </summary>
    public class EvteFenManager
    {
        private const String RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const String Service1Name = "ZalbevanX";
        private const String Service2Name = "Ralvivio";

        private readonly Action<String, Exception> _log;

        /// <summary>
        /// The log gets a message and, when something failed, its exception (else null).
        /// </summary>
        public EvteFenManager(Action<String, Exception> log) => this._log = log;

        public void EnableService1() => this.SetAutostart(Service1Name, true);

        public void DisableService1() => this.SetAutostart(Service1Name, false);

        public void EnableService2() => this.SetAutostart(Service2Name, true);

        public void DisableService2() => this.SetAutostart(Service2Name, false);

        /// <summary>
        /// The programs live where LoupeTool.StartZalbevan looks for them when they are not beside it.
        /// </summary>
        private void SetAutostart(String name, Boolean enable)
        {
            try
            {
                using (var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath))
                {
                    if (enable)
                    {
                        var filePath = Path.Combine(Win32Helpers.GetProgramFiles32(), "Zalbevan", Service2Name, name + ".exe");
                        runKey.SetValue(name, $"\"{filePath}\"");
                    }
                    else
                    {
                        runKey.DeleteValue(name, false);
                    }
                }

                this._log($"{name} autostart {(enable ? "enabled" : "disabled")}", null);
            }
            catch (Exception ex)
            {
                this._log($"Cannot {(enable ? "enable" : "disable")} {name} autostart", ex);
            }
        }
    }
}
