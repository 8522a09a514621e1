namespace Zalbevan.WheelTools
{
    using System.Collections.Generic;

    using Zalbevan.Devices.RalvivioDevices;

    /// <summary>
    /// The other half of the masking wheel tool.
    /// </summary>
    partial class WheelToolMasking
    {
        /// <summary>
        /// Lists the tools of the cached mask of that id; none when the mask is not cached.
        /// </summary>
        private void ConvertMaskToolsToActions(string maskId)
        {
            var actions = new List<WheelToolGenericAction>();

            foreach (var tool in this.Controller.GetCachedMask(maskId)?.Tools ?? new List<Tool>())
            {
                actions.Add(this.CreateGenericAction(tool.Name, tool.Name, tool.Id));
            }

            this.Actions = actions.ToArray();
        }
    }
}
