using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Windows.ApplicationModel;
using Windows.ApplicationModel.Background;
using Windows.Data.Xml.Dom;
using Windows.Devices.Enumeration;
using Windows.Devices.Input;
using Windows.Devices.SmartCards;
using Windows.Foundation.Diagnostics;
using Windows.Security.Authentication.Identity.Provider;
using Windows.Security.Credentials;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Notifications;

using Sydevex.Microsoft.SDK;
using Sydevex.Microsoft.SDK.OATH;
using Sydevex.Microsoft.SDK.OATH.Responses;

namespace Sydevex.Microsoft.WindowsHello.Authentication
{
	public sealed class AuthenticationTask : IBackgroundTask, IDisposable
	{
		// Global Overrides
		private static bool _Debug = false;
        private static bool _ShowToast = false;
        private static string _CurrentType = string.Empty;

        // Global Variables
		private string _MachineID = string.Empty;
		private ManualResetEvent opCompletedEvent;
		private IReadOnlyList<SecondaryAuthenticationFactorInfo> SystemAuthenticatorList;
		private IReadOnlyList<SecondaryAuthenticationFactorInfo> UserAuthenticatorList;
        private DeviceInformation _DeviceToAuthenticate;
        private string _CredentialToAuthenticate;
		private SDK.SydevexFileLogger _locallogger;
		private bool ReadytoCollectingCredential = false;
		private bool Authenticated = false;
		private const int KEYBOARDDELAY = 500;

		public AuthenticationTask() { }

		public void Run(IBackgroundTaskInstance taskInstance)
		{
			try
			{
				// Get a deferral so we can use an awaitable API to keep the
				// task running. We just have to remember to call Complete
				// on the deferral object when we are finished.
				BackgroundTaskDeferral taskInstance_Deferral = taskInstance.GetDeferral();

				_CurrentType = GetType().ToString();

				LogMessage(_CurrentType, String.Format("Starting Run: {0} Application Version: {1}", taskInstance.Task.Name, getAppVersion()));

				// Event to syncronize the termination of the operation with the system request.
				LogMessage(_CurrentType, "Setting up ManualReset Event");
				opCompletedEvent = new ManualResetEvent(false);

				// See if we can get the MachineID
				if (_MachineID == string.Empty)
				{
					LogMessage(_CurrentType, "Get Machine Specific Identifier");
					Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation deviceInformation = new Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation();

                    // Need to remove dashes
					_MachineID = deviceInformation.Id.ToString().Replace("-", string.Empty);

					LogMessage(_CurrentType, string.Format("MachineID: {0}", _MachineID));
				}

				//
				// Register the handler for stage changed events
				// 
				LogMessage(_CurrentType, "Registered Authentication Stage Changed Event");
				// Subscribed before the wait below, since all authentication work happens in this
				// handler.
				SecondaryAuthenticationFactorAuthentication.AuthenticationStageChanged += OnStageChanged;

				//
				// Check if there is a YubiKey Present before Starting Authentication
				//
				isYubiKeyPluggedIn();

				// Setup the opCompletedEvent.WaitOne() so that the task is ready for the OnCompletedEvent
				opCompletedEvent.WaitOne(); // Wait for OnStageChange to Finish
				LogMessage(_CurrentType, "opCompeletedEvent WaitOne finished");
				taskInstance_Deferral.Complete();   // This allows the Task to do what it needs to do....
				LogMessage(_CurrentType, "deferral Complete");
			}
			catch (Exception ex)
			{
				// Any failure is rethrown wrapped, so the deferral is not completed on that path.
				throw new Exception("An unexpected result occured in Run method", ex);
			}

			LogMessage(_CurrentType, "Completing Run()");

			if (_Debug)
			{
				// Flushes the file logger before the task ends; it only runs when debug logging
				// created it.
				_locallogger.PrepareToSuspendAsync().Wait();
			}
		}

		/// <summary>
		/// OnStageChanged, this is the handler for the StageChange Event
		/// 
		/// Arguments are directly from the API
		/// </summary>
		/// <param name="sender">Object</param>
		/// <param name="args">SecondaryAuthenticationFactorAuthenticationStageChangedEventArgs</param>
		private async void OnStageChanged(object sender, SecondaryAuthenticationFactorAuthenticationStageChangedEventArgs args)
		{
			try
			{
				LogMessage(_CurrentType, "Starting OnStageChanged");

				switch (args.StageInfo.Stage)
				{
					case SecondaryAuthenticationFactorAuthenticationStage.NotStarted:
						//
						//  Scenario 1: No Secondary Authentication Factors Registered,
						//      When a user has no registered SecondaryAuthFactors, Stage will really only ever be NotStarted
						//      Modern will bring up a window indicating that an authentication method needs to be selected from Accounts -> Signin Options menu
						//
						//  Scenario 2: Secondary Authentication Factors Registered, but the factor is not present
						//
						LogMessage(_CurrentType, "Stage[0] = NotStarted: No Action Defined for this stage");
						break;

					//
					// Windows waiting for the user to physically insert and touch the SecondaryAuthenticationFactor.
					// If the user does not take action on the prompt, the stage will transition to “stopping authentication”
					//
					case SecondaryAuthenticationFactorAuthenticationStage.WaitingForUserConfirmation:
						LogMessage(_CurrentType, "Stage[1] = WaitingForUserConfirmation");
						break;

					//
					// The SecondaryAuthenticationFactor has been detected, and we wait for the user to execute the 
					// authentication action like touch need to use some specific keystrokes.  In Modern mode, 
					// “Please tap on the device you selected to proceed” will be displayed.
					//
					case SecondaryAuthenticationFactorAuthenticationStage.CollectingCredential:

						LogMessage(_CurrentType, "Stage[2] = CollectingCredential");

						//
						// Takes Taken from the SDK Example - https://docs.microsoft.com/en-us/windows/uwp/security/secondary-authentication-factor-credential-provider#preparetoauthenticateasync
						//
						while (!ReadytoCollectingCredential)
						{
							try
							{
								await PreparetoAuthenticate();

								await SecondaryAuthenticationFactorAuthentication.ShowNotificationMessageAsync("your YubiKey", SecondaryAuthenticationFactorAuthenticationMessage.LookingForDevice);
							}
							catch (Exception ex)
							{
								LogMessage(_CurrentType, string.Format("Unexpected Exception Occured during Preparing to Authenticate: {0}", ex.Message));
							}
						}

						// Authenticate the user with the device that holds the authentication keys
						while (!Authenticated)
						{
							try
							{
								// _DeviceToAuthenticate and _CredentialToAuthenticate are both set
								// by the prepare step above, which must run first.
								LogMessage(_CurrentType, string.Format("Authenticate User with device: {0} and credential: {1}", _DeviceToAuthenticate.Id, _CredentialToAuthenticate));
								await Authenticate(_DeviceToAuthenticate);
							}
							catch (Exception ex)
							{
								LogMessage(_CurrentType, string.Format("Unexpected Exception Occured during Authenticate: {0}", ex.Message));
							}
						}
						LogMessage(_CurrentType, "User Authenticated, Ending Collecting Credential");
						break;

					//
					// The SecondaryAuthenticationFactor responded correctly, so we could derive a key needed to unlock Windows. 
					// Indicating if the pairing attempt succeeded or failed. 
					// If we failed to generate a key, the Windows login would be aborted.
					//
					case SecondaryAuthenticationFactorAuthenticationStage.CredentialCollected:
						LogMessage(_CurrentType, "Stage[4] = CredentialCollected: No Action Defined for this stage");
						break;

					//
					// Windows suspending the ongoing authentication, and enumerate the user credentials.
					// If we used Direct Challenge Response to authenticate the user, one may want to reset any connections 
					// so that they can be reused by the Credential Provider once the authentication repeats.
					//
					case SecondaryAuthenticationFactorAuthenticationStage.SuspendingAuthentication:
						LogMessage(_CurrentType, "Stage[3] = SuspendingAuthentication: No Action Defined for this stage");
						break;

					//
					// Windows verifying the user credentials. 
					// This may last as long as we allow credential collection to ensure most security.
					// Indicating if the pairing attempt succeeded or failed.
					// If we failed to generate a key, the Windows login would be aborted.
					//
					case SecondaryAuthenticationFactorAuthenticationStage.CredentialAuthenticated:
						LogMessage(_CurrentType, "Stage[5] = CredentialAuthenticated: No Action Defined for this stage");
						break;

					//
					// Windows halted the process, either due to failure or a successful authentication; 
					// this is our last chance to stop any operations that are in progress. 
					// Ensure that all connections/resources are properly disposed of or closed at this point.
					//
					case SecondaryAuthenticationFactorAuthenticationStage.StoppingAuthentication:

						LogMessage(_CurrentType, "Stage[6] = StoppingAuthentication - unload OnStageChanged");
						// Unsubscribing before releasing Run keeps later stage events from
						// reaching a task instance that is completing.
						SecondaryAuthenticationFactorAuthentication.AuthenticationStageChanged -= OnStageChanged;    // Unsubscribe from Stage Changed

						// Signal that the task is ready to complete, this will allow the app to complete
						opCompletedEvent.Set();      // Release Run so that it can finish

						break;

					//
					// Windows is in locked state, and we are still allowed to do things.
					//
					case SecondaryAuthenticationFactorAuthenticationStage.ReadyForLock:
						LogMessage(_CurrentType, "Stage = ReadyForLock: No Action Defined for this stage");
						break;
					// The exception thrown for an unknown stage is caught and logged just below,
					// so it never leaves the handler.
					default:
						throw new Exception("Unknown Stage");
				}
			
            }
            //
            // Catch any exceptions from the OnStateChanged thread.  This is separate from the main thread.
            //
            catch (Exception ex)
			{
				LogMessage(_CurrentType, ex.Message);
			}
			finally
			{
				LogMessage(_CurrentType, "Completing OnStageChanged()");
			}

            return;
        }

		#region Helpers

		private async Task<bool> isYubiKeyPluggedIn()
		{
			// Find all smart card readers
			var AllDevices = await DeviceInformation.FindAllAsync(SmartCardReader.GetDeviceSelector());

			//
			// Search the list for YubiKey's
			//
			LogMessage(_CurrentType, "Looking For YubiKey");
			foreach (var SmartCardDevice in AllDevices)
			{
				if (isValidYubiKey(SmartCardDevice))   // does the SmartCard match our parsing rules
				{
					LogMessage(_CurrentType, "YubiKey Found Plugged In");
					return true;
				}
			}
			
            return false;
		}

		/// <summary>
		/// PreparetoAuthenticate
		///		This function will prepare the YubiKeyAuthenticator to authenticate the user.
		///		It repeats until a YubiKey holding authentication keys is found and ReadytoCollectingCredential is set to True.
		/// </summary>
		/// <returns></returns>
		private async Task PreparetoAuthenticate()
		{
			LogMessage(_CurrentType, "Updating System Authenticator List");
			SystemAuthenticatorList = await SecondaryAuthenticationFactorRegistration.FindAllRegisteredDeviceInfoAsync(SecondaryAuthenticationFactorDeviceFindScope.AllUsers);

			LogMessage(_CurrentType, "Updating User Authenticator List");
			UserAuthenticatorList = await SecondaryAuthenticationFactorRegistration.FindAllRegisteredDeviceInfoAsync(SecondaryAuthenticationFactorDeviceFindScope.User);

			foreach (var item in UserAuthenticatorList)
			{
				LogMessage(_CurrentType, string.Format("Windows Hello Credential: {0}", item.DeviceId));
			}

			//
			// Check if we have the secondary authentication factors
			//
			LogMessage(_CurrentType, "Check if there are any Secondary Authentication Factors Registered on the System");

			LogMessage(_CurrentType, string.Format("There are {0} authenticators Registered on the System", SystemAuthenticatorList.Count));
			LogMessage(_CurrentType, string.Format("There are {0} authenticators Registered for the User", UserAuthenticatorList.Count));

            var SmartCardDeviceselector = SmartCardReader.GetDeviceSelector();

            // Repeats until some inserted key holds a matching credential; with no registered
            // authenticator or no key, it waits KEYBOARDDELAY ms and scans again, so this call
            // never returns otherwise.
            while (!ReadytoCollectingCredential)
			{
				try
				{ 
					if (UserAuthenticatorList.Count > 0)
					{
                        //
                        // Get a list of Smartcard devices
                        //
                        var _SmartCardDevices = await DeviceInformation.FindAllAsync(SmartCardDeviceselector);

                        List<DeviceInformation> _devList = new List<DeviceInformation>();
						LogMessage(_CurrentType, "Parsing SmartCard Devices");
						foreach (var item in _SmartCardDevices)
						{
							//
							// Rule for oath devices, usually end in "Yubikey (####) #"
							//
							if (isValidYubiKey(item))
							{
                                LogMessage(_CurrentType, string.Format("Device: {0} is a YubiKey", item.Id));
								_devList.Add(item);
							}
							else
							{
                                LogMessage(_CurrentType, string.Format("Device: {0} is not a YubiKey", item.Id));
                            }
						}

						// Determin if we found a device
						if (_devList.Count == 0) // No matches Found
						{
							LogMessage(_CurrentType, "There are no YubiKeys plugged into the system");

							// Extract names for notification
							StringBuilder _UserAuthenticatorNames = new StringBuilder();
							foreach (var item in UserAuthenticatorList)
							{
								_UserAuthenticatorNames.Append(item.DeviceFriendlyName);
								_UserAuthenticatorNames.Append(", ");
							}

							LogMessage(_CurrentType, string.Format("There are no YubiKeys inserted, insert the YubiKey ({0}) and try again", _UserAuthenticatorNames.ToString()));

						}
						else  // 1 or more matches found.
						{
							// If there is more than 1 device, iterate the list and determin if a device has credentials

							if (_devList.Count >= 1)  // atleast one device was found.
							{
								LogMessage(_CurrentType, String.Format("There are {0} YubiKeys inserted.", _devList.Count));

								// Loop through the list until credentials are found.
								for (int x = 0; x < _devList.Count; x++)
								{
									LogMessage(_CurrentType, string.Format("Checking YubiKey: {0} for authentication keys", _devList[x].Id));
                                    if (await CheckYubiKeyforAuthenticationKeys(_devList[x]))
                                    {
										LogMessage(_CurrentType, string.Format("YubiKey {0} has authentication keys", _devList[x].Id));
										ReadytoCollectingCredential = true;
										_DeviceToAuthenticate = _devList[x];

                                        // Setting x past the end stops the loop, so the first key
                                        // with a matching credential is used.
                                        x = _devList.Count;
                                    }
                                }
							}
						}
					}
					else // No Authenticators found.
					{
						LogMessage(_CurrentType, "There are no Secondary Authentication Factors registered on the system for this user.");
						// With no registrations for the user, this notification is shown again on
						// every pass of the loop, and the list is read again to find a device
						// registered meanwhile.
						await SecondaryAuthenticationFactorAuthentication.ShowNotificationMessageAsync("your YubiKey", SecondaryAuthenticationFactorAuthenticationMessage.UnauthorizedUser);
						UserAuthenticatorList = await SecondaryAuthenticationFactorRegistration.FindAllRegisteredDeviceInfoAsync(SecondaryAuthenticationFactorDeviceFindScope.User);
					}
					if (!ReadytoCollectingCredential)
					{
						LogMessage(_CurrentType, string.Format("Wait {0}ms for Keyboard entry to complete", KEYBOARDDELAY));
						await Task.Delay(KEYBOARDDELAY);
					}
				}
				catch (Exception ex)
				{
					LogMessage(_CurrentType, "Exception Occured: " + ex.Message);
				}

			}
			return;
		}

		/// <summary>
		/// The Authenticate function looks up the registered authenticator matching the credential found on the device,
		/// then answers the device and session challenges of Windows with the keys stored on the YubiKey.
		/// </summary>
		/// <param name="device"></param>
		/// <returns></returns>
		private async Task Authenticate(DeviceInformation device)
        {
			//
			// To make this more robust and perhaps reliable, I have to wait a little after
			// the PreparetoAuthenticate compeletion to give the keyboard time to correctly
			// enter and submit the password to windows, untill this function is called.
			//
            LogMessage(_CurrentType, "Starting Authenticate()");
			// Waits 400 ms before starting, giving keyboard input time to finish after
			// PreparetoAuthenticate returns.
			await Task.Delay(400);

            int authretrycount = 0;
            SecondaryAuthenticationFactorInfo _SecondaryAuthenticationFactor = null;

            // Parse the User Authenticator List, match the correct DeviceId
            LogMessage(_CurrentType, "Parse User Authenticator List");

            foreach (SecondaryAuthenticationFactorInfo secondaryAuthenticationFactor in UserAuthenticatorList)
            {
                // The registered DeviceId is matched by prefix against the ID found on the key, so
                // the first registration in UserAuthenticatorList that starts with it is used. If
                // none matches, the throw is caught by the loop in OnStageChanged, which calls
                // Authenticate again.
                if (secondaryAuthenticationFactor.DeviceId.StartsWith(_CredentialToAuthenticate))
                {
                    LogMessage(_CurrentType, "Authenticator Found");
                    _SecondaryAuthenticationFactor = secondaryAuthenticationFactor;
                    break;  // out of the loop
                }
            }
            // did WE fail to find a new matching authenticator?
            if (_SecondaryAuthenticationFactor == null)
            {
                throw new NullReferenceException(string.Format("AuthenticatorDeviceInfo Not Found using CredentialID: {0}", _CredentialToAuthenticate));
            }

            // Attempt Authentication
            LogMessage(_CurrentType, "Attempt to Authenticate");

            // At most three retries per call; each pass asks Windows for fresh
            // device and session nonces through StartAuthenticationAsync.
            while (!Authenticated && (authretrycount < 3))
            {
                try
                { 
                    LogMessage(_CurrentType, string.Format("Authenticating with Device: {0} Credential Name: {1} Credential Id: {2}", device.Id, _SecondaryAuthenticationFactor.DeviceFriendlyName, _SecondaryAuthenticationFactor.DeviceId));

                    // A fresh 32-byte random nonce is generated on every attempt and passed to
                    // StartAuthenticationAsync.
                    IBuffer _ChallengeNonce = CryptographicBuffer.GenerateRandom(32);   // This should be 32 for SHA256

                    var AuthResult = await SecondaryAuthenticationFactorAuthentication.StartAuthenticationAsync(_SecondaryAuthenticationFactor.DeviceId, _ChallengeNonce);

                    // Abort if the StartAuthentication did not start successfully
                    if (AuthResult.Status != SecondaryAuthenticationFactorAuthenticationStatus.Started)
                    {
                        LogMessage(_CurrentType, "Unexpected! Could not start authentication! AuthStatus: " + AuthResult.Status.ToString());


                        SecondaryAuthenticationFactorAuthenticationMessage _Notification = SecondaryAuthenticationFactorAuthenticationMessage.Invalid;
                        switch (AuthResult.Status)
                        {
                            case SecondaryAuthenticationFactorAuthenticationStatus.DisabledByPolicy:
                                LogMessage(_CurrentType, "AuthResult.Status: [DisabledByPolicy]");
                                _Notification = SecondaryAuthenticationFactorAuthenticationMessage.DisabledByPolicy;
                                break;
                            case SecondaryAuthenticationFactorAuthenticationStatus.InvalidAuthenticationStage:// retry handled outside of scope
                                LogMessage(_CurrentType, "AuthResult.Status: [TryAgain]");
                                _Notification = SecondaryAuthenticationFactorAuthenticationMessage.TryAgain;
                                break;
                            // Failed and UnknownDevice leave the notification as Invalid before it
                            // is shown.
                            case SecondaryAuthenticationFactorAuthenticationStatus.Failed:
                                LogMessage(_CurrentType, "AuthResult.Status: [Failed]");
                                break;
                            case SecondaryAuthenticationFactorAuthenticationStatus.UnknownDevice:
                                LogMessage(_CurrentType, "AuthResult.Status: [UnknownDevice]");
                                break;
                            // Any status not listed here returns at once, without a notification
                            // and without aborting the authentication.
                            default:
                                return;
                        }
                        await SecondaryAuthenticationFactorAuthentication.ShowNotificationMessageAsync("your YubiKey", _Notification);

                        LogMessage(_CurrentType, "Aborting Authentication State");
                        await AuthResult.Authentication.AbortAuthenticationAsync("Authentication Process Failed");
                        return;
                    }
                    else
                    {
                        // Both OATH credential names are derived from the registered DeviceId, so
                        // the key must hold credentials named "<DeviceId>DeviceKey" and
                        // "<DeviceId>AuthKey" for the two calculations to succeed.
                        string _DeviceIdHMACKey = _SecondaryAuthenticationFactor.DeviceId + "DeviceKey";
                        string _SessionHMACKey = _SecondaryAuthenticationFactor.DeviceId + "AuthKey";

                        byte[] _HostChallenge;
                        byte[] _SessionNonce;

                        LogMessage(_CurrentType, String.Format("Device Nonce[{0}]: {1}", AuthResult.Authentication.DeviceNonce.Length, CryptographicBuffer.EncodeToBase64String(AuthResult.Authentication.DeviceNonce)));
                        LogMessage(_CurrentType, String.Format("Session Nonce[{0}]: {1}", AuthResult.Authentication.SessionNonce.Length, CryptographicBuffer.EncodeToBase64String(AuthResult.Authentication.SessionNonce)));

                        CryptographicBuffer.CopyToByteArray(AuthResult.Authentication.DeviceNonce, out _HostChallenge);
                        CryptographicBuffer.CopyToByteArray(AuthResult.Authentication.SessionNonce, out _SessionNonce);

                        LogMessage(_CurrentType, string.Format("Challenging Device Key: {0}, Challenge Length: {1}", _DeviceIdHMACKey, _HostChallenge.Length));
                        YubiKeyOATHClient _Authenticator = new YubiKeyOATHClient(device);
                        // The first HMAC over the device nonce is both submitted to Windows as the
                        // device response and reused as the head of the session challenge, so it
                        // must be computed before the session key is asked.
                        Response_Calculate _CalcResponseFirst = await _Authenticator.Calculate(_DeviceIdHMACKey, _HostChallenge);

                        // A failed calculation aborts the started authentication and counts as a retry.
                        if (_CalcResponseFirst.inError)
                        {
                            LogMessage(_CurrentType, string.Format("Device Key Failure Message: {0}, StatusCode: {1}", _CalcResponseFirst.StatusMessage, _CalcResponseFirst.StatusMessage));
                            await AuthResult.Authentication.AbortAuthenticationAsync("Device Key HMAC Calculation Failed");
                            authretrycount++;
                            continue;
                        }

                        //
                        // Copy device's response from response buffer as it will be overridden with session response 
                        //
                        LogMessage(_CurrentType, "Copying Device Response to Buffer");
                        IBuffer ChallengeResponseBuffer = CryptographicBuffer.CreateFromByteArray(_CalcResponseFirst.ChallengeResponse.Response);

                        // Create Session Challenge, Append Session Nonce to Device Key HMAC Respose, ready for the session key
                        LogMessage(_CurrentType, "Creating Session Challenge, Append Session Nonce to Device Key HMAC Respose");
                        LogMessage(_CurrentType, string.Format("HASH Response Length: {0} SessionNonce Length: {1}", _CalcResponseFirst.ChallengeResponse.Response.Length, _SessionNonce.Length));

                        // The session challenge is the device-key HMAC followed by the session
                        // nonce; for example a 32-byte HMAC and a 32-byte nonce give a 64-byte
                        // challenge.
                        var sessionChallenge = _CalcResponseFirst.ChallengeResponse.Response.Concat(_SessionNonce).ToArray();

                        LogMessage(_CurrentType, string.Format("Challenging Auth Key: {0}, Challenge Length: {1}", _SessionHMACKey, sessionChallenge.Length));
                        LogMessage(_CurrentType, "Session Challenge: " + Convert.ToBase64String(sessionChallenge));


                        Response_Calculate _CalcResponse = await _Authenticator.Calculate(_SessionHMACKey, sessionChallenge);

                        if (_CalcResponse.inError)
                        {
                            LogMessage(_CurrentType, string.Format("Auth Key Failure Message: {0} StatusCode: {1}", _CalcResponse.StatusMessage, _CalcResponse.StatusMessage));
                            await AuthResult.Authentication.AbortAuthenticationAsync("Auth Key HMAC Calculation Failed");
                            authretrycount++;
                            continue;
                        }

                        //
                        // Copy session response from response buffer, so we can implement it on the other end
                        //
                        LogMessage(_CurrentType, "Copying Session Response to Buffer");
                        IBuffer _BufferSessionResponse = CryptographicBuffer.CreateFromByteArray(_CalcResponse.ChallengeResponse.Response);

                        // Submit the results for verification
                        LogMessage(_CurrentType, "Submitting Results for Verification");
                        // The device HMAC and the session HMAC are passed in this order; swapping
                        // them would make Windows reject the result.
                        SecondaryAuthenticationFactorFinishAuthenticationStatus _CompletionStatus = await AuthResult.Authentication.FinishAuthenticationAsync(ChallengeResponseBuffer, _BufferSessionResponse);
                        // Any status other than Completed counts toward the three retries.
                        if (_CompletionStatus == SecondaryAuthenticationFactorFinishAuthenticationStatus.NonceExpired)
                        {
                            authretrycount++;
                            LogMessage(_CurrentType, "The nonce expired, retrycounter: " + authretrycount);
                        }
                        else if (_CompletionStatus == SecondaryAuthenticationFactorFinishAuthenticationStatus.Completed)
                        {
                            LogMessage(_CurrentType, "Token is Authenticated");
                            Authenticated = true;
                        }
                        else
                        {
                            authretrycount++;
                            LogMessage(_CurrentType, "Finishing Authentication Failed: " + _CompletionStatus + ", retrycounter: " + authretrycount);
                        }

                        AuthResult = null;
                        _SessionHMACKey = null;
                        _SessionNonce = null;

                        _Authenticator = null;
                        ChallengeResponseBuffer = null;
                    }

                }
                catch (Exception ex)
                {
                    LogMessage(_CurrentType, "Exception Occured: " + ex.Message);
                }

            }

            LogMessage(_CurrentType, "Completing Authenticate()");

            return;
        }

		public static string getAppVersion()
		{
			PackageVersion version = Package.Current.Id.Version;
			return string.Format("Version {0}.{1}.{2}", version.Major, version.Minor, version.Build);
		}

		/// <summary>
		/// This function will go through the YubiKey looking for valid credentials
		/// </summary>
		/// <param name="YubiKey"></param>
		/// <returns></returns>
		private async Task<bool> CheckYubiKeyforAuthenticationKeys(DeviceInformation YubiKey)
        {
            bool _found = false;

            LogMessage(_CurrentType, "Creating YubiKey OATH Client");
            YubiKeyOATHClient _oath = new YubiKeyOATHClient(YubiKey);

			LogMessage(_CurrentType, "Read Serial Number");
            var devSerialNumber = await _oath.SerialNumber();
            LogMessage(_CurrentType, "Serial Number: " + devSerialNumber.ToString());

            // The ID is "_hidden:WHello:" + key serial + ":" + the 8 characters at offsets 24..31
            // of the dash-free machine ID; with a 32-character GUID that is its last 8 characters.
            // Substring throws if the ID is shorter than 32, and the exception propagates to
            // PreparetoAuthenticate, where it is logged and the whole scan repeats.
            string _AuthDeviceID = "_hidden:WHello:" +
                                   devSerialNumber.ToString() + ":" +
                                   this._MachineID.Substring(24, 8);
			LogMessage(_CurrentType, "AuthDeviceID: " + _AuthDeviceID);

            LogMessage(_CurrentType, "Getting List of Credential on YubiKey");
            Response_List _LResponse = await _oath.List();

            foreach (YubiKeyOATHCredential credential in _LResponse.OATHCredentials)
            {
                LogMessage(_CurrentType, string.Concat("YubiKey Credential:", credential.KeyID));
                // A prefix match is used, so any key name that begins with this ID counts; the
                // first such credential wins and only the prefix, not the full name, is kept in
                // _CredentialToAuthenticate.
                if (credential.KeyID.StartsWith(_AuthDeviceID))
                {
                    LogMessage(_CurrentType, "Matching Credential Found: " + credential.KeyID);
                    _CredentialToAuthenticate = _AuthDeviceID;
                    _found = true;
                    break;
                }
            }
            if (!_found)
            {
                LogMessage(_CurrentType, "No Matching Credential Found");
            }
            return _found;
        }

		/// <summary>
		/// isValidYubiKey is a helper function to verify by its name that a particular SmartCardDevice is a YubiKey.
		/// </summary>
		/// <param name="SmartCardDevice"></param>
		/// <returns></returns>
		private bool isValidYubiKey(DeviceInformation SmartCardDevice)
		{
			bool found = false;
			// Selection is by reader name prefix only; a reader whose name lacks this exact text
			// is never used.
			if (SmartCardDevice.Name.StartsWith("Sydevex Yubikey"))
			{
				LogMessage(_CurrentType, String.Format("SmartCard: {0} is added due to pattern match", SmartCardDevice.Name));
				found = true;
			}
			else
			{
				LogMessage(_CurrentType, String.Format("SmartCard: {0} is ignored due to pattern match", SmartCardDevice.Name));
			}
			return found;
		}


		/// <summary>
		/// Writes only when _Debug is true; the logger is created and started on first use.
		/// </summary>
		public void LogMessage(string ClassName, string Message)
		{
			if (_Debug)
			{
				if (_locallogger == null)
				{
					_locallogger = SDK.SydevexFileLogger.GetInstance("AuthenticationTask");
				}
				if (!_locallogger.IsLoggingEnabled)
				{
					_locallogger.StartLogging();
				}
				_locallogger.LogMessage(String.Format("{0} {1}: {2}", DateTime.Now.ToUniversalTime().ToString(), ClassName, Message), LoggingLevel.Verbose);
			}
		}

        /// <summary>
        /// ShowToastNotification
        /// 
        /// This function is used to show a Toast Notification to the authenticating user when called
        /// 
        /// </summary>
        /// <param name="message"></param>
        static void ShowToastNotification(string message)
        {
            // Does nothing unless _ShowToast is set.
            if (_ShowToast)
            {
                //
                // https://msdn.microsoft.com/en-us/library/windows/apps/DN652202#commandsOverview
                //
                Windows.Data.Xml.Dom.XmlDocument toastXml = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastImageAndText01);

                // Fill in the text elements
                Windows.Data.Xml.Dom.XmlNodeList stringElements = toastXml.GetElementsByTagName("text");
                stringElements[0].AppendChild(toastXml.CreateTextNode(message));

                // image
                var imgs = toastXml.GetElementsByTagName("image");
                (imgs[0] as XmlElement).SetAttribute("src", "ms-appx:///Images/logo-80px-80px.png");
                (imgs[0] as XmlElement).SetAttribute("alt", "logo");

                (toastXml.SelectSingleNode("/toast") as XmlElement).SetAttribute("duration", "short");

                string launchArgs = "#/MainPage.xaml?param1=12345";
                (toastXml.SelectSingleNode("/toast") as XmlElement).SetAttribute("launch", launchArgs);

                // Create the toast
                Windows.UI.Notifications.ToastNotification toast = new Windows.UI.Notifications.ToastNotification(toastXml);

                // Show the toast
                ToastNotificationManager.CreateToastNotifier().Show(toast);
            }
        }
        #endregion

        public void Dispose()
        {
            // Throws NullReferenceException if Run never created the event.
            opCompletedEvent.Dispose();
        }
    };
}
