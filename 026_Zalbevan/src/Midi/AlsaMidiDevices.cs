namespace Zalbevan.Midi
{
    using System;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// Finds the MIDI consoles among ALSA's raw MIDI ports, on systems other than Windows, by the
    /// same product names as ZalbevanMidiDevices. A card's port name is the first line of
    /// card&lt;N&gt;/midi0 in the ALSA cards directory (setting Native/AlsaCardsDirectory, default
    /// /proc/asound); its node is midiC&lt;N&gt;D0 in the ALSA devices directory (setting
    /// Native/AlsaDevicesDirectory, default /dev/snd).
    /// </summary>
    public class AlsaMidiDevices : IZalbevanMidiDevices
    {
        public Boolean IsLoupdeck10DevicePresent() => FindNode(ZalbevanMidiDevices.Zalbevan10DeviceName) != null;

        public Boolean IsLoupdeck15DevicePresent() => FindNode(ZalbevanMidiDevices.Zalbevan15DeviceName) != null;

        /// <summary>
        /// The node of the first port whose name (trimmed, ignoring case) is productName, or null.
        /// </summary>
        public static String FindNode(String productName)
        {
            var cardsDirectory = ZalbevanSettings.Instance.Get("AlsaCardsDirectory", "/proc/asound", "Native");
            var devicesDirectory = ZalbevanSettings.Instance.Get("AlsaDevicesDirectory", "/dev/snd", "Native");

            String[] cardDirectories;
            try
            {
                cardDirectories = Directory.GetDirectories(cardsDirectory, "card*");
            }
            catch (IOException)
            {
                // No such directory: no ALSA.
                return null;
            }

            foreach (var cardDirectory in cardDirectories)
            {
                if (Int32.TryParse(Path.GetFileName(cardDirectory).Substring(4), NumberStyles.None, CultureInfo.InvariantCulture, out var card)
                    && ReadFirstLine(Path.Combine(cardDirectory, "midi0"))?.Trim().EqualsNoCase(productName) == true)
                {
                    return Path.Combine(devicesDirectory, $"midiC{card}D0");
                }
            }

            return null;
        }

        /// <summary>
        /// Null when the file is missing or can't be read.
        /// </summary>
        private static String ReadFirstLine(String fileName)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    using (var reader = new StreamReader(fileName))
                    {
                        return reader.ReadLine();
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return null;
        }
    }
}
