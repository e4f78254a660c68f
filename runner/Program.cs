/*
 * Runs one saved sync from the command line and turns its end into an exit code: 2 when the engine
 * refuses to run; 1 for a wrong argument count, an unknown key or any end other than Completed;
 * and 0 otherwise. Main blocks on a ManualResetEvent until the SynchronizationFinished handler
 * sets it.
 */
using System;
using System.Threading;

namespace GarsaLio.GalvoNix
{
/// <summary>
/// GarsaLioRunner.exe &lt;PairKey&gt;: runs the sync of one saved configuration, as the service starts it.
/// Exits 0 only when the sync completed.
/// </summary>
public static class Program
{
	public static int Main(string[] args)
	{
		GarsaLioGlobal.SetCurrentGarsaLioApp(GarsaLioAppName.GarsaLioRunner);
		if (WrapperBase.CanRun() <= 0)
		{
			Console.WriteLine("This version is not allowed to run: " + WrapperBase.TimeBombString);
			return 2;
		}
		if (args.Length != 1)
		{
			Console.WriteLine("Usage: GarsaLioRunner.exe <PairKey>");
			return 1;
		}
		SyncConfig config = SyncConfig.LoadConfig(SyncConfig.GetConfigFilePathForKey(args[0]));
		if (config == null)
		{
			Console.WriteLine("No sync configuration with the key " + args[0]);
			return 1;
		}
		ManualResetEvent finished = new ManualResetEvent(false);
		// The handler is attached before StartSync so that an early end is not lost, since WaitOne
		// below has no timeout.
		config.SynchronizationFinished += delegate { finished.Set(); };
		config.ResetLastLogPath();
		config.StartSync(true);
		finished.WaitOne();
		Console.WriteLine("Synchronization " + config.SyncConfigName + ": " + config.SyncConfigState);
		Console.WriteLine("Log: " + config.LastLogPath);
		return config.SyncConfigState == SyncConfigState.Completed ? 0 : 1;
	}
}
}
