namespace LumiSoft.Net
{
	/// <summary>
	/// Specified SSL mode.
	/// </summary>
	public enum SslMode
	{
		/// <summary>
		/// No SSL used.
		/// </summary>
		None = 0,

		/// <summary>
		/// As soon as ssl negotiation is complete, all application protocol data is SSL encrypted.
		/// </summary>
		SSL = 1,

		/// <summary>
		/// Application protocol needs to support SSL negotiation over TLS protocol.
		/// </summary>
		TLS = 2,

		/// <summary>
		/// SSL handshake started as soon as connected to SSL server.
		/// </summary>
		End = 3,
    }
}
