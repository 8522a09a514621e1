namespace Zalbevan
{
    using System;

    /// <summary>
    /// What the service's tray window offers to the core and the plug-ins.
    /// </summary>
    public interface INativeGui
    {
        void ShowBalloonTip(String text, String title, BalloonTipIcon balloonTipIcon);
    }
}
