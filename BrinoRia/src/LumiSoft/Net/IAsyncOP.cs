using System;

namespace LumiSoft.Net
{
	/// <summary>
	/// Represents asynchronous operation.
	/// </summary>
	public interface IAsyncOP
	{
		/// <summary>
		/// Gets current asynchronous method state.
		/// </summary>
		AsyncOP_State State { get; }

		/// <summary>
		/// If operation has completed with error, returns error happened, otherwise null.
		/// </summary>
		System.Exception Error { get; }
	}
}
