namespace GarsaLio.GalvoNix
{
	/// <summary>
	/// event handler for the StartSync event of a scheduled job
	/// </summary>
	public delegate void StartSyncEventHandler(object sender, StartSyncEventArgs e);
}
