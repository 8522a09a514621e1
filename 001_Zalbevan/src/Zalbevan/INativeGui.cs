namespace Zalbevan
{
    using System;

    /// <summary>
    /// What the service's tray window offers to the core and the plug-ins.
    /// </summary>
    public interface INativeGui
    {
        void ShowBalloonTip(String text, String title, BalloonTipIcon balloonTipIcon);

        /// <summary>
        /// Starts the configuration program.
        /// </summary>
        void OpenConfigurationWindow();

        /// <summary>
        /// Ends the configuration program.
        /// </summary>
        void CloseConfigurationWindow();

        /// <summary>
        /// Ends the service program.
        /// </summary>
        void StopZalbevan();
    }
}
