// Stand-in for the first console, Zalbevan1 (a USB MIDI control surface), which is not here. It
// makes the device appear where the native layer looks for it on Linux: a directory holding usb/,
// asound/ and dev/ trees laid out as /sys/bus/usb/devices, /proc/asound and /dev/snd, which the
// service is pointed at through the Native section of its settings. "plug" adds the USB device 1-9
// (03eb:2061) and card 9, whose raw MIDI port is named "Zalbevan" and whose node dev/midiC9D0 links
// to the slave side of a pseudo-terminal in raw mode: the button and dial messages written here to
// its master side are what the service reads, and the LED messages the service writes are read and
// printed here. Commands come one per line from the standard input and from the FIFO <dir>/commands.
namespace Zalbevan.Stubs
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    public class DeviceStandIn : IDisposable
    {
        public const String UsbDeviceName = "1-9";

        public const Int32 Card = 9;

        public const String PortName = "Zalbevan";

        private const Byte NoteOff = 0x80;

        private const Byte NoteOn = 0x90;

        private const Byte ControlChange = 0xB0;

        private const Int32 O_RDWR = 0x2;

        private const Int32 O_NOCTTY = 0x100;

        private const Int16 POLLIN = 0x1;

        private const Int32 EINTR = 4;

        private const Int32 TCSANOW = 0;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public Int32 fd;
            public Int16 events;
            public Int16 revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern Int32 posix_openpt(Int32 flags);

        [DllImport("libc", SetLastError = true)]
        private static extern Int32 grantpt(Int32 fd);

        [DllImport("libc", SetLastError = true)]
        private static extern Int32 unlockpt(Int32 fd);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr ptsname(Int32 fd);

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

        // The termios structure is passed as an opaque buffer larger than glibc's.
        [DllImport("libc", SetLastError = true)]
        private static extern Int32 tcgetattr(Int32 fd, Byte[] termios);

        [DllImport("libc")]
        private static extern void cfmakeraw(Byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern Int32 tcsetattr(Int32 fd, Int32 optionalActions, Byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern Int32 symlink(String target, String linkpath);

        [DllImport("libc", SetLastError = true)]
        private static extern Int32 mkfifo(String pathname, UInt32 mode);

        private readonly Object _lock = new Object();

        private readonly ManualResetEvent _quit = new ManualResetEvent(false);

        private Int32 _master = -1;

        // Held open here too, so the pseudo-terminal keeps its raw mode and the master reads no
        // hang-up while the service has the node closed.
        private Int32 _slave = -1;

        private volatile Boolean _unplugging;

        private Thread _masterReader;

        public DeviceStandIn(String directory)
        {
            this.Directory = directory;
        }

        public String Directory { get; }

        public String UsbDirectory => Path.Combine(this.Directory, "usb");

        public String AsoundDirectory => Path.Combine(this.Directory, "asound");

        public String DevDirectory => Path.Combine(this.Directory, "dev");

        public String CommandsFifo => Path.Combine(this.Directory, "commands");

        private String UsbDevice => Path.Combine(this.UsbDirectory, UsbDeviceName);

        private String CardDirectory => Path.Combine(this.AsoundDirectory, "card" + Card);

        private String MidiNode => Path.Combine(this.DevDirectory, $"midiC{Card}D0");

        /// <summary>
        /// Each line it prints: the LED messages it receives and the answers to commands.
        /// </summary>
        public event Action<String> Output;

        public Boolean IsPlugged => this._master >= 0;

        /// <summary>
        /// Makes the trees, removes a device left by an earlier run and starts reading the commands FIFO.
        /// </summary>
        public void Start()
        {
            System.IO.Directory.CreateDirectory(this.UsbDirectory);
            System.IO.Directory.CreateDirectory(this.AsoundDirectory);
            System.IO.Directory.CreateDirectory(this.DevDirectory);
            this.RemoveDeviceFiles();

            File.Delete(this.CommandsFifo);
            if (mkfifo(this.CommandsFifo, 0x180) != 0)
            {
                throw new IOException($"Cannot make FIFO '{this.CommandsFifo}': error {Marshal.GetLastWin32Error()}");
            }

            // Opened for writing too, so it never reads an end when a writer goes.
            var fifo = open(this.CommandsFifo, O_RDWR);
            if (fifo < 0)
            {
                throw new IOException($"Cannot open FIFO '{this.CommandsFifo}': error {Marshal.GetLastWin32Error()}");
            }

            var line = new StringBuilder();
            new Thread(() => this.ReadLoop(fifo, () => this._quit.WaitOne(0), (buffer, count) =>
            {
                foreach (var c in Encoding.UTF8.GetString(buffer, 0, count))
                {
                    if (c == '\n')
                    {
                        this.Execute(line.ToString());
                        line.Clear();
                    }
                    else
                    {
                        line.Append(c);
                    }
                }
            })) { IsBackground = true, Name = "Commands FIFO" }.Start();
        }

        /// <summary>
        /// Runs one command line. False for quit.
        /// </summary>
        public Boolean Execute(String commandLine)
        {
            var words = commandLine.Split((Char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return true;
            }

            lock (this._lock)
            {
                try
                {
                    switch (words[0].ToLowerInvariant())
                    {
                        case "plug":
                            this.Plug();
                            return true;

                        case "unplug":
                            this.Unplug();
                            return true;

                        case "press" when words.Length == 2:
                            this.Press(ParseControl(words[1]));
                            return true;

                        case "release" when words.Length == 2:
                            this.Release(ParseControl(words[1]));
                            return true;

                        case "click" when words.Length == 2:
                            this.Press(ParseControl(words[1]));
                            this.Release(ParseControl(words[1]));
                            return true;

                        case "turn" when words.Length == 3:
                            this.Turn(ParseControl(words[1]), ParseClicks(words[2]));
                            return true;

                        case "quit":
                            this._quit.Set();
                            return false;
                    }

                    this.Print("Commands: plug, unplug, press C, release C, click C, turn C +n|-n, quit (C: a DeviceControlCode name, Dial1..Dial7 or a number)");
                }
                catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is InvalidOperationException)
                {
                    this.Print(ex.Message);
                }

                return true;
            }
        }

        public void Plug()
        {
            lock (this._lock)
            {
                if (this.IsPlugged)
                {
                    this.Print("Already plugged");
                    return;
                }

                var master = posix_openpt(O_RDWR | O_NOCTTY);
                if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                {
                    throw new IOException($"Cannot open a pseudo-terminal: error {Marshal.GetLastWin32Error()}");
                }

                var slavePath = Marshal.PtrToStringAnsi(ptsname(master));
                var slave = open(slavePath, O_RDWR | O_NOCTTY);
                var termios = new Byte[256];
                if (slave < 0 || tcgetattr(slave, termios) != 0)
                {
                    close(master);
                    throw new IOException($"Cannot open '{slavePath}': error {Marshal.GetLastWin32Error()}");
                }

                // Raw: every byte passes as it is, with no echo.
                cfmakeraw(termios);
                tcsetattr(slave, TCSANOW, termios);

                this._master = master;
                this._slave = slave;
                this._unplugging = false;
                this._messageLength = 0;
                this._masterReader = new Thread(() => this.ReadLoop(master, () => this._unplugging, this.OnMasterData)) { IsBackground = true, Name = "MIDI from the service" };
                this._masterReader.Start();

                // The port first, then the USB device, whose arrival the service waits for.
                File.Delete(this.MidiNode);
                if (symlink(slavePath, this.MidiNode) != 0)
                {
                    this.Unplug();
                    throw new IOException($"Cannot link '{this.MidiNode}': error {Marshal.GetLastWin32Error()}");
                }

                System.IO.Directory.CreateDirectory(this.CardDirectory);
                File.WriteAllText(Path.Combine(this.CardDirectory, "midi0"), PortName + "\n");

                System.IO.Directory.CreateDirectory(this.UsbDevice);
                File.WriteAllText(Path.Combine(this.UsbDevice, "idVendor"), $"{DeviceHelpers.AtmelVendorId:x4}\n");
                File.WriteAllText(Path.Combine(this.UsbDevice, "idProduct"), $"{DeviceHelpers.Zalbevan1ProductId:x4}\n");

                this.Print($"Plugged: USB {UsbDeviceName} ({DeviceHelpers.AtmelVendorId:x4}:{DeviceHelpers.Zalbevan1ProductId:x4}), MIDI port '{PortName}' at {this.MidiNode} -> {slavePath}");
            }
        }

        public void Unplug()
        {
            lock (this._lock)
            {
                this.RemoveDeviceFiles();

                if (this.IsPlugged)
                {
                    this._unplugging = true;
                    this._masterReader.Join(1000);
                    close(this._slave);
                    close(this._master);
                    this._slave = -1;
                    this._master = -1;
                    this.Print("Unplugged");
                }
            }
        }

        public void Press(Byte control) => this.Send(NoteOn, control, 127);

        public void Release(Byte control) => this.Send(NoteOff, control, 0);

        /// <summary>
        /// A relative turn: n clicks clockwise is n, n counter-clockwise is 128 - n.
        /// </summary>
        public void Turn(Byte control, Int32 clicks) => this.Send(ControlChange, control, (Byte)(clicks > 0 ? clicks : 128 + clicks));

        public void Dispose()
        {
            this.Unplug();
            File.Delete(this.CommandsFifo);
        }

        /// <summary>
        /// A DeviceControlCode name, DialN (the dial's number) or a number, from 0 to 127.
        /// </summary>
        public static Byte ParseControl(String text)
        {
            var dial = Regex.Match(text, @"^Dial([1-7])$", RegexOptions.IgnoreCase);
            if (dial.Success)
            {
                return Byte.Parse(dial.Groups[1].Value);
            }

            if (Enum.TryParse<DeviceControlCode>(text, true, out var code) && code >= 0 && (Int32)code <= 127)
            {
                return (Byte)code;
            }

            throw new ArgumentException($"Unknown control '{text}'");
        }

        /// <summary>
        /// +n or -n, n from 1 to 63.
        /// </summary>
        public static Int32 ParseClicks(String text)
        {
            if ((text.StartsWith("+") || text.StartsWith("-")) && Int32.TryParse(text, out var clicks) && clicks != 0 && Math.Abs(clicks) <= 63)
            {
                return clicks;
            }

            throw new ArgumentException($"Not a turn: '{text}' (+n or -n, n from 1 to 63)");
        }

        private void Send(Byte status, Byte data1, Byte data2)
        {
            lock (this._lock)
            {
                if (!this.IsPlugged)
                {
                    throw new InvalidOperationException("Not plugged");
                }

                if (write(this._master, new[] { status, data1, data2 }, (UIntPtr)3).ToInt64() != 3)
                {
                    throw new IOException($"Cannot write: error {Marshal.GetLastWin32Error()}");
                }
            }
        }

        private void RemoveDeviceFiles()
        {
            if (System.IO.Directory.Exists(this.UsbDevice))
            {
                System.IO.Directory.Delete(this.UsbDevice, true);
            }

            if (System.IO.Directory.Exists(this.CardDirectory))
            {
                System.IO.Directory.Delete(this.CardDirectory, true);
            }

            File.Delete(this.MidiNode);
        }

        private Int32 _messageLength;

        private readonly Byte[] _message = new Byte[3];

        /// <summary>
        /// Splits what the service writes into 3-byte messages and prints them.
        /// </summary>
        private void OnMasterData(Byte[] buffer, Int32 count)
        {
            for (var i = 0; i < count; i++)
            {
                if ((buffer[i] & 0x80) != 0)
                {
                    this._message[0] = buffer[i];
                    this._messageLength = 1;
                }
                else if (this._messageLength > 0)
                {
                    this._message[this._messageLength++] = buffer[i];
                    if (this._messageLength == 3)
                    {
                        this._messageLength = 0;
                        var kind = this._message[0] & 0xF0;
                        this.Print(kind == NoteOn || kind == NoteOff
                            ? $"LED {this._message[1]} {(kind == NoteOn && this._message[2] > 0 ? "on" : "off")}"
                            : $"MIDI {this._message[0]:X2} {this._message[1]} {this._message[2]}");
                    }
                }
            }
        }

        /// <summary>
        /// Reads a descriptor until stop says so (checked every 100 ms) or it ends.
        /// </summary>
        private void ReadLoop(Int32 fd, Func<Boolean> stop, Action<Byte[], Int32> onData)
        {
            var buffer = new Byte[256];
            while (!stop())
            {
                var fds = new[] { new PollFd { fd = fd, events = POLLIN } };
                var ready = poll(fds, 1, 100);
                if (ready == 0 || (ready < 0 && Marshal.GetLastWin32Error() == EINTR))
                {
                    continue;
                }

                var count = ready < 0 ? -1 : read(fd, buffer, (UIntPtr)buffer.Length).ToInt64();
                if (count < 0 && Marshal.GetLastWin32Error() == EINTR)
                {
                    continue;
                }

                if (count <= 0)
                {
                    return;
                }

                onData(buffer, (Int32)count);
            }
        }

        private void Print(String line) => this.Output?.Invoke(line);

        /// <summary>
        /// Arguments: [directory] [device type] [--configure]. A lone argument that names a
        /// DeviceType (the service starts it with "Ralvivio") is the type.
        /// </summary>
        public static Int32 Main(String[] args)
        {
            var configure = args.Contains("--configure");
            var positional = args.Where(a => a != "--configure").ToList();
            var type = DeviceType.Zalbevan1.ToString();
            if (positional.Count == 1 && Enum.GetNames(typeof(DeviceType)).Contains(positional[0]))
            {
                type = positional[0];
                positional.Clear();
            }
            else if (positional.Count >= 2)
            {
                type = positional[1];
            }

            var dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalbevan");
            var directory = Path.GetFullPath(positional.Count >= 1 ? positional[0] : Path.Combine(dataDirectory, "DeviceStandIn"));

            using (var standIn = new DeviceStandIn(directory))
            {
                standIn.Output += Console.WriteLine;
                standIn.Start();

                Console.WriteLine($"Zalbevan1 device stand-in in {directory}, announced as {type}");
                if (type != DeviceType.Zalbevan1.ToString())
                {
                    Console.WriteLine($"Only the Zalbevan1 USB IDs are known: {type} is announced as {DeviceHelpers.AtmelVendorId:x4}:{DeviceHelpers.Zalbevan1ProductId:x4}");
                }

                var settings = new[] { ("UsbDevicesDirectory", standIn.UsbDirectory), ("AlsaCardsDirectory", standIn.AsoundDirectory), ("AlsaDevicesDirectory", standIn.DevDirectory) };
                if (configure)
                {
                    // The settings file is not saved into a missing folder.
                    System.IO.Directory.CreateDirectory(dataDirectory);
                    foreach (var (key, value) in settings)
                    {
                        ZalbevanSettings.Instance.Set(key, value, "Native");
                    }
                }

                var configured = settings.All(s => ZalbevanSettings.Instance.Get(s.Item1, null, "Native") == s.Item2);
                Console.WriteLine($"Service settings ({Path.Combine(dataDirectory, "ZalbevanSettings.ini")}, read when the service starts){(configured ? ", set:" : ": not set yet, run with --configure or add")}");
                foreach (var (key, value) in settings)
                {
                    Console.WriteLine($"Native/{key}={value}");
                }

                Console.WriteLine($"Commands, one per line here or into {standIn.CommandsFifo}: plug, unplug, press C, release C, click C, turn C +n|-n, quit");

                Console.CancelKeyPress += (s, e) =>
                {
                    e.Cancel = true;
                    standIn._quit.Set();
                };

                new Thread(() =>
                {
                    String line;
                    while ((line = Console.ReadLine()) != null && standIn.Execute(line))
                    {
                    }

                    // At the end of a terminal's input it quits; redirected input (e.g. when run in
                    // the background) leaves the FIFO serving.
                    if (line != null || !Console.IsInputRedirected)
                    {
                        standIn._quit.Set();
                    }
                }) { IsBackground = true, Name = "Standard input" }.Start();

                standIn._quit.WaitOne();
            }

            return 0;
        }
    }
}
