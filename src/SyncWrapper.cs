/*
 * Turns one SyncConfig into engine calls and runs them off the caller's thread. Synchronize fills
 * the inherited siteData, argVector and errorBuffer fields and adds the exclusion lists, then
 * starts Run. Run starts the engine call on a further thread, polls progress every 250 ms and
 * waits briefly for messages still in flight. It then posts SynchronizationFinished through the
 * AsyncOperation that Synchronize captured. Abort sets the flag in the shared arg vector that the
 * engine reads while it works. Config must be set before Synchronize, which dereferences it at
 * once.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace GarsaLio.GalvoNix
{
/// <summary>
/// Runs the synchronisation of one SyncConfig through the transfer engine, off the caller's thread.
/// </summary>
public class SyncWrapper: WrapperBase
{
	public event ProgressReportedEventHandler ProgressReported;
	public event EventHandler SynchronizationStarted;
	public event SynchronizationFinishedEventHandler SynchronizationFinished;

	private SyncConfig config;
	private AsyncOperation asyncOperation;
	private int deliveredMessages;

	public SyncConfig Config
	{
		get { return config; }
		set { config = value; }
	}

	/// <summary>
	/// Builds the engine's site data for a remote host with the settings cached in the config and the
	/// global proxy and firewall settings.
	/// </summary>
	internal static IntPtr NewSiteData(string host, Protocol protocol, ushort port, string user, string password,
		SyncConfig config, GlobalSettings globalSettings)
	{
		return new_rbp_site_data_w(host,
			(int)protocol,
			port,
			user,
			password,
			config.RemoteHome,
			string.Empty,
			config.FtpListCommand,
			config.FtpListType,
			config.UsePassive,
			config.LsFlags,
			config.RemoteArchiver,
			string.Empty, // remote_unarchiver_path
			0, // remote_archiver_type
			string.Empty, // remote_archive_flags
			string.Empty, // remote_unarchive_flags
			string.Empty, // remote_compress_path
			string.Empty, // remote_uncompress_path
			config.HasLsT,
			config.SftpAFlag,
			config.PreservesModDate,
			0,  // ssh_mode
			config.UseSsl,
			(int)config.SftpStatus,
			(int)config.SshStatus,
			(int)globalSettings.FirewallType,
			globalSettings.ProxyServer,
			globalSettings.ProxyUser,
			globalSettings.ProxyPassword,
			globalSettings.ProxyPort);
	}

	/// <summary>
	/// Hands the config to the engine and returns at once; SynchronizationFinished follows on the
	/// caller's context.
	/// </summary>
	public void Synchronize(bool isScheduled)
	{
		IntPtr site = IntPtr.Zero;
		string remotePath = null;
		if (!config.IsLocalSource || !config.IsLocalTarget)
		{
			string host = null;
			ushort port = 0;
			Protocol protocol = Protocol.None;
			config.GetRemoteURLParts(ref host, ref remotePath, ref port, ref protocol);
			// Percent escapes in the URL path are decoded, so "/my%20dir" reaches the engine as
			// "/my dir".
			remotePath = Uri.UnescapeDataString(remotePath);
			site = NewSiteData(host, protocol, port, config.RemoteUser, config.RemotePassword, config, GlobalSettings.LoadSettings());
			siteData = new HighLevelSiteData(site);
		}
		// Decided on the raw strings, so a list such as ";" turns filters on even though Items
		// yields nothing from it.
		bool useFilters = !string.IsNullOrEmpty(config.NamesToExclude)
			|| !string.IsNullOrEmpty(config.ExtensionsToExclude)
			|| !string.IsNullOrEmpty(config.PathsToExclude);
		argVector = new ArgVector(new_rbc_arg_vector_w(
			config.Opcode,
			(int)config.LoggingLevel,
			(int)RbcLogModule.RBODIFFLOGMODULE_ALL,
			1,
			config.SyncConfigName,
			config.RemoteCharacterEncoding.WebName,
			config.ConfigFolderPath,
			config.SourcePath,
			config.TargetPath,
			config.IsLocalSource ? null : remotePath,
			config.IsLocalTarget ? null : remotePath,
			config.PairKey,
			IntPtr.Zero,
			site,
			IntPtr.Zero,
			config.RemoteCharacterEncodingCodePage,
			config.ChecksumPolicy,
			useFilters ? 1 : 0,
			config.ExcludeDotFiles ? 1 : 0,
			0,
			isScheduled ? 1 : 0,
			config.PreviewOnly ? 1 : 0,
			config.IsOnePass ? 1 : 0,
			config.SyncMode,
			config.HasP1Completed,
			config.HasP2Completed,
			config.Flags));
		IntPtr args = ArgVector.WrappedStructurePointer;
		foreach (string name in Items(config.NamesToExclude))
			rbc_add_to_names_to_exclude(args, name, name);
		foreach (string extension in Items(config.ExtensionsToExclude))
			rbc_add_to_extensions_to_exclude(args, extension, extension);
		foreach (string path in Items(config.PathsToExclude))
			rbc_add_to_paths_to_exclude(args, path, path);
		errorBuffer = new ErrorBuffer(new_rbc_error_buffer(0));
		MessageReceived += new RbtpMessageReceivedEventHandler(CountMessage);
		// CreateOperation captures the caller's SynchronizationContext. When there is none, it
		// uses a default one that posts to the thread pool, and every Post below runs there.
		asyncOperation = AsyncOperationManager.CreateOperation(null);
		if (SynchronizationStarted != null)
			SynchronizationStarted(this, EventArgs.Empty);
		new Thread(new ThreadStart(Run)).Start();
	}

	/// <summary>
	/// Splits on both ';' and ',', drops empty entries and trims each one: "a.txt; b ,,c" gives
	/// "a.txt", "b" and "c", and an entry of only spaces remains as an empty string.
	/// </summary>
	private static string[] Items(string list)
	{
		if (string.IsNullOrEmpty(list))
			return new string[0];
		string[] items = list.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
		for (int i = 0; i < items.Length; i++)
			items[i] = items[i].Trim();
		return items;
	}

	private void CountMessage(object sender, RbtpMessageReceivedEventArgs e)
	{
		// Interlocked, because handlers may run on threads other than the one in Run that reads
		// the count.
		Interlocked.Increment(ref deliveredMessages);
	}

	/// <summary>
	/// Runs the engine, reports its progress while it works, and waits until the messages it sent have
	/// reached the handlers, so that they come before the end.
	/// </summary>
	private void Run()
	{
		IntPtr args = ArgVector.WrappedStructurePointer;
		IntPtr error = ErrorBuffer.WrappedStructurePointer;
		Thread engine = new Thread(delegate() { rbww_sync_folder(args, error); });
		engine.Start();
		while (!engine.Join(250))
			ReportProgress();
		ReportProgress();
		ArgVectorProgressInfo info = ArgVector.GetProgressInfo();
		// Waits in 50 ms steps, at most 100 of them (5 seconds). It stops sooner once the
		// delivered count reaches the engine's message count or there is no progress info.
		for (int i = 0; i < 100 && info != null && deliveredMessages < info.ProgressMessageCount; i++)
			Thread.Sleep(50);
		ArgVector.CleanUpStructure();
		SyncResult result = new SyncResult(ArgVector.Aborted, ErrorBuffer.ErrorCode, ErrorBuffer.IsFatalError);
		// PostOperationCompleted ends the AsyncOperation, and any later Post on it throws, so no
		// progress report may follow this; the engine thread has already ended here.
		asyncOperation.PostOperationCompleted(delegate(object state)
		{
			if (SynchronizationFinished != null)
				SynchronizationFinished(this, new SynchronizationFinishedEventArgs(result));
		}, null);
	}

	private void ReportProgress()
	{
		ArgVectorProgressInfo info = ArgVector.GetProgressInfo();
		if (ProgressReported != null && info != null)
		{
			asyncOperation.Post(delegate(object state)
			{
				if (ProgressReported != null)
					ProgressReported(this, new SyncProgressInfoEventArgs(info));
			}, null);
		}
	}

	public void Abort()
	{
		// Only sets the flag; the engine ends when it next checks it, and SynchronizationFinished
		// still follows with IsAborted read from the same flag.
		ArgVector.Aborted = true;
	}
}
}
