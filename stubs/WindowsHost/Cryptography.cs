// Stand-in for Windows.Storage.Streams.IBuffer, Windows.Security.Cryptography.CryptographicBuffer
// and Windows.Security.Cryptography.DataProtection.DataProtectionProvider. Protection hands on to
// System.Security.Cryptography.ProtectedData for the current user.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        /// <summary>
        /// Only a read-only Length here; the Windows interface also has Capacity and lets Length be
        /// set.
        /// </summary>
        uint Length { get; }
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal ByteBuffer(byte[] data) { Data = data; }

        internal byte[] Data { get; }

        public uint Length => (uint)Data.Length;
    }
}

namespace Windows.Security.Cryptography
{
    public enum BinaryStringEncoding { Utf8, Utf16LE, Utf16BE }

    public static class CryptographicBuffer
    {
        public static string EncodeToBase64String(IBuffer buffer) => Convert.ToBase64String(((ByteBuffer)buffer).Data);

        public static IBuffer DecodeFromBase64String(string value) => new ByteBuffer(Convert.FromBase64String(value));

        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding) => new ByteBuffer(GetEncoding(encoding).GetBytes(value));

        public static string ConvertBinaryToString(BinaryStringEncoding encoding, IBuffer buffer) => GetEncoding(encoding).GetString(((ByteBuffer)buffer).Data);

        private static Encoding GetEncoding(BinaryStringEncoding encoding)
        {
            switch (encoding)
            {
                case BinaryStringEncoding.Utf16LE: return Encoding.Unicode;
                case BinaryStringEncoding.Utf16BE: return Encoding.BigEndianUnicode;
                default: return new UTF8Encoding(false);
            }
        }
    }
}

namespace Windows.Security.Cryptography.DataProtection
{
    public sealed class DataProtectionProvider
    {
        public DataProtectionProvider() { }

        /// <summary>Every descriptor protects for the current user, as "LOCAL=user" does.</summary>
        public DataProtectionProvider(string protectionDescriptor) { }

        public Task<IBuffer> ProtectAsync(IBuffer data)
        {
            return Task.FromResult<IBuffer>(new ByteBuffer(ProtectedData.Protect(((ByteBuffer)data).Data, null, DataProtectionScope.CurrentUser)));
        }

        public Task<IBuffer> UnprotectAsync(IBuffer data)
        {
            return Task.FromResult<IBuffer>(new ByteBuffer(ProtectedData.Unprotect(((ByteBuffer)data).Data, null, DataProtectionScope.CurrentUser)));
        }
    }
}
