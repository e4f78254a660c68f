/*
 * Runs folder browsing and FTP syncs against a real local FTP server. As an xunit class fixture,
 * FtpServer starts once for the test class, and its Dispose stops the server and removes its
 * folder afterwards. Tests create folders and files directly under the server root. They then
 * check listings, created folders and error reporting through RemoteBrowsing, and an upload and a
 * download through saved SyncConfigs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GarsaLio.GalvoNix;
using Xunit;

namespace GalvoNix.Tests
{
	/// <summary>
	/// Debian's pyftpdlib on 127.0.0.1 and a free port, with write access to a temporary folder.
	/// </summary>
	public sealed class FtpServer : IDisposable
	{
		public const string User = "galvo";
		public const string Password = "nix-pw";
		public readonly string Root = Path.Combine(Path.GetTempPath(), "galvonix-ftp-" + Guid.NewGuid().ToString("N"));
		public readonly int Port;
		private readonly Process server;

		public FtpServer()
		{
			Directory.CreateDirectory(Root);
			// A listener bound to port 0 gets a free port from the system, which is read and then
			// released for the server to take.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			ProcessStartInfo start = new ProcessStartInfo("/usr/bin/python3",
				string.Format("-m pyftpdlib -i 127.0.0.1 -p {0} -w -d {1} -u {2} -P {3}", Port, Root, User, Password));
			start.UseShellExecute = false;
			// Stderr is redirected and drained by BeginErrorReadLine with an empty handler, so a
			// full pipe cannot stall the server.
			start.RedirectStandardError = true;
			server = Process.Start(start);
			server.ErrorDataReceived += delegate { };
			server.BeginErrorReadLine();
			// Tries a TCP connect up to 100 times, 100 ms apart, giving the server about 10
			// seconds to listen before the constructor throws.
			for (int i = 0; i < 100; i++)
			{
				try
				{
					using (new TcpClient("127.0.0.1", Port))
						return;
				}
				catch (SocketException)
				{
					Thread.Sleep(100);
				}
			}
			throw new Exception("the FTP server did not start");
		}

		public void Dispose()
		{
			server.Kill();
			server.WaitForExit();
			Directory.Delete(Root, true);
		}
	}

	public class RemoteTests : TestSupport, IClassFixture<FtpServer>
	{
		private readonly FtpServer ftp;

		public RemoteTests(FtpServer ftp)
		{
			this.ftp = ftp;
		}

		private RemoteBrowsing Browser(string password)
		{
			return new RemoteBrowsing { RemoteHost = "127.0.0.1", RemotePort = (ushort)ftp.Port, UserName = FtpServer.User, Password = password, Protocol = Protocol.FTP, CurrentConfig = new SyncConfig() };
		}

		private static EnumFoldersFinishedEventArgs Enum(RemoteBrowsing browser, string path)
		{
			EnumFoldersFinishedEventArgs result = null;
			ManualResetEvent finished = new ManualResetEvent(false);
			EnumFoldersFinishedEventHandler handler = delegate(object s, EnumFoldersFinishedEventArgs e) { result = e; finished.Set(); };
			browser.EnumFoldersFinished += handler;
			browser.EnumFolders(path);
			// EnumFolders reports through the event, so the wait limits a hang to 30 seconds and
			// fails the test then; removing the handler afterwards keeps later listings from
			// overwriting result.
			Assert.True(finished.WaitOne(30000));
			browser.EnumFoldersFinished -= handler;
			return result;
		}

		private static List<string> Names(EnumFoldersFinishedEventArgs e)
		{
			List<string> names = new List<string>();
			foreach (ApiStructureBase.RbcFileInfo f in e.Folders)
				names.Add(f.rbc_file_name);
			// Sorted so the order of the server's listing does not matter.
			names.Sort();
			return names;
		}

		[Fact]
		public void BrowseCreateAndReportErrors()
		{
			PassLicenceCheck();
			Directory.CreateDirectory(Path.Combine(ftp.Root, "browse/alpha"));
			Directory.CreateDirectory(Path.Combine(ftp.Root, "browse/beta"));
			File.WriteAllText(Path.Combine(ftp.Root, "browse/file.txt"), "not a folder");
			using (RemoteBrowsing browser = Browser(FtpServer.Password))
			{
				Assert.NotEqual(0, browser.InitRemoteHome());
				Assert.Equal("/", browser.RemoteHomeFolder);
				// file.txt is absent because a listing holds folders only.
				Assert.Equal(new[] { "alpha", "beta" }, Names(Enum(browser, "/browse")).ToArray());
				Assert.True(browser.CreateFolder("/browse/gamma"));
				Assert.True(Directory.Exists(Path.Combine(ftp.Root, "browse/gamma")));
				Assert.Equal(new[] { "alpha", "beta", "gamma" }, Names(Enum(browser, "/browse")).ToArray());
				// A failure comes back as the event's Exception rather than being thrown from
				// EnumFolders.
				Assert.IsType<RemoteCommunicationException>(Enum(browser, "/browse/missing").Exception);
			}
			using (RemoteBrowsing browser = Browser(FtpServer.Password))
			{
				// A browser with no current config can still log in and list; the new gamma folder
				// lists as empty.
				browser.CurrentConfig = null;
				Assert.NotEqual(0, browser.InitRemoteHome());
				Assert.Empty(Enum(browser, "/browse/gamma").Folders);
			}
			using (RemoteBrowsing browser = Browser("wrong"))
			{
				Assert.Equal(0, browser.InitRemoteHome());
				// A wrong password makes InitRemoteHome return 0 and marks the error as fatal, and
				// later listings fail through the event.
				Assert.Equal(1, browser.ErrorBuffer.IsFatalError);
				Assert.IsType<RemoteCommunicationException>(Enum(browser, "/").Exception);
			}
		}

		[Fact]
		public void UploadThenDownload()
		{
			PassLicenceCheck();
			MakeFile("src/a.txt", "alpha");
			MakeFile("src/sub/b.txt", "beta");
			Directory.CreateDirectory(Path.Combine(ftp.Root, "site/stale"));
			File.WriteAllText(Path.Combine(ftp.Root, "site/stale/old.txt"), "only on the server");
			string url = "ftp://127.0.0.1:" + ftp.Port + "/site";
			SyncConfig upload = new SyncConfig { SourcePath = Path.Combine(Temp, "src"), TargetPath = url, Opcode = OperationCode.SyncLTR, RemoteUser = FtpServer.User, RemotePassword = FtpServer.Password, SyncMode = SyncMode.Mirror };
			upload.Save();
			Assert.Equal(0, RunSync(upload).Result.ErrorCode);
			Assert.Equal(SyncConfigState.Completed, upload.SyncConfigState);
			Assert.Equal("beta", File.ReadAllText(Path.Combine(ftp.Root, "site/sub/b.txt")));
			// Mirror mode also removes the stale folder on the server, which has no local
			// counterpart.
			Assert.False(Directory.Exists(Path.Combine(ftp.Root, "site/stale")));
			Assert.Equal("/", upload.RemoteHome);
			Assert.Equal(Protocol.FTP, upload.RemoteProtocol);

			SyncConfig download = new SyncConfig { SourcePath = url, TargetPath = Path.Combine(Temp, "back"), Opcode = OperationCode.SyncRTL, RemoteUser = FtpServer.User, RemotePassword = FtpServer.Password };
			download.Save();
			RunSync(download);
			Assert.Equal(SyncConfigState.Completed, download.SyncConfigState);
			Assert.Equal("alpha", File.ReadAllText(Path.Combine(Temp, "back/a.txt")));
			Assert.Equal("beta", File.ReadAllText(Path.Combine(Temp, "back/sub/b.txt")));
		}
	}
}
