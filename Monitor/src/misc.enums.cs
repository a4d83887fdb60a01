/*
 * Started is 1, so Attached is 2, Stopped is 3, and zero is not a named member.
 */
namespace Monitor
{
	public enum ProcessEvent
	{
		Started = 1,
		Attached,
		Stopped
	}
}
