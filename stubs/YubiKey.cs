// Stand-in for the YubiKey device: a smart card with the OTP applet, which tells its serial
// number, and the OATH applet, which holds named HMAC-SHA256 credentials that the host's part
// puts on it. It answers the APDUs that the OATH client sends as a real key does, computing every
// response with System.Security.Cryptography.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Stubs
{
	public sealed class YubiKey
	{
		private static readonly byte[] _OATHApplet = { 0xA0, 0x00, 0x00, 0x05, 0x27, 0x21, 0x01 };
		private static readonly byte[] _OTPApplet = { 0xA0, 0x00, 0x00, 0x05, 0x27, 0x20, 0x01 };
		private const byte TOTP_HMACSHA256 = 0x22;
		private const byte DIGITS = 6;
		private const int MAX_LENGTH = 64;

		private readonly object _Lock = new object();
		private readonly uint _Serial;
		private readonly List<KeyValuePair<string, byte[]>> _Credentials = new List<KeyValuePair<string, byte[]>>();
		private byte[] _Selected;

		public YubiKey(uint serial)
		{
			_Serial = serial;
		}

		/// <summary>
		/// The host's part: puts an HMAC-SHA256 credential with this name and secret on the key,
		/// replacing one of the same name as OATH PUT does.
		/// </summary>
		public void PutCredential(string name, byte[] secret)
		{
			lock (_Lock)
			{
				_Credentials.RemoveAll(credential => credential.Key == name);
				_Credentials.Add(new KeyValuePair<string, byte[]>(name, secret));
			}
		}

		/// <summary>
		/// Answers one command APDU (short form); the response ends in its two status bytes.
		/// </summary>
		public byte[] Transmit(byte[] apdu)
		{
			lock (_Lock)
			{
				if (apdu.Length < 4 || (apdu.Length > 5 && apdu.Length < 5 + apdu[4]))
				{
					return Status(0x6A, 0x80);
				}
				byte[] data = apdu.Length > 5 ? apdu.Skip(5).Take(apdu[4]).ToArray() : new byte[0];
				byte instruction = apdu[1];
				if (instruction == 0xA4)
				{
					return Select(data);
				}
				if (_Selected == _OTPApplet && instruction == 0x01 && apdu[2] == 0x10)
				{
					return new byte[] { (byte)(_Serial >> 24), (byte)(_Serial >> 16), (byte)(_Serial >> 8), (byte)_Serial, 0x90, 0x00 };
				}
				if (_Selected == _OATHApplet && instruction == 0xA1)
				{
					return List();
				}
				if (_Selected == _OATHApplet && instruction == 0xA2)
				{
					return Calculate(data);
				}
				return Status(0x6D, 0x00);
			}
		}

		/// <summary>
		/// SELECT by application identifier.
		/// </summary>
		private byte[] Select(byte[] aid)
		{
			_Selected = new byte[][] { _OATHApplet, _OTPApplet }.FirstOrDefault(applet => applet.SequenceEqual(aid));
			return _Selected == null ? Status(0x6A, 0x82) : Status(0x90, 0x00);
		}

		/// <summary>
		/// LIST: one TLV 72 a credential, holding its type/algorithm byte and its name.
		/// </summary>
		private byte[] List()
		{
			List<byte> response = new List<byte>();
			foreach (KeyValuePair<string, byte[]> credential in _Credentials)
			{
				byte[] name = Encoding.UTF8.GetBytes(credential.Key);
				response.Add(0x72);
				response.Add((byte)(name.Length + 1));
				response.Add(TOTP_HMACSHA256);
				response.AddRange(name);
			}
			return response.Concat(Status(0x90, 0x00)).ToArray();
		}

		/// <summary>
		/// CALCULATE: TLV 71 the name, TLV 74 the challenge; answers TLV 75, the digits and the full HMAC.
		/// </summary>
		private byte[] Calculate(byte[] data)
		{
			Dictionary<byte, byte[]> fields = new Dictionary<byte, byte[]>();
			for (int i = 0; i < data.Length; i += 2 + data[i + 1])
			{
				if (i + 2 > data.Length || i + 2 + data[i + 1] > data.Length)
				{
					return Status(0x6A, 0x80);
				}
				fields[data[i]] = data.Skip(i + 2).Take(data[i + 1]).ToArray();
			}
			byte[] name, challenge;
			if (!fields.TryGetValue(0x71, out name) || !fields.TryGetValue(0x74, out challenge) || name.Length > MAX_LENGTH || challenge.Length > MAX_LENGTH)
			{
				return Status(0x6A, 0x80);
			}
			string credentialName = Encoding.UTF8.GetString(name);
			KeyValuePair<string, byte[]> credential = _Credentials.FirstOrDefault(item => item.Key == credentialName);
			if (credential.Key == null)
			{
				return Status(0x69, 0x84);
			}
			byte[] hmac = HMACSHA256.HashData(credential.Value, challenge);
			return new byte[] { 0x75, (byte)(hmac.Length + 1), DIGITS }.Concat(hmac).Concat(Status(0x90, 0x00)).ToArray();
		}

		/// <summary>
		/// A response of the status word alone.
		/// </summary>
		private static byte[] Status(byte sw1, byte sw2)
		{
			return new byte[] { sw1, sw2 };
		}
	}
}
