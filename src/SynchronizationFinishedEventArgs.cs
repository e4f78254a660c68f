/*
 * Carries a sync's end and its progress snapshots to event handlers. SyncResult holds the abort
 * flag, error code and fatal flag read once when the engine has ended, and the two EventArgs
 * classes wrap that result or one progress snapshot, all without setters.
 */
using System;

namespace GarsaLio.GalvoNix
{
/// <summary>
/// The outcome of a synchronisation, from the engine's error buffer and the arg vector's abort flag.
/// </summary>
public class SyncResult
{
	private bool isAborted;
	private int errorCode;
	/// <summary>
	/// Kept as the int the error buffer gives, not turned into a bool.
	/// </summary>
	private int isFatalError;

	public SyncResult(bool isAborted, int errorCode, int isFatalError)
	{
		this.isAborted = isAborted;
		this.errorCode = errorCode;
		this.isFatalError = isFatalError;
	}

	public bool IsAborted
	{
		get { return isAborted; }
	}

	public int ErrorCode
	{
		get { return errorCode; }
	}

	public int IsFatalError
	{
		get { return isFatalError; }
	}
}

public class SynchronizationFinishedEventArgs : EventArgs
{
	private SyncResult result;

	public SynchronizationFinishedEventArgs(SyncResult result)
	{
		this.result = result;
	}

	public SyncResult Result
	{
		get { return result; }
	}
}

public class SyncProgressInfoEventArgs : EventArgs
{
	private ArgVectorProgressInfo progressInfo;

	public SyncProgressInfoEventArgs(ArgVectorProgressInfo progressInfo)
	{
		this.progressInfo = progressInfo;
	}

	public ArgVectorProgressInfo ProgressInfo
	{
		get { return progressInfo; }
	}
}
}
