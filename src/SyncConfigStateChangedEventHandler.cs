using System;

namespace GarsaLio.GalvoNix
{
	/// <summary>
	/// Enum describing the state of all SyncConfigurations
	/// </summary>
	public enum SyncConfigState
		{None=0,Running, Browsing, Error, Aborted, Completed, Failed}
		
	/// <summary>
	/// Event handler for ChangeEvents
	/// </summary>
	public delegate void SyncConfigStateChangedEventHandler(object sender, SyncConfigStateChangedEventArgs e);
}
