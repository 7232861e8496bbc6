namespace LumiSoft.Net
{
	/// <summary>
	/// Specifies BindInfo protocol.
	/// </summary>
	public enum BindInfoProtocol
	{
		/// <summary>
		/// TCP protocol.
		/// </summary>
		TCP = 0,

		/// <summary>
		/// UDP protocol.
		/// </summary>
		UDP = 1,
    }
}
