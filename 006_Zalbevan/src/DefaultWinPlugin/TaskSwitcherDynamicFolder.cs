/*
 * Lists running applications as buttons keyed by process id; pressing one activates that process
 * and closes the folder. GetButtonPressActionNames takes a snapshot of the running applications
 * into a dictionary keyed by process id. The display-name and image lookups parse the action
 * parameter back to an id and read that snapshot. Before the first listing, or for an id missing
 * from the latest snapshot, the name is "?" and the image null. RunCommand needs only the parsed
 * id, not the snapshot.
 */
namespace Zalbevan.DefaultWinPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class TaskSwitcherDynamicFolder : PluginDynamicFolder
    {
        private INativeMethods _nativeMethods;
        private Dictionary<Int32, NativeApplication> _nativeApplications;

        public TaskSwitcherDynamicFolder() : base()
        {
            this.DisplayName = "Task switcher";
            this.Description = "Lets you switch between currently running applications";
        }

        public override Boolean Load()
        {
            this._nativeMethods = new NativeMethods();

            return true;
        }

        public override IEnumerable<String> GetButtonPressActionNames(DeviceType deviceType)
        {
            var runningApplications = WindowsApplications.GetRunningApplications();
            // Each listing replaces the previous snapshot, so later name and image lookups see
            // only the processes running at this call.
            this._nativeApplications = runningApplications.ToDictionary(app => app.ProcessId, app => app);

            return runningApplications.Select(this.GetApplicationCommandName);
        }

        public override void RunCommand(String actionParameter)
        {
            if (this.TryGetProcessId(actionParameter, out var processId))
            {
                // Activation relies on the parsed id alone. The folder closes only when the
                // parameter parses as an integer.
                this._nativeMethods.ActivateProcess(processId);
                this.Close();
            }
        }

        public override String GetCommandDisplayName(String actionParameter, PluginImageSize imageSize)
        {
            if (!this.TryGetNativeApplication(actionParameter, out var nativeApplication))
            {
                return "?";
            }

            return nativeApplication.DisplayName;
        }

        public override BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize)
        {
            if (this.TryGetNativeApplication(actionParameter, out var nativeApplication)
                && nativeApplication.Icon != null)
            {
                return nativeApplication.Icon.ToImage();
            }

            return null;
        }

        private Boolean TryGetNativeApplication(String processIdString, out NativeApplication nativeApplication)
        {
            // The null check covers lookups made before GetButtonPressActionNames has built the
            // dictionary.
            if (this.TryGetProcessId(processIdString, out var processId)
                && this._nativeApplications != null
                && this._nativeApplications.TryGetValue(processId, out nativeApplication))
            {
                return true;
            }

            nativeApplication = default;
            return false;
        }

        /// <summary>
        /// For example, "4321" yields 4321 and true, while "abc" yields false with processId 0.
        /// </summary>
        private Boolean TryGetProcessId(String processIdString, out Int32 processId) =>
            Int32.TryParse(processIdString, out processId);

        /// <summary>
        /// The parameter is the decimal process id, for example 4321 becomes "4321", which
        /// TryGetProcessId parses back.
        /// </summary>
        private String GetApplicationCommandName(NativeApplication app) => this.CreateCommandName(app.ProcessId.ToString());
    }
}
