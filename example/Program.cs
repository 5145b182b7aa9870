using System;

using Windows.Devices.SmartCards;
using Windows.Security.Authentication.Identity.Provider;

namespace Sydevex.Microsoft.WindowsHello.Authentication.Example
{
	public static class Program
	{
		private const uint SERIAL = 12345678;

		/// <summary>
		/// One sign-in: plugs in a key holding this machine's credentials, registers it, runs the
		/// task through the sign-in and exits 0 only when it completed.
		/// </summary>
		public static int Main()
		{
			SmartCardReader.PlugIn("Sydevex Yubikey (0001) 0", SignIn.CompanionKey(SERIAL));

			SignIn signIn = new SignIn();
			signIn.Start();
			SecondaryAuthenticationFactorFinishAuthenticationStatus outcome = SignIn.WaitForOutcome();
			bool deferralCompleted = signIn.Stop();

			Console.WriteLine("Outcome: {0}, deferral completed: {1}", outcome, deferralCompleted);
			return outcome == SecondaryAuthenticationFactorFinishAuthenticationStatus.Completed && deferralCompleted ? 0 : 1;
		}
	}
}
