using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

using Windows.Devices.Enumeration;
using Windows.Devices.SmartCards;
using Windows.Foundation.Diagnostics;

using Sydevex.Microsoft.SDK;
using Sydevex.Microsoft.SDK.OATH;
using Sydevex.Microsoft.SDK.OATH.Responses;
using Stubs;
using Xunit;

namespace Sydevex.Microsoft.WindowsHello.Authentication.Tests
{
	public sealed class SDKTests
	{
		public SDKTests()
		{
			// xUnit builds a new instance for each test, so this clears keys plugged in by an
			// earlier test.
			SmartCardReader.Reset();
		}

		/// <summary>
		/// The client reads the serial number, lists the credentials and calculates the HMAC of a
		/// challenge on the key; a name the key lacks comes back in error.
		/// </summary>
		[Fact]
		public async Task OATHClientListsAndCalculatesOnTheKey()
		{
			byte[] secret = RandomNumberGenerator.GetBytes(32);
			YubiKey key = new YubiKey(0x01020304);
			key.PutCredential("first", RandomNumberGenerator.GetBytes(32));
			key.PutCredential("second", secret);
			SmartCardReader.PlugIn("Sydevex Yubikey (0001) 0", key);
			// Single also asserts that exactly one reader, the one just plugged in, is found.
			DeviceInformation device = (await DeviceInformation.FindAllAsync(SmartCardReader.GetDeviceSelector())).Single();
			YubiKeyOATHClient client = new YubiKeyOATHClient(device);

			Assert.Equal(0x01020304u, await client.SerialNumber());
			Assert.Equal(new[] { "first", "second" }, (await client.List()).OATHCredentials.Select(credential => credential.KeyID));

			byte[] challenge = RandomNumberGenerator.GetBytes(64);
			Response_Calculate calculated = await client.Calculate("second", challenge);
			Assert.False(calculated.inError);
			Assert.Equal(HMACSHA256.HashData(secret, challenge), calculated.ChallengeResponse.Response);

			Response_Calculate missing = await client.Calculate("third", challenge);
			Assert.True(missing.inError);
			Assert.Contains("6984", missing.StatusMessage);
		}

		/// <summary>
		/// StartLogging, LogMessage and PrepareToSuspendAsync leave the message in the logger's file.
		/// </summary>
		[Fact]
		public async Task FileLoggerLeavesTheMessageInItsFile()
		{
			// The Guid keeps lines from earlier runs from matching.
			string message = "Logged " + Guid.NewGuid();
			SydevexFileLogger logger = SydevexFileLogger.GetInstance("SDKTests");
			logger.StartLogging();
			logger.LogMessage(message, LoggingLevel.Verbose);
			await logger.PrepareToSuspendAsync();

			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SDKTests.log");
			// FileShare.ReadWrite lets the read succeed while the logger may still hold the file
			// open for writing.
			using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				Assert.Contains(message, reader.ReadToEnd());
			}
		}
	}
}
