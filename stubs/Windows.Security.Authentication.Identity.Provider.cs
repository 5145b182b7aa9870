// Stand-in for Windows Hello's companion-device framework: a registry of companion devices that
// the host's part fills, the authentication stages that it raises, the notifications shown and the
// check of the device's and session's HMACs. Not the real Windows API; the state it keeps for the
// host to read is cleared by Reset.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace Windows.Security.Authentication.Identity.Provider
{
	public enum SecondaryAuthenticationFactorDeviceFindScope
	{
		User,
		AllUsers,
	}

	public enum SecondaryAuthenticationFactorAuthenticationStage
	{
		NotStarted = 0,
		WaitingForUserConfirmation = 1,
		CollectingCredential = 2,
		SuspendingAuthentication = 3,
		CredentialCollected = 4,
		CredentialAuthenticated = 5,
		StoppingAuthentication = 6,
		ReadyForLock = 7,
	}

	public enum SecondaryAuthenticationFactorAuthenticationMessage
	{
		Invalid,
		LookingForDevice,
		DisabledByPolicy,
		UnauthorizedUser,
		TryAgain,
	}

	public enum SecondaryAuthenticationFactorAuthenticationStatus
	{
		Failed,
		Started,
		UnknownDevice,
		DisabledByPolicy,
		InvalidAuthenticationStage,
	}

	public enum SecondaryAuthenticationFactorFinishAuthenticationStatus
	{
		Failed,
		Completed,
		NonceExpired,
	}

	public sealed class SecondaryAuthenticationFactorInfo
	{
		internal SecondaryAuthenticationFactorInfo(string deviceId, string deviceFriendlyName, byte[] deviceKey, byte[] authenticationKey)
		{
			DeviceId = deviceId;
			DeviceFriendlyName = deviceFriendlyName;
			DeviceKey = deviceKey;
			AuthenticationKey = authenticationKey;
		}

		public string DeviceId { get; }

		public string DeviceFriendlyName { get; }

		internal byte[] DeviceKey { get; }

		internal byte[] AuthenticationKey { get; }
	}

	public static class SecondaryAuthenticationFactorRegistration
	{
		private static readonly List<SecondaryAuthenticationFactorInfo> _Devices = new List<SecondaryAuthenticationFactorInfo>();

		/// <summary>
		/// The host's part: registers a companion device for the user with its two keys.
		/// </summary>
		public static void RegisterDevice(string deviceId, string deviceFriendlyName, byte[] deviceKey, byte[] authenticationKey)
		{
			lock (_Devices)
			{
				_Devices.Add(new SecondaryAuthenticationFactorInfo(deviceId, deviceFriendlyName, deviceKey, authenticationKey));
			}
		}

		/// <summary>
		/// The registered companion devices. This stand-in has one user, so both scopes list the same.
		/// </summary>
		public static Task<IReadOnlyList<SecondaryAuthenticationFactorInfo>> FindAllRegisteredDeviceInfoAsync(SecondaryAuthenticationFactorDeviceFindScope scope)
		{
			lock (_Devices)
			{
				return Task.FromResult<IReadOnlyList<SecondaryAuthenticationFactorInfo>>(_Devices.ToArray());
			}
		}

		/// <summary>
		/// The registration with this device id, or null.
		/// </summary>
		internal static SecondaryAuthenticationFactorInfo Find(string deviceId)
		{
			lock (_Devices)
			{
				return _Devices.FirstOrDefault(device => device.DeviceId == deviceId);
			}
		}

		/// <summary>
		/// Removes every registration.
		/// </summary>
		public static void Reset()
		{
			lock (_Devices)
			{
				_Devices.Clear();
			}
		}
	}

	public sealed class SecondaryAuthenticationFactorAuthenticationStageInfo
	{
		internal SecondaryAuthenticationFactorAuthenticationStageInfo(SecondaryAuthenticationFactorAuthenticationStage stage)
		{
			Stage = stage;
		}

		public SecondaryAuthenticationFactorAuthenticationStage Stage { get; }
	}

	public sealed class SecondaryAuthenticationFactorAuthenticationStageChangedEventArgs : EventArgs
	{
		internal SecondaryAuthenticationFactorAuthenticationStageChangedEventArgs(SecondaryAuthenticationFactorAuthenticationStage stage)
		{
			StageInfo = new SecondaryAuthenticationFactorAuthenticationStageInfo(stage);
		}

		public SecondaryAuthenticationFactorAuthenticationStageInfo StageInfo { get; }
	}

	public sealed class SecondaryAuthenticationFactorAuthenticationResult
	{
		internal SecondaryAuthenticationFactorAuthenticationResult(SecondaryAuthenticationFactorAuthenticationStatus status, SecondaryAuthenticationFactorAuthentication authentication)
		{
			Status = status;
			Authentication = authentication;
		}

		public SecondaryAuthenticationFactorAuthenticationStatus Status { get; }

		/// <summary>
		/// Set whatever the status, so that a start that was refused can still be aborted.
		/// </summary>
		public SecondaryAuthenticationFactorAuthentication Authentication { get; }
	}

	public sealed class SecondaryAuthenticationFactorAuthentication
	{
		private static readonly object _Lock = new object();
		private static readonly List<SecondaryAuthenticationFactorAuthenticationMessage> _Notifications = new List<SecondaryAuthenticationFactorAuthenticationMessage>();
		private static readonly List<SecondaryAuthenticationFactorFinishAuthenticationStatus> _FinishOutcomes = new List<SecondaryAuthenticationFactorFinishAuthenticationStatus>();
		private static readonly List<string> _Aborts = new List<string>();
		private static volatile bool _DisabledByPolicy;

		private readonly SecondaryAuthenticationFactorInfo _Device;

		private SecondaryAuthenticationFactorAuthentication(SecondaryAuthenticationFactorInfo device)
		{
			_Device = device;
			DeviceNonce = CryptographicBuffer.GenerateRandom(32);
			SessionNonce = CryptographicBuffer.GenerateRandom(32);
		}

		public static event EventHandler<SecondaryAuthenticationFactorAuthenticationStageChangedEventArgs> AuthenticationStageChanged;

		/// <summary>
		/// The policy switch: while it is on, no authentication starts.
		/// </summary>
		public static bool DisabledByPolicy
		{
			get { return _DisabledByPolicy; }
			set { _DisabledByPolicy = value; }
		}

		/// <summary>
		/// The notifications shown so far, oldest first.
		/// </summary>
		public static IReadOnlyList<SecondaryAuthenticationFactorAuthenticationMessage> Notifications
		{
			get { lock (_Lock) { return _Notifications.ToArray(); } }
		}

		/// <summary>
		/// The outcome of every FinishAuthenticationAsync so far, oldest first.
		/// </summary>
		public static IReadOnlyList<SecondaryAuthenticationFactorFinishAuthenticationStatus> FinishOutcomes
		{
			get { lock (_Lock) { return _FinishOutcomes.ToArray(); } }
		}

		/// <summary>
		/// The message of every AbortAuthenticationAsync so far, oldest first.
		/// </summary>
		public static IReadOnlyList<string> Aborts
		{
			get { lock (_Lock) { return _Aborts.ToArray(); } }
		}

		public IBuffer DeviceNonce { get; }

		public IBuffer SessionNonce { get; }

		/// <summary>
		/// The host's part: raises a stage on a thread of its own, with no synchronization context, as
		/// Windows does, and waits for the handlers to return; returns whether a handler was subscribed.
		/// </summary>
		public static bool RaiseAuthenticationStageChanged(SecondaryAuthenticationFactorAuthenticationStage stage)
		{
			EventHandler<SecondaryAuthenticationFactorAuthenticationStageChangedEventArgs> handler = AuthenticationStageChanged;
			if (handler == null)
			{
				return false;
			}
			Thread raising = new Thread(() => handler(null, new SecondaryAuthenticationFactorAuthenticationStageChangedEventArgs(stage)));
			raising.Start();
			raising.Join();
			return true;
		}

		/// <summary>
		/// Shows the message on the console and keeps it for the host to read.
		/// </summary>
		public static Task ShowNotificationMessageAsync(string deviceName, SecondaryAuthenticationFactorAuthenticationMessage message)
		{
			Console.WriteLine("Windows Hello ({0}): {1}", deviceName, message);
			lock (_Lock)
			{
				_Notifications.Add(message);
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Starts an authentication with the registered device, with fresh device and session nonces.
		/// </summary>
		public static Task<SecondaryAuthenticationFactorAuthenticationResult> StartAuthenticationAsync(string deviceId, IBuffer serviceAuthenticationNonce)
		{
			SecondaryAuthenticationFactorInfo device = SecondaryAuthenticationFactorRegistration.Find(deviceId);
			SecondaryAuthenticationFactorAuthenticationStatus status = SecondaryAuthenticationFactorAuthenticationStatus.Started;
			if (device == null)
			{
				status = SecondaryAuthenticationFactorAuthenticationStatus.UnknownDevice;
			}
			else if (DisabledByPolicy)
			{
				status = SecondaryAuthenticationFactorAuthenticationStatus.DisabledByPolicy;
			}
			return Task.FromResult(new SecondaryAuthenticationFactorAuthenticationResult(status, new SecondaryAuthenticationFactorAuthentication(device)));
		}

		/// <summary>
		/// Completed only when deviceHmac is HMAC-SHA256(device key, DeviceNonce) and sessionHmac is
		/// HMAC-SHA256(authentication key, deviceHmac followed by SessionNonce); the outcome is kept.
		/// </summary>
		public Task<SecondaryAuthenticationFactorFinishAuthenticationStatus> FinishAuthenticationAsync(IBuffer deviceHmac, IBuffer sessionHmac)
		{
			byte[] deviceNonce, sessionNonce, deviceAnswer, sessionAnswer;
			CryptographicBuffer.CopyToByteArray(DeviceNonce, out deviceNonce);
			CryptographicBuffer.CopyToByteArray(SessionNonce, out sessionNonce);
			CryptographicBuffer.CopyToByteArray(deviceHmac, out deviceAnswer);
			CryptographicBuffer.CopyToByteArray(sessionHmac, out sessionAnswer);

			byte[] expectedDevice = HMACSHA256.HashData(_Device.DeviceKey, deviceNonce);
			byte[] expectedSession = HMACSHA256.HashData(_Device.AuthenticationKey, expectedDevice.Concat(sessionNonce).ToArray());
			SecondaryAuthenticationFactorFinishAuthenticationStatus outcome = SecondaryAuthenticationFactorFinishAuthenticationStatus.Failed;
			if (CryptographicOperations.FixedTimeEquals(deviceAnswer, expectedDevice) && CryptographicOperations.FixedTimeEquals(sessionAnswer, expectedSession))
			{
				outcome = SecondaryAuthenticationFactorFinishAuthenticationStatus.Completed;
			}
			lock (_Lock)
			{
				_FinishOutcomes.Add(outcome);
			}
			return Task.FromResult(outcome);
		}

		/// <summary>
		/// Records the abort with its message.
		/// </summary>
		public Task AbortAuthenticationAsync(string errorLogMessage)
		{
			lock (_Lock)
			{
				_Aborts.Add(errorLogMessage);
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Clears the notifications, outcomes and aborts, turns the policy switch off and drops the
		/// stage handlers.
		/// </summary>
		public static void Reset()
		{
			lock (_Lock)
			{
				_Notifications.Clear();
				_FinishOutcomes.Clear();
				_Aborts.Clear();
			}
			DisabledByPolicy = false;
			AuthenticationStageChanged = null;
		}
	}
}
