namespace Sydevex.Microsoft.SDK.OATH
{
	/// <summary>
	/// A credential held by the key's OATH applet.
	/// </summary>
	public sealed class YubiKeyOATHCredential
	{
		/// <summary>
		/// The credential's name.
		/// </summary>
		public string KeyID { get; set; }
	}
}
