using System;
using System.Collections.Concurrent;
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
		/// operations to end, so tests that make wrappers leave it for one that runs each post in turn on
		/// a thread of its own, as a GUI app's context does.
		/// </summary>
		protected static void LeaveTestContext()
		{
			SynchronizationContext.SetSynchronizationContext(new OneThreadContext());
		}

		private sealed class OneThreadContext : SynchronizationContext
		{
			private readonly BlockingCollection<Action> posts = new BlockingCollection<Action>();

			public OneThreadContext()
			{
				Thread thread = new Thread(delegate()
				{
					SetSynchronizationContext(this);
					foreach (Action post in posts.GetConsumingEnumerable())
						post();
				});
				thread.IsBackground = true;
				thread.Start();
			}

			public override void Post(SendOrPostCallback callback, object state)
			{
				posts.Add(delegate { callback(state); });
			}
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
