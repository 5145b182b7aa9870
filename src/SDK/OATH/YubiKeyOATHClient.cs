using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Windows.Devices.Enumeration;
using Windows.Devices.SmartCards;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

using Sydevex.Microsoft.SDK.OATH.Responses;

namespace Sydevex.Microsoft.SDK.OATH
{
	/// <summary>
	/// Client of a YubiKey's OATH applet. Each call connects to the card in the device's reader,
	/// selects the applet and exchanges APDUs (CLA 00, short form).
	/// </summary>
	public sealed class YubiKeyOATHClient
	{
		private static readonly byte[] _OATHApplet = { 0xA0, 0x00, 0x00, 0x05, 0x27, 0x21, 0x01 };
		private static readonly byte[] _OTPApplet = { 0xA0, 0x00, 0x00, 0x05, 0x27, 0x20, 0x01 };
		private const byte TAG_NAME = 0x71;
		private const byte TAG_NAME_LIST = 0x72;
		private const byte TAG_CHALLENGE = 0x74;

		private readonly DeviceInformation _Device;

		public YubiKeyOATHClient(DeviceInformation device)
		{
			_Device = device;
		}

		/// <summary>
		/// The key's serial number, read from the OTP applet; throws when the key refuses.
		/// </summary>
		public async Task<uint> SerialNumber()
		{
			byte[] response = await Exchange(_OTPApplet, new byte[] { 0x00, 0x01, 0x10, 0x00 });
			EnsureSuccess(response, "Reading the serial number");
			return BinaryPrimitives.ReadUInt32BigEndian(response);
		}

		/// <summary>
		/// The credentials on the key; throws when the key refuses.
		/// </summary>
		public async Task<Response_List> List()
		{
			byte[] response = await Exchange(_OATHApplet, new byte[] { 0x00, 0xA1, 0x00, 0x00 });
			EnsureSuccess(response, "Listing the credentials");

			// One TLV a credential: the type/algorithm byte, then the name.
			List<YubiKeyOATHCredential> credentials = new List<YubiKeyOATHCredential>();
			for (int i = 0; i < response.Length - 2; i += 2 + response[i + 1])
			{
				if (response[i] == TAG_NAME_LIST)
				{
					credentials.Add(new YubiKeyOATHCredential { KeyID = Encoding.UTF8.GetString(response, i + 3, response[i + 1] - 1) });
				}
			}
			return new Response_List { OATHCredentials = credentials };
		}

		/// <summary>
		/// The full HMAC of the challenge under the named credential, or the key's error in
		/// inError and StatusMessage.
		/// </summary>
		public async Task<Response_Calculate> Calculate(string name, byte[] challenge)
		{
			byte[] nameBytes = Encoding.UTF8.GetBytes(name);
			byte[] data = new byte[] { TAG_NAME, (byte)nameBytes.Length }.Concat(nameBytes)
				.Concat(new byte[] { TAG_CHALLENGE, (byte)challenge.Length }).Concat(challenge).ToArray();
			byte[] command = new byte[] { 0x00, 0xA2, 0x00, 0x00, (byte)data.Length }.Concat(data).ToArray();

			byte[] response = await Exchange(_OATHApplet, command);
			if (!IsSuccess(response))
			{
				return new Response_Calculate { inError = true, StatusMessage = StatusMessage(response) };
			}

			// TLV 75: one digits byte, then the full HMAC.
			byte[] hmac = response.Skip(3).Take(response[1] - 1).ToArray();
			return new Response_Calculate { ChallengeResponse = new ChallengeResponse { Response = hmac } };
		}

		/// <summary>
		/// Connects to the card, selects the applet and sends the command. Returns the command's
		/// response with its status word, or the SELECT's when that failed.
		/// </summary>
		private async Task<byte[]> Exchange(byte[] applet, byte[] command)
		{
			SmartCardReader reader = await SmartCardReader.FromIdAsync(_Device.Id);
			IReadOnlyList<SmartCard> cards = await reader.FindAllCardsAsync();
			using (SmartCardConnection connection = await cards[0].ConnectAsync())
			{
				byte[] select = new byte[] { 0x00, 0xA4, 0x04, 0x00, (byte)applet.Length }.Concat(applet).ToArray();
				byte[] selected = await Transmit(connection, select);
				if (!IsSuccess(selected))
				{
					return selected;
				}
				return await Transmit(connection, command);
			}
		}

		/// <summary>
		/// Sends one APDU and returns the response.
		/// </summary>
		private static async Task<byte[]> Transmit(SmartCardConnection connection, byte[] apdu)
		{
			IBuffer response = await connection.TransmitAsync(CryptographicBuffer.CreateFromByteArray(apdu));
			byte[] bytes;
			CryptographicBuffer.CopyToByteArray(response, out bytes);
			return bytes;
		}

		/// <summary>
		/// Whether the response ends in the status word 90 00.
		/// </summary>
		private static bool IsSuccess(byte[] response)
		{
			return response.Length >= 2 && response[response.Length - 2] == 0x90 && response[response.Length - 1] == 0x00;
		}

		/// <summary>
		/// Throws when the response does not end in 90 00.
		/// </summary>
		private static void EnsureSuccess(byte[] response, string operation)
		{
			if (!IsSuccess(response))
			{
				throw new InvalidOperationException(string.Format("{0} failed: {1}", operation, StatusMessage(response)));
			}
		}

		/// <summary>
		/// The status word of the response and what it means.
		/// </summary>
		private static string StatusMessage(byte[] response)
		{
			int statusWord = response.Length >= 2 ? response[response.Length - 2] << 8 | response[response.Length - 1] : 0;
			string meaning;
			switch (statusWord)
			{
				case 0x6984: meaning = "no such credential"; break;
				case 0x6A80: meaning = "wrong data"; break;
				case 0x6D00: meaning = "unknown instruction"; break;
				case 0x6A82: meaning = "applet not found"; break;
				default: meaning = "unexpected status"; break;
			}
			return string.Format("status {0:X4}, {1}", statusWord, meaning);
		}
	}
}
