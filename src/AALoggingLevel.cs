/*
 * Declares three logging levels, valued 0, 1 and 2; None is 0.
 */
namespace GarsaLio.GalvoNix
{
public enum AALoggingLevel
{
	None = 0,
	SyncEventsOnly = 1,
	SyncEventsAndCommands = 2
}
}
