using System;
using System.IO;
using System.Threading;
using GarsaLio.GalvoNix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalvoNix.Tests
{
	/// <summary>
	/// Gives each test run its own application-data folder, so the GarsaLio config path is a fresh one.
	/// </summary>
	public abstract class TestSupport : IDisposable
	{
		protected readonly string Temp;

		static TestSupport()
		{
			string home = Path.Combine(Path.GetTempPath(), "galvonix-config-" + Guid.NewGuid().ToString("N"));
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
		}

		protected TestSupport()
		{
			Temp = Path.Combine(Path.GetTempPath(), "galvonix-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Temp);
			GarsaLioGlobal.SetCurrentGarsaLioApp(GarsaLioAppName.GarsaLioGuiApp);
		}

		/// <summary>
		/// The wrappers post to the context they were made on; xunit's own context would wait for those
		/// operations to end, so tests that make wrappers leave it, as a program without one does.
		/// </summary>
		protected static void LeaveTestContext()
		{
			SynchronizationContext.SetSynchronizationContext(null);
		}

		/// <summary>Tests behind the licence check begin behind it this way.</summary>
		protected static void PassLicenceCheck()
		{
			LeaveTestContext();
			WrapperBase.__r = 1;
		}

		protected string MakeFile(string relative, string text)
		{
			string path = Path.Combine(Temp, relative);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return path;
		}

		/// <summary>Runs the config's sync and waits for SynchronizationFinished.</summary>
		protected static SynchronizationFinishedEventArgs RunSync(SyncConfig config, bool isScheduled = false)
		{
			SynchronizationFinishedEventArgs result = null;
			ManualResetEvent finished = new ManualResetEvent(false);
			SynchronizationFinishedEventHandler handler = delegate(object sender, SynchronizationFinishedEventArgs e) { result = e; finished.Set(); };
			config.SynchronizationFinished += handler;
			config.ResetLastLogPath();
			config.StartSync(isScheduled);
			Assert.True(finished.WaitOne(60000), "the sync did not finish");
			config.SynchronizationFinished -= handler;
			return result;
		}

		public virtual void Dispose()
		{
			WrapperBase.__r = 0;
			GarsaLioGlobal.SetCurrentGarsaLioApp(GarsaLioAppName.GarsaLioGuiApp);
			try { Directory.Delete(Temp, true); } catch (IOException) { }
		}
	}
}
