/*
 * Delays the launch of one scheduled job and reports through events raised on the synchronization
 * context captured at construction. Start arms a one-shot timer for LaunchDelay seconds. When it
 * fires, the callback is posted through the AsyncOperation and StartSync is raised. If a handler
 * sets SyncStarted and the job's StopTaskAfter is positive, a second one-shot timer later raises
 * AbortSync the same way. For delays of at least 120 seconds, Start also asks the native layer for
 * a wake timer. Stop disarms the launch and cancels the wake timer; Dispose also frees the native
 * arg vector and both timers.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics;

namespace GarsaLio.GalvoNix
{
	/// <summary>
	/// Summary description for StartedScheduleJob.
	/// </summary>
internal class StartedScheduleJob : IDisposable
{
	private AsyncOperation asyncOperation;
	private SendOrPostCallback startSyncNotifier;
	private SendOrPostCallback abortSyncNotifier;
	/// <summary>
	/// Given in seconds and multiplied by 1000 for the timer, so 300 becomes a due time of 300000
	/// ms.
	/// </summary>
	private long launchDelay = -1; // time in seconds to delay the job
	private System.Threading.Timer timer; //timer used to track the launchDelay
	private System.Threading.Timer abortTimer; //timer used to stop the sync
	private StartSyncEventHandler startSync; //StartSync event
	private EventHandler abortSync; //Abort sync event
	private ScheduleJob runningJob;
	private bool started= false;
	/// <summary>
	/// Returned by rbww_set_waketimer; a nonzero value tells Stop there is a wake timer to cancel.
	/// </summary>
	private IntPtr timer_args= IntPtr.Zero;
	/// <summary>
	/// Created by the first Start whose delay is at least 120 seconds, reused by later ones, and
	/// freed only in Dispose.
	/// </summary>
	private IntPtr timer_arg_vector= IntPtr.Zero;

	[DllImport("rbtp.dll", EntryPoint = "rbc_set_log_attributes")]
	protected static extern void rbc_set_log_attributes(IntPtr rbcArgVector, ApiStructureBase.RbcLogModule modules, ApiStructureBase.RbcLogSeverity level);
	[DllImport("rbtp.dll", EntryPoint = "new_rbc_error_buffer")]
	protected static extern IntPtr new_rbc_error_buffer(int err);
	[DllImport("rbtp.dll", EntryPoint = "new_rbc_arg_vector")]
	protected static extern IntPtr new_rbc_arg_vector(IntPtr control_site, IntPtr target_site, IntPtr src_vector, OperationCode op);
	[DllImport("rbtp.dll", EntryPoint = "free_rbc_arg_vector")]
	protected static extern void free_rbc_arg_vector(ref IntPtr addressOfArgVectorPtr);
	[DllImport("rbtp.dll", EntryPoint = "rbww_free_timer_args")]
	protected static extern void rbww_free_timer_args(ref IntPtr timer_args);
	[DllImport("rbtp.dll", EntryPoint = "rbww_set_waketimer")]
	protected static extern IntPtr rbww_set_waketimer(IntPtr args, IntPtr error_buf, [MarshalAs(UnmanagedType.LPStr)] string timer_name, long seconds_from_now);
	[DllImport("rbtp.dll", EntryPoint = "rbww_cancel_wake_timer")]
	protected static extern void rbww_cancel_wake_timer(IntPtr timer_args);

	internal StartedScheduleJob(ScheduleJob runningJob)
	{
		// Created disarmed, with an infinite due time; only Start, or a LaunchDelay change after
		// Start, arms it.
		timer = new System.Threading.Timer(new TimerCallback(this.Timer_Elapsed), null, Timeout.Infinite, Timeout.Infinite);
		// Captures the current synchronization context, so construct this object on the thread
		// where StartSync and AbortSync should be raised.
		asyncOperation= AsyncOperationManager.CreateOperation(null);
		startSyncNotifier= new SendOrPostCallback(OnStartSyncAsyncCall);
		abortSyncNotifier= new SendOrPostCallback(OnAbortSyncAsyncCall);
		this.runningJob = runningJob;
	}

	public ScheduleJob RunningJob
	{
		get {return runningJob;}
	}

	public long LaunchDelay
	{
		get
		{
			return launchDelay;
		}
		set
		{
			launchDelay = value;
			// Once started, a new delay restarts the countdown from the assignment, so 60 fires
			// 60000 ms later; the wake timer is not reset.
			if (started)
				timer.Change(launchDelay * 1000, Timeout.Infinite);
		}
	}

	public event StartSyncEventHandler StartSync
	{
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		add
		{
			startSync += value;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		remove
		{
			startSync -= value;
		}
	}

	public event EventHandler AbortSync
	{
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		add
		{
			abortSync += value;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		remove
		{
			abortSync -= value;
		}
	}
			
	/// <summary>
	/// Starts the timer and sets a wake timer when the delay is at least 2 minutes
	/// </summary>
	public void Start(string syncConfigKey)
	{
		started= true;
		timer.Change(launchDelay * 1000, Timeout.Infinite);
		// The wake timer is set for launchDelay - 240 seconds from now, so 600 gives 360. Delays
		// from 120 to 239 give a negative value, for example 150 gives -90.
		if (launchDelay >= 120)
		{
		try
		{
			IntPtr p_error = new_rbc_error_buffer(0);
			if (timer_arg_vector == IntPtr.Zero)
			{
				timer_arg_vector = new_rbc_arg_vector(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, GarsaLio.GalvoNix.OperationCode.NotSpecified);
			}
			if (p_error == IntPtr.Zero)
				throw new Exception("No error buffer created  in Start()");
			rbc_set_log_attributes(timer_arg_vector, ApiStructureBase.RbcLogModule.Sync, ApiStructureBase.RbcLogSeverity.Info);
			timer_args = rbww_set_waketimer(timer_arg_vector, p_error,syncConfigKey,launchDelay - 240);
		}
		catch (Exception x)
		{
			// Native setup failures are only traced; the managed timer armed above still launches
			// the job.
			Trace.WriteLine(String.Format("Exception occured: {0}", x.Message));
		}
		}
	}
	/// <summary>
	/// Stops the launch of the job
	/// </summary>
	public void Stop()
	{
		if (started)
		{
			started= false;
			timer.Change(Timeout.Infinite, Timeout.Infinite);
		}
		// Cancels the wake timer whenever one was set, whether or not the managed timer was
		// running.
		if (timer_args != IntPtr.Zero)
		{
			TimerArgs args = new TimerArgs(timer_args);
			rbww_cancel_wake_timer(timer_args);
		}
	}

	private void Timer_Elapsed(object data)
	{
		// Runs on a thread-pool thread; Post hands the call to the captured context.
		asyncOperation.Post(this.startSyncNotifier, data);
	}

	private void OnStartSyncAsyncCall(object data)
	{
		// Here no StartSync is raised and no abort timer is armed. The timer is one-shot, so this
		// object does not retry the launch.
		if (!GarsaLioGlobal.ISGuiApp() && GarsaLioGlobal.IsGUIAppRunning())
			return;
		
		StartSyncEventArgs e = new StartSyncEventArgs();
		if (startSync != null)
			startSync(this, e);
		// A StartSync handler sets SyncStarted; it stays false when no handler is attached.
		if (e.SyncStarted == true)
		{
			//	start a timer that will stop the sync if a StopTaskAfter entry exists
			TimeSpan ts = runningJob.StopTaskAfter;
			// A zero or negative StopTaskAfter arms no abort timer.
			if (ts.Ticks > 0)
			{
				// The stop delay is given in milliseconds, so 1 h 30 min gives 5400000.
				abortTimer = new System.Threading.Timer(new TimerCallback(AbortTimer_Tick), null, (int)runningJob.StopTaskAfter.TotalMilliseconds, Timeout.Infinite);
			}
		}
	}

	private void AbortTimer_Tick(object data)
	{
		// Uses the same marshalling as Timer_Elapsed, so AbortSync is raised on the captured
		// context.
		asyncOperation.Post(abortSyncNotifier, data);
	}

	private void OnAbortSyncAsyncCall(object data)
	{
		if (abortSync != null)
			abortSync(this, EventArgs.Empty);
	}

	public void Dispose()
	{
		// Stop runs first, while timer_args still holds any wake timer to cancel.
		Stop();
		if (timer_arg_vector != IntPtr.Zero)
		{
			free_rbc_arg_vector(ref timer_arg_vector);
		}
		// Zeroing the handles and nulling the timers makes a second Dispose do nothing.
		timer_arg_vector = IntPtr.Zero;
		timer_args = IntPtr.Zero;
		if (timer != null)
		{
			timer.Dispose();
			timer = null;
		}
		if (abortTimer != null)
		{
			abortTimer.Dispose();
			abortTimer = null;
		}
			
	}
}
}
