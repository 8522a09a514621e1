/*
 * Computes SHA-1 digests with one algorithm object made in the constructor and reused for every
 * call. Each byte and string overload ends up in the offset/count GetHash, with strings first
 * encoded as UTF-8. The string-returning overloads pass that digest to MakeString for hex text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Zalbevan
{
    /// <summary>
    /// SHA-1 digests as uppercase hex text; the online reporting and the installation id (012) both use it.
    /// </summary>
    public class Sha1HashAlgorithm
    {
        private HashAlgorithm _hashAlgorithm;

        public Sha1HashAlgorithm()
        {
            _hashAlgorithm = SHA1.Create();
        }

        /// <summary>
        /// HashSize is in bits, so SHA-1's 160 becomes 20 bytes.
        /// </summary>
        public int HashSize => _hashAlgorithm.HashSize / 8;

        public byte[] GetHash(byte[] buffer, int offset, int count)
        {
            return _hashAlgorithm.ComputeHash(buffer, offset, count);
        }

        public byte[] GetHash(byte[] buffer)
        {
            return GetHash(buffer, 0, buffer.Length);
        }

        public byte[] GetHash(string str)
        {
            // Non-ASCII characters hash as their multi-byte UTF-8 forms.
            var buffer = Encoding.UTF8.GetBytes(str);
            return GetHash(buffer, 0, buffer.Length);
        }

        public string GetHashString(byte[] buffer, int offset, int count)
        {
            var hash = GetHash(buffer, offset, count);
            return MakeString(hash);
        }

        public string GetHashString(byte[] buffer)
        {
            var hash = GetHash(buffer);
            return MakeString(hash);
        }

        public string GetHashString(string str)
        {
            var hash = GetHash(str);
            return MakeString(hash);
        }

        /// <summary>
        /// The first 16 hex characters (8 bytes) of the digest of the UTF-8 text.
        /// </summary>
        public string GetHashString16(string str)
        {
            // A SHA-1 hex string is always 40 characters, so taking 16 cannot run short.
            return GetHashString(str).Substring(0, 16);
        }

        private string MakeString(byte[] buffer)
        {
            // BitConverter yields uppercase pairs joined by dashes, e.g. {0xAB, 0x01} gives
            // "AB-01", then "AB01".
            return BitConverter.ToString(buffer).Replace("-", "");
        }
    }
}
