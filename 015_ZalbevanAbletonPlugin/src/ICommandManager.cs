namespace Zalbevan.AbletonPlugin
{
    using System;

    /// <summary>
    /// Turns the plug-in's commands and adjustments into commands for the script.
    /// </summary>
    public interface ICommandManager
    {
        void RunCommand(String commandName, String[] parameters);

        void ApplyAdjustment(String adjustmentName, String[] parameters, Int32 diff);
    }
}
