using System.Linq;
using System.Security.Cryptography;
using System.Threading;

using Windows.Devices.SmartCards;
using Windows.Security.Authentication.Identity.Provider;

using Sydevex.Microsoft.WindowsHello.Authentication.Example;
using Stubs;
using Xunit;

// The tests share the stand-ins' state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sydevex.Microsoft.WindowsHello.Authentication.Tests
{
	/// <summary>
	/// Sign-ins through AuthenticationTask, joined as the example joins it; each ends with Run returned.
	/// </summary>
	public sealed class SignInTests
	{
		private const SecondaryAuthenticationFactorFinishAuthenticationStatus COMPLETED = SecondaryAuthenticationFactorFinishAuthenticationStatus.Completed;

		public SignInTests()
		{
			SmartCardReader.Reset();
			SecondaryAuthenticationFactorRegistration.Reset();
			SecondaryAuthenticationFactorAuthentication.Reset();
		}

		/// <summary>
		/// Two keys plugged in, the first holding no credential for this machine: the second signs in.
		/// </summary>
		[Fact]
		public void SignsInWithTheKeyHoldingThisMachinesCredentials()
		{
			YubiKey otherMachines = new YubiKey(1111);
			otherMachines.PutCredential("_hidden:WHello:1111:zzzzzzzzDeviceKey", RandomNumberGenerator.GetBytes(32));
			SmartCardReader.PlugIn("Sydevex Yubikey (0001) 0", otherMachines);
			SmartCardReader.PlugIn("Sydevex Yubikey (0002) 0", SignIn.CompanionKey(2222));

			SignIn signIn = new SignIn();
			signIn.Start();
			Assert.Equal(COMPLETED, SignIn.WaitForOutcome());
			Assert.True(signIn.Stop());
		}

		/// <summary>
		/// With no key in at the start, the task keeps scanning until the key is plugged in.
		/// </summary>
		[Fact]
		public void SignsInWithAKeyPluggedInLate()
		{
			YubiKey key = SignIn.CompanionKey(3333);
			SignIn signIn = new SignIn();
			signIn.Start();
			Thread.Sleep(1200);
			Assert.Empty(SecondaryAuthenticationFactorAuthentication.FinishOutcomes);

			SmartCardReader.PlugIn("Sydevex Yubikey (0001) 0", key);
			Assert.Equal(COMPLETED, SignIn.WaitForOutcome());
			Assert.True(signIn.Stop());
		}

		/// <summary>
		/// A start refused by policy is shown and aborted; once the policy allows it, the sign-in completes.
		/// </summary>
		[Fact]
		public void RetriesAStartRefusedByPolicy()
		{
			SecondaryAuthenticationFactorAuthentication.DisabledByPolicy = true;
			SmartCardReader.PlugIn("Sydevex Yubikey (0001) 0", SignIn.CompanionKey(4444));
			SignIn signIn = new SignIn();
			signIn.Start();
			SignIn.WaitFor(() => SecondaryAuthenticationFactorAuthentication.Notifications.Contains(SecondaryAuthenticationFactorAuthenticationMessage.DisabledByPolicy)
				&& SecondaryAuthenticationFactorAuthentication.Aborts.Count > 0, "the refused start to be aborted");
			Assert.Empty(SecondaryAuthenticationFactorAuthentication.FinishOutcomes);

			SecondaryAuthenticationFactorAuthentication.DisabledByPolicy = false;
			Assert.Equal(COMPLETED, SignIn.WaitForOutcome());
			Assert.True(signIn.Stop());
		}

		/// <summary>
		/// With no companion device registered for the user, UnauthorizedUser is shown until a key is
		/// registered and plugged in; then it signs in.
		/// </summary>
		[Fact]
		public void ShowsUnauthorizedUserUntilAKeyIsRegistered()
		{
			SignIn signIn = new SignIn();
			signIn.Start();
			SignIn.WaitFor(() => SecondaryAuthenticationFactorAuthentication.Notifications.Contains(SecondaryAuthenticationFactorAuthenticationMessage.UnauthorizedUser), "UnauthorizedUser");

			SmartCardReader.PlugIn("Sydevex Yubikey (0001) 0", SignIn.CompanionKey(5555));
			Assert.Equal(COMPLETED, SignIn.WaitForOutcome());
			Assert.True(signIn.Stop());
		}

		/// <summary>
		/// A registered key missing its AuthKey credential: each started authentication is aborted.
		/// Holding a wrong one: Windows refuses the HMACs. Either way three tries count, then the task
		/// waits before trying again, and signs in once the key holds the right credential.
		/// </summary>
		[Fact]
		public void RetriesAKeyMissingItsAuthKeyOrHoldingAWrongOne()
		{
			string deviceId = SignIn.DeviceIdFor(6666);
			byte[] deviceKey = RandomNumberGenerator.GetBytes(32);
			byte[] authenticationKey = RandomNumberGenerator.GetBytes(32);
			SecondaryAuthenticationFactorRegistration.RegisterDevice(deviceId, "YubiKey 6666", deviceKey, authenticationKey);
			YubiKey key = new YubiKey(6666);
			key.PutCredential(deviceId + "DeviceKey", deviceKey);
			SmartCardReader.PlugIn("Sydevex Yubikey (0001) 0", key);
			SignIn signIn = new SignIn();
			signIn.Start();

			SignIn.WaitFor(() => SecondaryAuthenticationFactorAuthentication.Aborts.Count >= 3, "three aborts");
			Thread.Sleep(100);
			Assert.Equal(3, SecondaryAuthenticationFactorAuthentication.Aborts.Count);
			Assert.Empty(SecondaryAuthenticationFactorAuthentication.FinishOutcomes);

			key.PutCredential(deviceId + "AuthKey", RandomNumberGenerator.GetBytes(32));
			SignIn.WaitFor(() => SecondaryAuthenticationFactorAuthentication.FinishOutcomes.Count >= 3, "three refused finishes");
			Thread.Sleep(100);
			Assert.Equal(3, SecondaryAuthenticationFactorAuthentication.FinishOutcomes.Count(outcome => outcome == SecondaryAuthenticationFactorFinishAuthenticationStatus.Failed));

			key.PutCredential(deviceId + "AuthKey", authenticationKey);
			SignIn.WaitFor(() => SecondaryAuthenticationFactorAuthentication.FinishOutcomes.Contains(COMPLETED), "the sign-in to complete");
			Assert.True(signIn.Stop());
		}

		/// <summary>
		/// getAppVersion gives the version set in the build file.
		/// </summary>
		[Fact]
		public void AppVersionIsTheBuildsVersion()
		{
			Assert.Equal("Version 1.0.1", AuthenticationTask.getAppVersion());
		}
	}
}
