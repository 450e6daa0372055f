// Stand-in for the Windows Runtime (Windows.Foundation, Windows.Storage.Streams and
// System.Runtime.InteropServices.WindowsRuntime): only the members that SelriLio calls.
using System.Runtime.InteropServices.WindowsRuntime;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    /// <summary>
    /// The Windows Runtime IBuffer has Capacity and Length; this one has no members, and ToArray
    /// below works only on the stub's own ArrayBuffer.
    /// </summary>
    public interface IBuffer
    {
    }

    /// <summary>A buffer over a byte array; the array is copied in and out.</summary>
    internal sealed class ArrayBuffer : IBuffer
    {
        internal readonly byte[] mData;

        internal ArrayBuffer(byte[] data)
        {
            mData = (byte[])data.Clone();
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    using global::Windows.Storage.Streams;

    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source)
        {
            return new ArrayBuffer(source);
        }

        public static byte[] ToArray(this IBuffer source)
        {
            return (byte[])((ArrayBuffer)source).mData.Clone();
        }
    }
}

namespace Windows.Security.Cryptography
{
    using global::Windows.Storage.Streams;

    public static class CryptographicBuffer
    {
        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            value = buffer.ToArray();
        }
    }
}

namespace Windows.Security.Cryptography.Core
{
    using System;
    using System.Security.Cryptography;
    using global::Windows.Storage.Streams;

    public static class SymmetricAlgorithmNames
    {
        public static string AesEcb { get { return "AES_ECB"; } }
    }

    public sealed class SymmetricKeyAlgorithmProvider
    {
        public static SymmetricKeyAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            // Any name other than AES_ECB throws here, while the Windows Runtime provider opens
            // many algorithms, such as AES_CBC.
            if (algorithm != SymmetricAlgorithmNames.AesEcb)
            {
                throw new ArgumentException("only AES_ECB is available: " + algorithm);
            }
            return new SymmetricKeyAlgorithmProvider();
        }

        public CryptographicKey CreateSymmetricKey(IBuffer keyMaterial)
        {
            Aes aes = Aes.Create();
            aes.Key = keyMaterial.ToArray();
            return new CryptographicKey(aes);
        }
    }

    public sealed class CryptographicKey
    {
        internal readonly Aes mAes;

        internal CryptographicKey(Aes aes)
        {
            mAes = aes;
        }
    }

    public static class CryptographicEngine
    {
        /// <summary>AES-ECB without padding: the data must be whole 16-byte blocks; iv is unused.</summary>
        public static IBuffer Encrypt(CryptographicKey key, IBuffer data, IBuffer iv)
        {
            return key.mAes.EncryptEcb(data.ToArray(), PaddingMode.None).AsBuffer();
        }
    }
}
