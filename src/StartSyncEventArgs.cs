/*
 * Three writable flags, all starting false, that StartSync handlers fill in. StartedScheduleJob
 * reads SyncStarted afterwards to decide whether to arm its stop-after timer.
 */
using System;

namespace GarsaLio.GalvoNix
{
	/// <summary>
	/// Summary description for StartSyncEventArgs.
	/// </summary>
#pragma warning disable 1591
public class StartSyncEventArgs : EventArgs
{
	private bool syncStarted;
	private bool syncStartedByService;
	private bool needPidCheck;

	public bool SyncStarted
	{
		get {return syncStarted;}
		set {syncStarted = value;}
	}

	public bool SyncStartedByService
	{
		get {return syncStartedByService;}
		set {syncStartedByService = value;}
	}

	public bool NeedPidCheck
	{
		get {return needPidCheck;}
		set {needPidCheck = value;}
	}
}
}
