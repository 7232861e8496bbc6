/*
 * Two actions, valued 1 and 2; the default value 0 names neither.
 */
namespace LumiSoft.Net.IO
{
	public enum SizeExceededAction
	{
		ThrowException = 1,

		JunkAndThrowException = 2,
    }
}
