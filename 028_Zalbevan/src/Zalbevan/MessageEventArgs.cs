/*
 * Event arguments carrying one text message, set only through the constructor.
 */
using System;

namespace Zalbevan
{
    public class MessageEventArgs : EventArgs
    {
        public String Message { get; }

        public MessageEventArgs(String message)
        {
            this.Message = message;
        }
    }
}
