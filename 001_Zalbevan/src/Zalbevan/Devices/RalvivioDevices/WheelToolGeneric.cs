namespace Zalbevan.Devices.RalvivioDevices
{
    using System;

    /// <summary>
    /// A wheel tool that shows a list of actions and keeps one of them, the adjustment, selected;
    /// the tool moves the selection by index.
    /// </summary>
    public abstract class WheelToolGeneric : WheelTool
    {
        protected WheelToolGeneric(String displayName, String description, Int32 adjustmentIndex)
            : base(displayName, description)
        {
            this._defaultAdjustmentIndex = adjustmentIndex;
        }

        /// <summary>
        /// The actions the tool lists, in their order on the wheel.
        /// </summary>
        public WheelToolGenericAction[] Actions { get; set; } = new WheelToolGenericAction[0];

        /// <summary>
        /// The selected action.
        /// </summary>
        public WheelToolGenericAction Adjustment { get; set; }

        //#######################################################################

        /// <summary>
        /// The index of the selected action; the index given at creation while none of the actions is selected.
        /// </summary>
        protected Int32 GetAdjustmentIndex()
        {
            var index = Array.IndexOf(this.Actions, this.Adjustment);
            return index >= 0 ? index : this._defaultAdjustmentIndex;
        }

        /// <summary>
        /// Selects the action at the new index when it differs from the current one and lies in the list; true when it did.
        /// </summary>
        protected Boolean CheckIndexAndAssignAdjustment(Int32 currentIndex, Int32 newIndex)
        {
            if (newIndex == currentIndex || newIndex < 0 || newIndex >= this.Actions.Length)
            {
                return false;
            }

            this.Adjustment = this.Actions[newIndex];
            return true;
        }

        private readonly Int32 _defaultAdjustmentIndex;
    }
}
