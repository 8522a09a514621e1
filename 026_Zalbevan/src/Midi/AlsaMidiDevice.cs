namespace Zalbevan.Midi
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;

    /// <summary>
    /// A MIDI device reached through ALSA's raw MIDI node of the port that carries the product name
    /// it is opened with (see AlsaMidiDevices), on systems other than Windows. The node is opened
    /// read/write; a background reader splits the bytes into 3-byte short messages (a status byte
    /// has the high bit; running status is not used by the console). The node is read through
    /// poll() with a short timeout, so Close ends the reader even when no byte comes.
    /// </summary>
    public class AlsaMidiDevice : IMidiDevice
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public Int32 fd;
            public Int16 events;
            public Int16 revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern Int32 open(String pathname, Int32 flags);

        [DllImport("libc", SetLastError = true)]
        private static extern Int32 close(Int32 fd);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(Int32 fd, Byte[] buffer, UIntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(Int32 fd, Byte[] buffer, UIntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern Int32 poll([In, Out] PollFd[] fds, UInt32 nfds, Int32 timeout);

        private const Int32 O_RDWR = 0x2;

        private const Int32 O_NOCTTY = 0x100;

        private const Int32 O_CLOEXEC = 0x80000;

        private const Int16 POLLIN = 0x1;

        private const Int32 EINTR = 4;

        private const Int32 PollTimeout = 100;

        private readonly Object _writeLock = new Object();

        private Int32 _fd = -1;

        private Thread _reader;

        private volatile Boolean _stopReading;

        public event Action<Byte, Byte, Byte> ShortMessageReceived;

        public Boolean Open(String productName)
        {
            this.Close();

            var node = AlsaMidiDevices.FindNode(productName);
            if (node == null)
            {
                Tracer.Error($"No MIDI port '{productName}'");
                return false;
            }

            var fd = open(node, O_RDWR | O_NOCTTY | O_CLOEXEC);
            if (fd < 0)
            {
                Tracer.Error($"Cannot open MIDI port '{productName}' at '{node}': error {Marshal.GetLastWin32Error()}");
                return false;
            }

            this._fd = fd;
            this._stopReading = false;
            this._reader = new Thread(() => this.Read(fd)) { IsBackground = true, Name = "MIDI reader " + productName };
            this._reader.Start();

            Tracer.Trace($"MIDI port '{productName}' opened at '{node}'");
            return true;
        }

        public void Close()
        {
            if (this._fd < 0)
            {
                return;
            }

            this._stopReading = true;
            if (this._reader != Thread.CurrentThread)
            {
                this._reader.Join(1000);
            }

            lock (this._writeLock)
            {
                close(this._fd);
                this._fd = -1;
            }

            this._reader = null;
        }

        public void Send(Byte status, Byte data1, Byte data2)
        {
            lock (this._writeLock)
            {
                if (this._fd >= 0 && write(this._fd, new[] { status, data1, data2 }, (UIntPtr)3).ToInt64() != 3)
                {
                    Tracer.Error($"Cannot write MIDI message: error {Marshal.GetLastWin32Error()}");
                }
            }
        }

        private void Read(Int32 fd)
        {
            var buffer = new Byte[64];
            var message = new Byte[3];
            var length = 0;

            while (!this._stopReading)
            {
                var fds = new[] { new PollFd { fd = fd, events = POLLIN } };
                var ready = poll(fds, 1, PollTimeout);
                if (ready == 0 || (ready < 0 && Marshal.GetLastWin32Error() == EINTR))
                {
                    continue;
                }

                // Data, hang-up or error: read tells which.
                var count = ready < 0 ? -1 : read(fd, buffer, (UIntPtr)buffer.Length).ToInt64();
                if (count < 0 && Marshal.GetLastWin32Error() == EINTR)
                {
                    continue;
                }

                if (count <= 0)
                {
                    if (!this._stopReading)
                    {
                        Tracer.Warning("MIDI port closed by the device");
                    }

                    return;
                }

                for (var i = 0; i < count; i++)
                {
                    var value = buffer[i];
                    if ((value & 0x80) != 0)
                    {
                        message[0] = value;
                        length = 1;
                    }
                    else if (length > 0)
                    {
                        // A data byte with no status before it is dropped.
                        message[length++] = value;
                        if (length == 3)
                        {
                            length = 0;
                            try
                            {
                                this.ShortMessageReceived?.Invoke(message[0], message[1], message[2]);
                            }
                            catch (Exception ex)
                            {
                                Tracer.Error("Error handling MIDI message", ex);
                            }
                        }
                    }
                }
            }
        }
    }
}
