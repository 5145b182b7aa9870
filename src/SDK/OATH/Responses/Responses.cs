using System.Collections.Generic;

namespace Sydevex.Microsoft.SDK.OATH.Responses
{
	/// <summary>
	/// The credentials that an OATH LIST found on the key.
	/// </summary>
	public sealed class Response_List
	{
		public List<YubiKeyOATHCredential> OATHCredentials { get; set; }
	}

	/// <summary>
	/// The answer to an OATH CALCULATE: the response, or the error that the key reported.
	/// </summary>
	public sealed class Response_Calculate
	{
		public bool inError { get; set; }

		public string StatusMessage { get; set; }

		public ChallengeResponse ChallengeResponse { get; set; }
	}

	public sealed class ChallengeResponse
	{
		/// <summary>
		/// The full HMAC of the challenge.
		/// </summary>
		public byte[] Response { get; set; }
	}
}
