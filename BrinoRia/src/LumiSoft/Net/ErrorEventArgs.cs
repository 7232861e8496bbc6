namespace LumiSoft.Net
{
	/// <summary>
	/// Error event handler.
	/// </summary>
	public delegate void ErrorEventHandler(object sender,Error_EventArgs e);
}
