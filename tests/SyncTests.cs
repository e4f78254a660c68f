/*
 * Runs local syncs between src and dst folders under each test's temp folder and checks copied,
 * excluded and deleted files, the message board, the log file, state changes, failures and aborts.
 * Every test passes the licence check first, then starts the sync through RunSync or StartSync and
 * waits for SynchronizationFinished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GarsaLio.GalvoNix;
using Xunit;

namespace GalvoNix.Tests
{
	public class SyncTests : TestSupport
	{
		/// <summary>
		/// Saves the pair before returning; callers then change more settings on the returned
		/// object without saving again.
		/// </summary>
		private SyncConfig LocalConfig()
		{
			SyncConfig config = new SyncConfig { SourcePath = Path.Combine(Temp, "src"), TargetPath = Path.Combine(Temp, "dst") };
			config.Save();
			return config;
		}

		[Fact]
		public void LocalSyncCopiesExcludesMirrorsAndPreviews()
		{
			PassLicenceCheck();
			string a = MakeFile("src/a.txt", "alpha");
			MakeFile("src/sub/b.txt", "beta");
			MakeFile("src/skip.tmp", "excluded by extension");
			MakeFile("src/.hidden", "dot file");
			MakeFile("dst/old.txt", "only on the target");
			SyncConfig config = LocalConfig();
			config.SyncMode = SyncMode.Mirror;
			config.ExtensionsToExclude = "tmp";
			config.ExcludeDotFiles = true;
			List<SyncConfigState> states = new List<SyncConfigState>();
			// Recording every state change lets the test require exactly Running then Completed,
			// with nothing in between.
			config.SyncConfigStateChanged += delegate(object s, SyncConfigStateChangedEventArgs e) { states.Add(e.NewConfigState); };
			ArgVectorProgressInfo progress = null;
			config.ProgressReported += delegate(object s, SyncProgressInfoEventArgs e) { progress = e.ProgressInfo; };

			SynchronizationFinishedEventArgs finished = RunSync(config);
			Assert.Equal(0, finished.Result.ErrorCode);
			Assert.Equal(new[] { SyncConfigState.Running, SyncConfigState.Completed }, states.ToArray());
			Assert.Equal("alpha", File.ReadAllText(Path.Combine(Temp, "dst/a.txt")));
			Assert.Equal("beta", File.ReadAllText(Path.Combine(Temp, "dst/sub/b.txt")));
			// Matching last write times show that the copy keeps the source file's time.
			Assert.Equal(File.GetLastWriteTimeUtc(a), File.GetLastWriteTimeUtc(Path.Combine(Temp, "dst/a.txt")));
			Assert.False(File.Exists(Path.Combine(Temp, "dst/skip.tmp")));
			Assert.False(File.Exists(Path.Combine(Temp, "dst/.hidden")));
			Assert.False(File.Exists(Path.Combine(Temp, "dst/old.txt")));
			string board = config.ReadMessageBoard();
			Assert.Contains("Copied sub/b.txt", board);
			Assert.Contains("Deleted old.txt", board);
			// NeedsDisplay stays true after a finished run until DidDisplay clears it.
			Assert.True(config.NeedsDisplay());
			config.DidDisplay();
			Assert.False(config.NeedsDisplay());
			Assert.StartsWith(GarsaLioGlobal.GetLogPath(), config.LastLogPath);
			Assert.Contains("Copied a.txt", File.ReadAllText(config.LastLogPath));
			// Reloading the file saved for PairKey shows that the completed run was written to
			// disk, not only kept in memory.
			Assert.Equal(1, SyncConfig.LoadConfig(SyncConfig.GetConfigFilePathForKey(config.PairKey)).HasP1Completed);
			// The count is two because a.txt and sub/b.txt are copied, while skip.tmp and .hidden
			// are excluded and old.txt is deleted.
			Assert.Equal(2u, progress.ProgressNameCount);

			// A second run with nothing changed reports that nothing is left to transfer.
			RunSync(config);
			Assert.Equal("NOTHING NEW TO TRANSFER", progress.ProgressMessage);

			MakeFile("src/new.txt", "new");
			File.Delete(Path.Combine(Temp, "src/a.txt"));
			// With PreviewOnly the run lists what it would copy and delete but leaves dst as it
			// was, so new.txt stays absent and a.txt stays present.
			config.PreviewOnly = true;
			RunSync(config);
			Assert.Equal(SyncConfigState.Completed, config.SyncConfigState);
			Assert.Contains("Would copy new.txt", config.ReadMessageBoard());
			Assert.Contains("Would delete a.txt", config.ReadMessageBoard());
			Assert.False(File.Exists(Path.Combine(Temp, "dst/new.txt")));
			Assert.True(File.Exists(Path.Combine(Temp, "dst/a.txt")));
		}

		[Fact]
		public void NamePathExclusionsAndLoggingOff()
		{
			PassLicenceCheck();
			MakeFile("src/keep.txt", "k");
			MakeFile("src/Thumbs.db", "n");
			MakeFile("src/cache/c.txt", "p");
			SyncConfig config = LocalConfig();
			config.NamesToExclude = "Thumbs.db";
			config.PathsToExclude = "cache";
			// With logging off, the message board stays empty and no log file is written.
			config.LoggingLevel = AALoggingLevel.None;
			RunSync(config);
			Assert.Equal(SyncConfigState.Completed, config.SyncConfigState);
			Assert.True(File.Exists(Path.Combine(Temp, "dst/keep.txt")));
			Assert.False(File.Exists(Path.Combine(Temp, "dst/Thumbs.db")));
			Assert.False(Directory.Exists(Path.Combine(Temp, "dst/cache")));
			Assert.True(string.IsNullOrEmpty(config.ReadMessageBoard()));
			Assert.False(File.Exists(config.LastLogPath));
		}

		[Fact]
		public void MissingSourceFails()
		{
			PassLicenceCheck();
			// A unique PairKey keeps this failing pair's config file apart from the other tests'
			// files.
			SyncConfig config = new SyncConfig { SourcePath = Path.Combine(Temp, "missing"), TargetPath = Path.Combine(Temp, "dst"), PairKey = "missing" + Guid.NewGuid().ToString("N") };
			config.Save();
			SynchronizationFinishedEventArgs finished = RunSync(config);
			// A missing source ends in Failed with a fatal error, while the abort test below ends
			// in Error.
			Assert.Equal(SyncConfigState.Failed, config.SyncConfigState);
			Assert.Equal(1, finished.Result.IsFatalError);
			Assert.Contains("Synchronization failed", config.ReadMessageBoard());
		}

		[Fact]
		public void AbortInThisProcessAndThroughTheAbortFile()
		{
			PassLicenceCheck();
			// 300 files of 20,000 characters give enough work that an abort right after StartSync
			// lands before every file is copied.
			for (int i = 0; i < 300; i++)
				MakeFile("src/f" + i + ".txt", new string('x', 20000));
			SyncConfig config = LocalConfig();
			SynchronizationFinishedEventArgs result = null;
			ManualResetEvent finished = new ManualResetEvent(false);
			config.SynchronizationFinished += delegate(object s, SynchronizationFinishedEventArgs e) { result = e; finished.Set(); };
			config.ResetLastLogPath();
			config.StartSync(false);
			config.AbortSync();
			Assert.True(finished.WaitOne(60000));
			Assert.True(result.Result.IsAborted);
			Assert.Equal(SyncConfigState.Error, config.SyncConfigState);
			Assert.True(Directory.GetFiles(Path.Combine(Temp, "dst")).Length < 300);

			// As the runner app, the abort goes through a file: AbortSyncByPid creates it, the
			// next scheduled run sees it and aborts, and the file is removed afterwards.
			GarsaLioGlobal.SetCurrentGarsaLioApp(GarsaLioAppName.GarsaLioRunner);
			config.AbortSyncByPid();
			Assert.True(File.Exists(config.GetAbortFilePath()));
			Assert.True(RunSync(config, true).Result.IsAborted);
			Assert.False(File.Exists(config.GetAbortFilePath()));
			Assert.True(Directory.GetFiles(Path.Combine(Temp, "dst")).Length < 300);
		}
	}
}
