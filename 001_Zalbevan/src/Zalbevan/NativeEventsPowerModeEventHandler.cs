namespace Zalbevan
{
    using System;

    /// <summary>
    /// The system changed its power mode: true when the user may be back (resume, unlock, display on),
    /// false otherwise.
    /// </summary>
    public delegate void NativeEventsPowerModeEventHandler(Boolean isResumed);
}
