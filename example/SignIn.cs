using System;
using System.Security.Cryptography;
using System.Threading;

using Windows.ApplicationModel.Background;
using Windows.Security.Authentication.Identity.Provider;
using Windows.Security.ExchangeActiveSyncProvisioning;

using Stubs;

namespace Sydevex.Microsoft.WindowsHello.Authentication.Example
{
	/// <summary>
	/// Windows' part of one sign-in with the companion device: runs AuthenticationTask as Windows
	/// does, with the stand-ins of stubs/.
	/// </summary>
	public sealed class SignIn
	{
		private static readonly TimeSpan _Timeout = TimeSpan.FromSeconds(30);

		private readonly AuthenticationTask _Task = new AuthenticationTask();
		private Thread _RunThread;

		public BackgroundTaskInstance Instance { get; } = new BackgroundTaskInstance("AuthenticationTask");

		/// <summary>
		/// The DeviceId that the task looks for on a key with this serial number: the serial and the
		/// last 8 hex digits of this machine's identifier.
		/// </summary>
		public static string DeviceIdFor(uint serial)
		{
			string machineId = new EasClientDeviceInformation().Id.ToString("N");
			return "_hidden:WHello:" + serial + ":" + machineId.Substring(24);
		}

		/// <summary>
		/// A key holding this machine's two credentials with fresh secrets; registers its DeviceId
		/// for the user with the same secrets.
		/// </summary>
		public static YubiKey CompanionKey(uint serial)
		{
			string deviceId = DeviceIdFor(serial);
			byte[] deviceKey = RandomNumberGenerator.GetBytes(32);
			byte[] authenticationKey = RandomNumberGenerator.GetBytes(32);
			YubiKey key = new YubiKey(serial);
			key.PutCredential(deviceId + "DeviceKey", deviceKey);
			key.PutCredential(deviceId + "AuthKey", authenticationKey);
			SecondaryAuthenticationFactorRegistration.RegisterDevice(deviceId, "YubiKey " + serial, deviceKey, authenticationKey);
			return key;
		}

		/// <summary>
		/// Calls Run on a thread of its own and raises CollectingCredential once Run has subscribed.
		/// </summary>
		public void Start()
		{
			_RunThread = new Thread(() => _Task.Run(Instance)) { IsBackground = true };
			_RunThread.Start();
			WaitFor(() => SecondaryAuthenticationFactorAuthentication.RaiseAuthenticationStageChanged(SecondaryAuthenticationFactorAuthenticationStage.CollectingCredential), "Run to subscribe");
		}

		/// <summary>
		/// Waits for the first outcome of FinishAuthenticationAsync.
		/// </summary>
		public static SecondaryAuthenticationFactorFinishAuthenticationStatus WaitForOutcome()
		{
			WaitFor(() => SecondaryAuthenticationFactorAuthentication.FinishOutcomes.Count > 0, "FinishAuthenticationAsync");
			return SecondaryAuthenticationFactorAuthentication.FinishOutcomes[0];
		}

		/// <summary>
		/// Raises StoppingAuthentication, waits for Run to return and disposes the task; returns
		/// whether the deferral was completed.
		/// </summary>
		public bool Stop()
		{
			SecondaryAuthenticationFactorAuthentication.RaiseAuthenticationStageChanged(SecondaryAuthenticationFactorAuthenticationStage.StoppingAuthentication);
			if (!_RunThread.Join(_Timeout))
			{
				throw new TimeoutException("Run did not return");
			}
			_Task.Dispose();
			return Instance.Deferral.IsCompleted;
		}

		/// <summary>
		/// Waits until the condition holds; throws when it does not in time.
		/// </summary>
		public static void WaitFor(Func<bool> condition, string what)
		{
			if (!SpinWait.SpinUntil(condition, _Timeout))
			{
				throw new TimeoutException("Timed out waiting for " + what);
			}
		}
	}
}
