/*
 * Declares the handler signature taking a sender and SyncProgressInfoEventArgs.
 */
namespace GarsaLio.GalvoNix
{
	public delegate void ProgressReportedEventHandler(object sender, SyncProgressInfoEventArgs e);
}
