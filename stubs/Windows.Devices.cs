// Stand-in for Windows: device enumeration and the smart-card readers plugged into this machine,
// each holding a stand-in YubiKey that the host's part plugs in. Not the real Windows API.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Windows.Devices.SmartCards;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

using Stubs;

namespace Windows.Devices.Enumeration
{
	public sealed class DeviceInformation
	{
		internal DeviceInformation(string id, string name)
		{
			Id = id;
			Name = name;
		}

		public string Id { get; }

		public string Name { get; }

		/// <summary>
		/// The devices that the selector names: with the smart-card reader selector, the readers plugged in.
		/// </summary>
		public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter)
		{
			List<DeviceInformation> found = new List<DeviceInformation>();
			if (aqsFilter == SmartCardReader.GetDeviceSelector())
			{
				foreach (SmartCardReader reader in SmartCardReader.PluggedIn())
				{
					found.Add(new DeviceInformation(reader.DeviceId, reader.Name));
				}
			}
			return Task.FromResult<IReadOnlyList<DeviceInformation>>(found);
		}
	}
}

// Named by a using of AuthenticationTask; none of its types is used.
namespace Windows.Devices.Input
{
}

namespace Windows.Devices.SmartCards
{
	public sealed class SmartCardReader
	{
		private static readonly List<SmartCardReader> _Readers = new List<SmartCardReader>();

		private readonly YubiKey _Card;

		private SmartCardReader(string name, YubiKey card)
		{
			DeviceId = "SmartCardReader#" + Guid.NewGuid().ToString("N");
			Name = name;
			_Card = card;
		}

		public string DeviceId { get; }

		public string Name { get; }

		/// <summary>
		/// The selector that lists the smart-card readers.
		/// </summary>
		public static string GetDeviceSelector()
		{
			return "System.Devices.InterfaceClass:=SmartCardReader";
		}

		/// <summary>
		/// The host's part: plugs the key in, as a reader of this name holding it.
		/// </summary>
		public static void PlugIn(string name, YubiKey card)
		{
			lock (_Readers)
			{
				_Readers.Add(new SmartCardReader(name, card));
			}
		}

		/// <summary>
		/// The readers plugged in, in the order they were.
		/// </summary>
		internal static SmartCardReader[] PluggedIn()
		{
			lock (_Readers)
			{
				return _Readers.ToArray();
			}
		}

		/// <summary>
		/// Unplugs every reader.
		/// </summary>
		public static void Reset()
		{
			lock (_Readers)
			{
				_Readers.Clear();
			}
		}

		/// <summary>
		/// The reader with this device id, or null when it is not plugged in.
		/// </summary>
		public static Task<SmartCardReader> FromIdAsync(string deviceId)
		{
			return Task.FromResult(PluggedIn().FirstOrDefault(reader => reader.DeviceId == deviceId));
		}

		/// <summary>
		/// The card in this reader.
		/// </summary>
		public Task<IReadOnlyList<SmartCard>> FindAllCardsAsync()
		{
			return Task.FromResult<IReadOnlyList<SmartCard>>(new SmartCard[] { new SmartCard(_Card) });
		}
	}

	public sealed class SmartCard
	{
		private readonly YubiKey _Card;

		internal SmartCard(YubiKey card)
		{
			_Card = card;
		}

		/// <summary>
		/// Opens a connection to exchange APDUs with the card.
		/// </summary>
		public Task<SmartCardConnection> ConnectAsync()
		{
			return Task.FromResult(new SmartCardConnection(_Card));
		}
	}

	public sealed class SmartCardConnection : IDisposable
	{
		private readonly YubiKey _Card;

		internal SmartCardConnection(YubiKey card)
		{
			_Card = card;
		}

		/// <summary>
		/// Sends one command APDU and returns the card's response, status word included.
		/// </summary>
		public Task<IBuffer> TransmitAsync(IBuffer command)
		{
			byte[] apdu;
			CryptographicBuffer.CopyToByteArray(command, out apdu);
			return Task.FromResult(CryptographicBuffer.CreateFromByteArray(_Card.Transmit(apdu)));
		}

		/// <summary>
		/// Closes the connection; the stand-in holds nothing open.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
