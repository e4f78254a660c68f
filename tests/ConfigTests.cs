/*
 * Round-trips a SyncConfig through its saved file, XML export, Clone, UpdateMembers and Delete,
 * and GlobalSettings through its settings file. Each step checks that values come back unchanged
 * and that files appear and go.
 */
using System;
using System.IO;
using System.Text;
using GarsaLio.GalvoNix;
using Xunit;

namespace GalvoNix.Tests
{
	public class ConfigTests : TestSupport
	{
		[Fact]
		public void SaveLoadExportCloneAndDelete()
		{
			SyncConfig config = new SyncConfig { SourcePath = Path.Combine(Temp, "src"), TargetPath = Path.Combine(Temp, "dst"), SyncMode = SyncMode.Mirror };
			config.ScheduleJobs.Add(new ScheduleJob { JobTitle = "nightly", ScheduleSettings = new ScheduleDaily { DayCount = 2 } });
			config.Save();
			string folder = Path.Combine(GarsaLioGlobal.GetConfigPath(), config.PairKey);
			// Saved as UTF-16 text in a folder named by the PairKey, with the key plus ".aac" as
			// the file name.
			string text = File.ReadAllText(Path.Combine(folder, config.PairKey + ".aac"), Encoding.Unicode);
			Assert.Contains("<ScheduleDaily>", text);

			SyncConfig loaded = SyncConfig.LoadConfig(SyncConfig.GetConfigFilePathForKey(config.PairKey));
			Assert.False(loaded.IsNew);
			Assert.Equal(config.SourcePath, loaded.SourcePath);
			Assert.Equal(SyncMode.Mirror, loaded.SyncMode);
			Assert.Equal("nightly", loaded.ScheduleJobs[0].JobTitle);
			Assert.Equal(2, ((ScheduleDaily)loaded.ScheduleJobs[0].ScheduleSettings).DayCount);
			// LoadConfig takes a file path, so a bare key, like the path of an unknown key, yields
			// null rather than an exception.
			Assert.Null(SyncConfig.LoadConfig(config.PairKey));
			Assert.Null(SyncConfig.LoadConfig(SyncConfig.GetConfigFilePathForKey("no-such-key")));

			SyncConfig copy = SyncConfig.CreateFromXml(loaded.ExportToXml());
			Assert.Equal(loaded.TargetPath, copy.TargetPath);
			Assert.Equal(loaded.PairKey, copy.PairKey);

			SyncConfig clone = loaded.Clone();
			// Changing the clone's job must leave the loaded one untouched, so Clone copies the
			// schedule jobs rather than sharing them.
			clone.ScheduleJobs[0].JobTitle = "changed";
			clone.TargetPath = Path.Combine(Temp, "other");
			Assert.Equal("nightly", loaded.ScheduleJobs[0].JobTitle);
			loaded.UpdateMembers(clone);
			Assert.Equal(clone.TargetPath, loaded.TargetPath);
			Assert.Equal("changed", loaded.ScheduleJobs[0].JobTitle);

			loaded.Delete();
			Assert.False(Directory.Exists(folder));
		}

		[Fact]
		public void GlobalSettingsDefaultThenRoundTrip()
		{
			string file = Path.Combine(GarsaLioGlobal.GetConfigPath(), "garsalio.config");
			// File.Delete allows an absent file, and with no file LoadSettings starts from its
			// defaults.
			File.Delete(file);
			GlobalSettings settings = GlobalSettings.LoadSettings();
			Assert.True(settings.UseSslWhenPossible);
			Assert.Equal(FirewallType.None, settings.FirewallType);

			settings.ProxyServer = "proxy.example";
			settings.ProxyPort = 1080;
			settings.FirewallType = FirewallType.Socks;
			settings.UseSslWhenPossible = false;
			settings.SaveSettings();
			Assert.True(File.Exists(file));
			GlobalSettings loaded = GlobalSettings.LoadSettings();
			// Deleted before the asserts, so a failing assert leaves no settings behind for other
			// tests.
			File.Delete(file);
			Assert.Equal("proxy.example", loaded.ProxyServer);
			Assert.Equal(1080, loaded.ProxyPort);
			Assert.Equal(FirewallType.Socks, loaded.FirewallType);
			Assert.False(loaded.UseSslWhenPossible);
		}
	}
}
