/*
 * Works out one identifier per installation and keeps it for the whole process through a lazy
 * singleton. It first tries to read a stored ID from the typelib-named file, and if that yields
 * null it builds a new ID and writes it back, so later runs can read it. Once an ID exists, a
 * separate stored key is loaded, and GetSaltedHash uses it for keyed HMAC-SHA256 hashing. When the
 * ID or the key is missing, hashing returns null instead of throwing.
 */
namespace Zalbevan
{
    using System;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Security.Cryptography;
    using System.Text;

    using BelraNix;

    public class InstanceUniqueId
    {
        private readonly byte[] _salt;

        public static InstanceUniqueId Instance => _lazy.Value;

        public String UniqueId { get; }

        private const string typelibFileName = "LightroomPluginTypelib.tlb";

        private static readonly Lazy<InstanceUniqueId> _lazy = new Lazy<InstanceUniqueId>(() => new InstanceUniqueId());

        private InstanceUniqueId()
        {
            // A null from the read, whether nothing was stored or the read failed, triggers
            // creation. If creation also fails, UniqueId stays null.
            this.UniqueId = this.ReadUniqueId() ?? this.CreateUniqueId();
            // The key is only read when an ID exists. With no ID, _salt stays null and every later
            // GetSaltedHash call returns null.
            this._salt = String.IsNullOrEmpty(this.UniqueId) ? null : this.ReadSalt();
        }

        public String GetSaltedHash(String text)
        {
            if (this._salt == null || text == null)
            {
                return null;
            }

            var textBytes = Encoding.UTF8.GetBytes(text);

            // The stored key bytes serve as the HMAC key, and the 32-byte HMAC-SHA256 digest is
            // turned into text by ToHexString.
            using (var sha1 = new HMACSHA256(this._salt))
            {
                return sha1.ComputeHash(textBytes).ToHexString();
            }
        }

        private String ReadUniqueId()
        {
            try
            {
                var reader = new TypelibFile(typelibFileName);
                return reader.ReadString();
            }
            catch (Exception ex)
            {
                // The failure is only logged, and null is returned so the constructor falls
                // through to CreateUniqueId.
                Tracer.Warning(ex, "Failed reading unique ID");
                return null;
            }
        }

        // Creates and saves unique installation ID=<hash(date|adapterInfo|salt)>
        private String CreateUniqueId()
        {
            try
            {
                var random = RandomNumberGenerator.Create();
                var hashAlgorithm = new Sha1HashAlgorithm();
                var salt = new Byte[8];
                random.GetBytes(salt);

                // Only adapters that are up and of Ethernet type count, and each MAC address is
                // hashed before joining. With two such adapters this gives "h1:h2"; with none it
                // gives an empty string, and the date and random bytes still vary the input.
                var adapterInfo = String.Join(
                    ":",
                    NetworkInterface.GetAllNetworkInterfaces()
                        .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        .Select(nic => hashAlgorithm.GetHashString(nic.GetPhysicalAddress().ToString())));

                var hashText = String.Concat(
                          DateTime.Now.ToString("yyMMdd"), "|",
                          adapterInfo, "|",
                          salt.ToHexString());
                var result = hashAlgorithm.GetHashString16(hashText);

                var fileWriter = new TypelibFile(typelibFileName);
                // If this write throws, the catch discards the computed result and returns null,
                // so no ID is kept for this process.
                fileWriter.WriteString(result);

                return result;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Failed creating unique Id");
                return null;
            }
        }

        private Byte[] ReadSalt()
        {
            try
            {
                // Read from a file named "SALT" rather than the ID file. This class never writes
                // that file.
                var reader = new TypelibFile("SALT");
                return reader.ReadBytes(16, 32);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Failed reading stored check code");
                return null;
            }
        }
    }
}
