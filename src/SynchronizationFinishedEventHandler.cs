namespace GarsaLio.GalvoNix
{
	/// <summary>
	/// event handler for synchronizationFinished event
	/// </summary>
	/// <param name="sender">denotes the object which calls the event handler</param>
	/// <param name="e">Cantains additional parameters to the eventhandler</param>
	public delegate void SynchronizationFinishedEventHandler(object sender, SynchronizationFinishedEventArgs e);
}
