namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// The other half of the controller: its constructor, the tool selection, the module test, the
    /// before/after view, the cached mask lookups and the names of the masking commands. Its
    /// scripts are hidden text like those of the first half.
    /// </summary>
    public partial class LightroomController
    {
        /// <summary>
        /// The plug-in command that selects a mask by its id.
        /// </summary>
        public const String EVENT_SELECT_MASK = "MaskSelect";

        /// <summary>
        /// The id the editor gives a mask that is being made and not yet added.
        /// </summary>
        public const String NewMask = "NewMask";

        /// <summary>
        /// The name the editor gives a new radial mask, and the name shown for it on the wheel.
        /// </summary>
        public const String NewRadialMask = "NewRadialMask";

        public const String NewRadialMaskDisplay = "New Radial Mask";

        public LightroomController()
        {
            this._developPresetUuids = new Dictionary<String, String>();
            this._doubleFormattingCultureInfo = CultureInfo.InvariantCulture;
            this._temperatureStep = Double.NaN;
        }

        /// <summary>
        /// Selects a tool of the develop module; its script is hidden text that is not here, so the
        /// empty script is sent, as the hidden scripts are.
        /// </summary>
        public void SelectTool(String toolName)
        {
            Tracer.Trace($"Selecting tool '{toolName}'");
            this.SendScript(String.Empty, false, global::t.bu(1));
        }

        public Boolean IsDevelopModule() => this.ModuleName == "develop";

        /// <summary>
        /// Shows the before, after or before/after view; asking again for the view that is shown
        /// goes back to the edited image. Its script is hidden text, as SelectTool's.
        /// </summary>
        private void SetBeforeAfterOnly(LightroomController.BeforeAfterOnly beforeAfterOnly)
        {
            var view = this._beforeAfterOnly == beforeAfterOnly ? LightroomController.BeforeAfterOnly.After : beforeAfterOnly;
            Tracer.Trace($"Before/after view '{view}'");
            this.SendScript(String.Empty, false, global::t.bu(1));
            this._beforeAfterOnly = view;
        }

        /// <summary>
        /// The cached mask of that id, or null.
        /// </summary>
        public Mask GetCachedMask(String maskId) => this.Masks?.FirstOrDefault(mask => mask.Id == maskId);

        /// <summary>
        /// The tool of that id in the cached mask that is selected, or null.
        /// </summary>
        public Tool GetCachedMaskTool(String toolId) => this.GetCachedMask()?.Tools?.FirstOrDefault(tool => tool.Id == toolId);

        /// <summary>
        /// Names are compared exactly, and the first match wins. On failure maskId is empty.
        /// </summary>
        internal Boolean TryGetMaskId(String maskName, List<Mask> masks, out String maskId)
        {
            var found = masks?.FirstOrDefault(mask => mask.Name == maskName);
            maskId = found?.Id ?? String.Empty;
            return found != null;
        }
    }
}
