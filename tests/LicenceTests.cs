/*
 * Checks the refusal path with the licence check failing. WrapperBase reports 0 and fills its
 * strings, the wrapper properties and StartSync throw, and the runner process exits non-zero
 * without creating the target.
 */
using System;
using System.Diagnostics;
using System.IO;
using GarsaLio.GalvoNix;
using Xunit;

namespace GalvoNix.Tests
{
	public class LicenceTests : TestSupport
	{
		[Fact]
		public void EngineRefusesAndTheWrappersThrow()
		{
			LeaveTestContext();
			WrapperBase.__r = 0;
			// 0 means refusal; the runner treats any value of 0 or less this way and exits with 2.
			Assert.Equal(0, WrapperBase.CanRun());
			Assert.Contains("No licence", WrapperBase.TimeBombString);
			Assert.False(string.IsNullOrEmpty(WrapperBase.DLLVersionString));
			Assert.False(string.IsNullOrEmpty(WrapperBase.ExpiryString));
			string error = null;
			Assert.Equal(0, WrapperBase.GetRL(ref error));
			Assert.Contains(GarsaLioGlobal.GetLicensePath(), error);
			using (SyncWrapper wrapper = new SyncWrapper())
			{
				Assert.Equal("This version is not allowed to run!", Assert.Throws<Exception>(() => wrapper.ArgVector).Message);
				Assert.Equal("This version is not allowed to run!", Assert.Throws<Exception>(() => wrapper.ErrorBuffer).Message);
			}
			SyncConfig config = new SyncConfig { SourcePath = Temp, TargetPath = Temp };
			Assert.Throws<Exception>(() => config.StartSync(false));
		}

		[Fact]
		public void RunnerRefusesASavedKey()
		{
			SyncConfig config = new SyncConfig { SourcePath = MakeFile("src/a.txt", "a"), TargetPath = Path.Combine(Temp, "dst") };
			config.Save();
			// Starts the runner under mono from the test output folder, so a separate process
			// makes its own CanRun check.
			ProcessStartInfo start = new ProcessStartInfo("mono", "GarsaLioRunner.exe " + config.PairKey);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
			using (Process runner = Process.Start(start))
			{
				string output = runner.StandardOutput.ReadToEnd();
				runner.WaitForExit();
				Assert.NotEqual(0, runner.ExitCode);
				// The runner prints its refusal text followed by TimeBombString, which begins with
				// "No licence" here as well.
				Assert.Contains("This version is not allowed to run: No licence", output);
			}
			Assert.False(Directory.Exists(Path.Combine(Temp, "dst")));
		}
	}
}
