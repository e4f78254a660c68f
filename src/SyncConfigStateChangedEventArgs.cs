/*
 * An immutable pair of states for a change notification; the constructor takes the old state
 * first, then the new.
 */
using System;

namespace GarsaLio.GalvoNix
{
public class SyncConfigStateChangedEventArgs : EventArgs
{
	public SyncConfigStateChangedEventArgs(SyncConfigState oldState, SyncConfigState newState)
	{
		newSyncConfigState = newState;
		oldConfigState = oldState;
	}

	public SyncConfigState NewConfigState
	{
		get
		{ 
			return newSyncConfigState; 
		}
	}

	public SyncConfigState OldConfigState
	{
		get
		{ 
			return oldConfigState; 
		}
	}
	private SyncConfigState newSyncConfigState;
	private SyncConfigState oldConfigState;
}
}
