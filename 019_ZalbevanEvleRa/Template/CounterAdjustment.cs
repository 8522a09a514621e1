namespace Zalbevan.Plugins
{
    using System;

    /// <summary>
    /// An adjustment that counts the turns of its dial; a press resets the count.
    /// </summary>
    public class CounterAdjustment : PluginDynamicAdjustment
    {
        private Int32 _counter = 0;

        public CounterAdjustment()
            : base(true)
        {
            this.DisplayName = "Tick Counter";
            this.GroupName = "Adjustments";
            this.Description = "Counts the ticks of the dial";
        }

        protected override void ApplyAdjustment(String actionParameter, Int32 diff)
        {
            this._counter += diff;
            this.AdjustmentValueChanged();
        }

        protected override void RunCommand(String actionParameter)
        {
            this._counter = 0;
            this.AdjustmentValueChanged();
        }

        protected override String GetAdjustmentDisplayName(String actionParameter, PluginImageSize imageSize) => $"Ticks: {this._counter}";
    }
}
