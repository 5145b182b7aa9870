// Stand-in for Windows: buffers over a byte array, the cryptographic buffer helpers and this
// machine's device identifier. Not the real Windows API; it uses System.Security.Cryptography.
using System;
using System.Security.Cryptography;
using System.Text;

using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
	public interface IBuffer
	{
		uint Length { get; }
	}

	internal sealed class ByteBuffer : IBuffer
	{
		internal ByteBuffer(byte[] bytes)
		{
			Bytes = bytes;
		}

		internal byte[] Bytes { get; }

		public uint Length
		{
			get { return (uint)Bytes.Length; }
		}
	}
}

namespace Windows.Security.Cryptography
{
	public static class CryptographicBuffer
	{
		/// <summary>
		/// A buffer of length random bytes from the system's generator.
		/// </summary>
		public static IBuffer GenerateRandom(uint length)
		{
			return new ByteBuffer(RandomNumberGenerator.GetBytes((int)length));
		}

		/// <summary>
		/// The buffer's bytes in Base64.
		/// </summary>
		public static string EncodeToBase64String(IBuffer buffer)
		{
			return Convert.ToBase64String(((ByteBuffer)buffer).Bytes);
		}

		/// <summary>
		/// A copy of the buffer's bytes.
		/// </summary>
		public static void CopyToByteArray(IBuffer buffer, out byte[] value)
		{
			value = (byte[])((ByteBuffer)buffer).Bytes.Clone();
		}

		/// <summary>
		/// A buffer holding a copy of the bytes.
		/// </summary>
		public static IBuffer CreateFromByteArray(byte[] value)
		{
			return new ByteBuffer((byte[])value.Clone());
		}
	}
}

namespace Windows.Security.ExchangeActiveSyncProvisioning
{
	public sealed class EasClientDeviceInformation
	{
		/// <summary>
		/// Derives the identifier from the machine and user names, so it is stable for both.
		/// </summary>
		public EasClientDeviceInformation()
		{
			byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "\\" + Environment.UserName));
			Id = new Guid(hash.AsSpan(0, 16));
		}

		public Guid Id { get; }
	}
}

// Named by a using of AuthenticationTask; none of its types is used.
namespace Windows.Security.Credentials
{
}
