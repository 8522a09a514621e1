namespace Zalbevan
{
    using System;

    /// <summary>
    /// The EventArgs class for LightroomDevice's ErrorOccurred event
    /// </summary>
    public class LightroomErrorOccurredEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the EventArgs' error message
        /// </summary>
        public String ErrorMessage { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LightroomErrorOccurredEventArgs" /> class
        /// </summary>
        /// <param name="errorMessage">The error message</param>
        public LightroomErrorOccurredEventArgs(String errorMessage)
        {
            // The message is stored as given, so null or empty text is passed on unchanged to
            // handlers of the event.
            this.ErrorMessage = errorMessage;
        }
    }
}
