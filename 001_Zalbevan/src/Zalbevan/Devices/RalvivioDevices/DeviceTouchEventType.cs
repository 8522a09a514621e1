namespace Zalbevan.Devices.RalvivioDevices
{
    /// <summary>
    /// The gestures of the touch wheel and of touch buttons.
    /// </summary>
    public enum DeviceTouchEventType
    {
        Tap,
        DoubleTap,
        Click,
        Press,
        Release,
        Start,
        Move,
        End,
        TouchMove,
        TouchUp,
        DragStart,
        DragEnd,
        Swipe,
        SwipeLeft,
        SwipeRight,
        DirectHorizontalMove,
    }
}
