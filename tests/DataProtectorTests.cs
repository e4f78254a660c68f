/*
 * Checks that phrase-based and store-based DataProtector encryption return the data only with the
 * same phrase and unaltered bytes. It also checks that repeated calls do not hold on to their
 * buffers, and that a saved remote password cannot be read in the config file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using GarsaLio.GalvoNix;
using Xunit;

namespace GalvoNix.Tests
{
	public class DataProtectorTests : TestSupport
	{
		[Fact]
		public void DataComesBackOnlyWithTheSamePhrase()
		{
			string secret = DataProtector.Encrypt("pässwörd", "phrase");
			Assert.DoesNotContain("pässwörd", secret);
			Assert.Equal("pässwörd", DataProtector.Decrypt(secret, "phrase"));
			Assert.Null(DataProtector.Decrypt(secret, "another phrase"));
			byte[] altered = Convert.FromBase64String(secret);
			// Flips the lowest bit of the last byte; altered cipher text must yield null, just as
			// a wrong phrase does.
			altered[altered.Length - 1] ^= 1;
			Assert.Null(DataProtector.Decrypt(Convert.ToBase64String(altered), "phrase"));

			DataProtector user = new DataProtector(Store.UserStore);
			byte[] data = { 1, 2, 3, 4 };
			Assert.Equal(data, user.Decrypt(user.Encrypt(data)));
		}

		[Fact]
		public void EncryptAndDecryptFreeTheirBuffers()
		{
			DataProtector machine = new DataProtector(Store.MachineStore);
			// Each of 100 rounds passes 1 MiB through one encryption and two decryptions, about
			// 300 MiB in all. The working set may grow by at most 100 MiB, and only that upper
			// bound is checked.
			byte[] data = new byte[1 << 20], phrase = { 1 }, other = { 2 };
			long before = ResidentMegabytes();
			for (int i = 0; i < 100; i++)
			{
				byte[] cipher = machine.Encrypt(data, phrase);
				Assert.NotNull(machine.Decrypt(cipher, phrase));
				Assert.Null(machine.Decrypt(cipher, other));
			}
			Assert.InRange(ResidentMegabytes() - before, long.MinValue, 100);
		}

		private static long ResidentMegabytes()
		{
			GC.Collect();
			GC.WaitForPendingFinalizers();
			using (Process process = Process.GetCurrentProcess())
				return process.WorkingSet64 >> 20;
		}

		[Fact]
		public void SavedPasswordIsEncrypted()
		{
			SyncConfig config = new SyncConfig { SourcePath = Temp, TargetPath = "ftp://127.0.0.1/dir", Opcode = OperationCode.SyncLTR, RemoteUser = "user", RemotePassword = "s3cret-pw" };
			config.Save();
			Assert.DoesNotContain("s3cret-pw", File.ReadAllText(config.ConfigFilePath, Encoding.Unicode));
			SyncConfig loaded = SyncConfig.LoadConfig(SyncConfig.GetConfigFilePathForKey(config.PairKey));
			Assert.Equal("s3cret-pw", loaded.RemotePassword);
			Assert.Equal("user", loaded.RemoteUser);
		}
	}
}
