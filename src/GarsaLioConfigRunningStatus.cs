/*
 * Declares three running-status values, 0 to 2; the default 0 is AAStatusNotRunning.
 */
namespace GarsaLio.GalvoNix
{
public enum GarsaLioConfigRunningStatus
{
	AAStatusNotRunning = 0,
	AAStatusRunning = 1,
	AAStatusRunningScheduled = 2
}
}
