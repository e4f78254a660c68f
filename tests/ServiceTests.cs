/*
 * Checks that a config's one-time schedule starts a sync once its run time arrives, first under
 * the service app and then under the GUI app. Each test saves the config, calls StartSchedule,
 * waits up to a minute on a ManualResetEvent that SynchronizationFinished sets, and then calls
 * StopSchedule.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GarsaLio.GalvoNix;
using Xunit;

namespace GalvoNix.Tests
{
	public class ServiceTests : TestSupport
	{
		[Fact]
		public void ScheduleStartsTheRunnerAtTheNextRun()
		{
			// This test skips PassLicenceCheck and runs as the service app; Dispose switches back
			// to the GUI app.
			LeaveTestContext();
			GarsaLioGlobal.SetCurrentGarsaLioApp(GarsaLioAppName.GarsaLioService);
			string directory = Environment.CurrentDirectory;
			// The working directory points at the test binaries' folder only inside the try block,
			// and the finally block restores it for later tests.
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
			try
			{
				SyncConfig config = new SyncConfig { SourcePath = Temp, TargetPath = Path.Combine(Temp, "dst"), UseSchedule = true };
				config.ScheduleJobs.Add(new ScheduleJob { ScheduleSettings = new ScheduleOnce { RunOn = DateTime.Today.AddDays(2) } });
				config.Save();
				ManualResetEvent finished = new ManualResetEvent(false);
				config.SynchronizationFinished += delegate { finished.Set(); };
				// A start and stop with a job two days away comes first, so the second
				// StartSchedule runs on a schedule that has already been started once.
				config.StartSchedule();
				config.StopSchedule();

				DateTime at = DateTime.Now.AddSeconds(3);
				config.ScheduleJobs[0].ScheduleSettings = new ScheduleOnce { RunOn = at.Date, RunningTimeOfDay = at.TimeOfDay };
				config.StartSchedule();
				Assert.True(finished.WaitOne(60000), "the runner was not started");
				Assert.True(DateTime.Now >= at);
				// Only the finished event is checked here; the service run is expected to create
				// no dst folder.
				Assert.False(Directory.Exists(Path.Combine(Temp, "dst")));
				config.StopSchedule();
			}
			finally
			{
				Environment.CurrentDirectory = directory;
			}
		}

		[Fact]
		public void GuiAppRunsItsScheduleAndStopsItAfterItsTime()
		{
			PassLicenceCheck();
			for (int i = 0; i < 200; i++)
				MakeFile("src/f" + i + ".bin", new string('x', 1 << 20));
			SyncConfig config = new SyncConfig { SourcePath = Path.Combine(Temp, "src"), TargetPath = Path.Combine(Temp, "dst"), UseSchedule = true };
			DateTime at = DateTime.Now.AddSeconds(3);
			// 100 ms is far too short to copy 200 files of 1 << 20 = 1,048,576 characters each, so
			// the run must end aborted with fewer than 200 target files.
			config.ScheduleJobs.Add(new ScheduleJob { ScheduleSettings = new ScheduleOnce { RunOn = at.Date, RunningTimeOfDay = at.TimeOfDay }, StopTaskAfter = TimeSpan.FromMilliseconds(100) });
			config.Save();
			SynchronizationFinishedEventArgs result = null;
			ManualResetEvent finished = new ManualResetEvent(false);
			config.SynchronizationFinished += delegate(object s, SynchronizationFinishedEventArgs e) { result = e; finished.Set(); };
			config.StartSchedule();
			Assert.True(finished.WaitOne(60000), "the schedule started no sync");
			config.StopSchedule();
			Assert.True(DateTime.Now >= at);
			Assert.True(result.Result.IsAborted);
			Assert.True(Directory.GetFiles(Path.Combine(Temp, "dst")).Length < 200);
		}
	}
}
