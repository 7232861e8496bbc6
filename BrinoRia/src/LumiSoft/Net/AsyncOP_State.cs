using System;

namespace LumiSoft.Net
{
	/// <summary>
	/// This enum specifies asynchronous operation execution state.
	/// </summary>
	public enum AsyncOP_State
	{
		/// <summary>
		/// Method has not called yet, but is queued and waiting it's turn to start.
		/// </summary>
		WaitingForStart = 0,

		/// <summary>
		/// Method is active.
		/// </summary>
		Active = 1,

		/// <summary>
		/// Operation has completed.
		/// </summary>
		Completed = 2,

		/// <summary>
		/// Object has been disposed. Note this is special value, operation was not completed.
		/// </summary>
		Disposed = 3,
	}
}
