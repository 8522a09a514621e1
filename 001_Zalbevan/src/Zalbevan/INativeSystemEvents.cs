namespace Zalbevan
{
    /// <summary>
    /// Sleep, resume, lock and display changes of the system, reported between StartListening and
    /// StopListening.
    /// </summary>
    public interface INativeSystemEvents
    {
        NativeEventsPowerModeEventHandler SystemPowerModeChanged { get; set; }

        void StartListening();

        void StopListening();
    }
}
