namespace Zalbevan.Midi
{
    using System;

    /// <summary>
    /// One MIDI device of the native layer, found by the product name of its ports: short messages
    /// come in through its input port and go out through its output port.
    /// </summary>
    public interface IMidiDevice
    {
        /// <summary>
        /// Raised for each short message received (status, data1, data2), on the native layer's
        /// thread.
        /// </summary>
        event Action<Byte, Byte, Byte> ShortMessageReceived;

        /// <summary>
        /// Opens the input port of that product name and starts receiving, and the output port of
        /// the same name when there is one; false when no input port has that name or it can't be
        /// opened.
        /// </summary>
        Boolean Open(String productName);

        /// <summary>
        /// Stops receiving and closes both ports; does nothing when nothing is open.
        /// </summary>
        void Close();

        /// <summary>
        /// Sends a short message through the output port; does nothing when no output port is open.
        /// </summary>
        void Send(Byte status, Byte data1, Byte data2);
    }
}
