/*
 * Browses folders on a remote site through native calls. CreateArgVector builds one native
 * argument vector and site data on first use, from the connection properties, CurrentConfig,
 * EncodingInfo and the global settings, and later calls reuse them. InitRemoteHome loads "/" to
 * prime the connection, and CreateFolder and folder listings then use the same vector. EnumFolders
 * runs DoEnumFolders on a BackgroundWorker, which lists one folder and keeps only its
 * subdirectories. The outcome passes through the worker result to RunEnumFoldersCompleted, which
 * raises EnumFoldersFinished. A native call that returns 0 has failed, and its error buffer is
 * kept in errorBuffer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.ComponentModel;

namespace GarsaLio.GalvoNix
{
/// <summary>
/// This class is used to navigate folders on the remote site
/// </summary>
public class RemoteBrowsing: WrapperBase
{
	/*############################################################################*/
	#region public events definition

	private EnumFoldersFinishedEventHandler enumFoldersFinished;

	/// <summary>
	/// Add and remove lock on this instance, so handlers subscribed from several threads at once
	/// are not lost.
	/// </summary>
	public event EnumFoldersFinishedEventHandler EnumFoldersFinished
	{
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		add
		{
			enumFoldersFinished += value;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		remove
		{
			enumFoldersFinished -= value;
		}
	}
	#endregion
	
	/*############################################################################*/
	#region Private members
	
	private IntPtr site = IntPtr.Zero;
	/// <summary>
	/// Raw pointer of the native argument vector. CreateArgVector wraps this same pointer into
	/// argVector, and DoEnumFolders passes the raw pointer to rbp_load_dir directly.
	/// </summary>
	private IntPtr args = IntPtr.Zero;
	
	#endregion
	
	/*############################################################################*/
	#region properties

	private SyncConfig currentConfig = null;
	public SyncConfig CurrentConfig
	{
		get { return currentConfig; }
		set { currentConfig = value; }
	}

	/// <summary>
	/// Loaded once, when the instance is created, and passed to NewSiteData. A missing config file
	/// gives defaults, but other load errors propagate out of construction.
	/// </summary>
	private GlobalSettings globalSettings = GlobalSettings.LoadSettings();

	private System.Text.EncodingInfo encodingInfo = null;
	/// <summary>
	/// The setter raises EncodingInfoChanged on every assignment, even of an equal value. The field
	/// is read only in CreateArgVector, so a change affects only an arg vector built after it.
	/// </summary>
	public System.Text.EncodingInfo EncodingInfo
	{
		get { return encodingInfo; }
		set
		{
			encodingInfo = value;
			OnEncodingInfoChanged(new EventArgs());
		}
	}
	#endregion Properties

	/*############################################################################*/
	#region Event related stuff

	private EventHandler encodingInfoChanged;

	public event EventHandler EncodingInfoChanged
	{
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		add
		{
			encodingInfoChanged += value;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		remove
		{
			encodingInfoChanged -= value;
		}
	}
	
	private void OnEncodingInfoChanged(EventArgs e)
	{
		if (encodingInfoChanged!=null)
			encodingInfoChanged(this, e);
	}

	#endregion

	/*############################################################################*/
	#region Members

	private string remoteHost;
	private string userName;
	private ushort remotePort;
	private string password;
	private Protocol protocol;
	/// <summary>
	/// EnumFolders creates this lazily, and DoEnumFolders holds it on the worker thread for one
	/// listing pass. RunEnumFoldersCompleted drops it after a worker failure, so the next
	/// EnumFolders creates a fresh one.
	/// </summary>
	private Mutex waitMutex;
	private BackgroundWorker enumFolderWorker;
	private const int undef = -2;

	#endregion
	
	/*############################################################################*/
	#region Constructor
	
	public RemoteBrowsing()
	{
	}
	
	#endregion Constructor

	/*############################################################################*/
	#region Properties

	/// <summary>
	/// Gets or sets the FTPHost of the remote site
	/// </summary>
	public string RemoteHost
	{
		get 
		{
			return remoteHost;
		}
		set 
		{
			remoteHost = value;
		}
	}
	/// <summary>
	/// Gets or sets the user name which is used to logon
	/// </summary>
	public string UserName
	{
		get 
		{
			return userName;
		}
		set 
		{
			userName = value;
		}
	}
	/// <summary>
	/// Gets or sets the port which is used to connect
	/// </summary>
	public ushort RemotePort
	{
		get 
		{
			return remotePort;
		}
		set 
		{
			remotePort = value;
		}
	}
	/// <summary>
	/// Gets or sets the password which is used to connect
	/// </summary>
	public string Password
	{
		get 
		{
			return password;
		}
		set 
		{
			password = value;
		}
	}

	public Protocol Protocol
	{
		get { return protocol; }
		set { protocol = value; }
	}

	#endregion Properties

	/// <summary>
	/// Gets the home folder of the remote site.
	/// This method must be called before using RemoteHomeFolder, CreateFolder or EnumFolders.
	/// </summary>
	/// <returns>Returns 0 if an error occured.</returns>
	/*############################################################################*/
	public int InitRemoteHome()
	{
		// Builds the arg vector on first use, then loads "/" through the native layer. A nonzero
		// return means success. On 0, ownership of the error buffer moves to a new ErrorBuffer;
		// otherwise the buffer is freed here, so each buffer is either kept or freed, never both.
		IntPtr home = IntPtr.Zero;
		if (ArgVector == null)
		{
			CreateArgVector();
		}
		IntPtr error_buffer = WrapperBase.new_rbc_error_buffer(0);
		if (error_buffer == IntPtr.Zero)
			throw new Exception("No error buffer created");
		int retval = WrapperBase.rbp_load_dir(ArgVector.WrappedStructurePointer, error_buffer, ref home, "/", ApiStructureBase.RbcLoadDirMode.None);
		if (retval == 0)
			this.errorBuffer = new ErrorBuffer(error_buffer);
		else
			WrapperBase.free_rbc_error_buffer(ref error_buffer);
		return retval;
	}

	private void CreateArgVector()
	{
		// useFwall only chooses the log_modules argument below (119 with a config, 0 without). The
		// site data always gets a config, a fresh default one when CurrentConfig is null.
		bool useFwall = currentConfig != null;
		SyncConfig config = currentConfig ?? new SyncConfig();

		// Any protocol other than FTP, for example SSH, Unix or None, is sent as SFTP.
		Protocol protocol = this.Protocol;
		if (protocol != Protocol.FTP)
			protocol = Protocol.SFTP;

		site = SyncWrapper.NewSiteData(this.RemoteHost, protocol, this.RemotePort, this.UserName, this.Password, config, this.globalSettings);
		siteData = new HighLevelSiteData(site);

		// Without a config name the sync name falls back to "remote browsing". Without
		// EncodingInfo the encoding name is "None" and the code page is 0.
		args = WrapperBase.new_rbc_arg_vector_w(
			OperationCode.ListDirectory, // op
			2, // log_level
			useFwall?119:0, // log_modules
			0, // need_init
			string.IsNullOrEmpty(config.SyncConfigName)?"remote browsing":config.SyncConfigName, // sync_name
			this.encodingInfo==null?"None":this.encodingInfo.DisplayName, // encoding_name, using none for first attempt to get the home
			config.ConfigFolderPath, // config_folder_path
			null, // wsrc_path
			null, // wtarget_path
			null, // src_path
			null, // target_path
			null, // sync_id
			IntPtr.Zero, 
			site, 
			IntPtr.Zero, 
			this.encodingInfo==null?0:this.encodingInfo.CodePage, // remote_encoding
			RbpSyncChecksumPolicy.CKSUM_Never, // checksum_policy
			0, 
			0, 
			0, // root_only_sync
			0,  
			0, 
			0, 
			SyncMode.Automatic, // sync_mode
			0, // p1_run_result
			0, // p2_run_result
			SyncFlags.None);
		argVector = new ArgVector(args);
	}

	/// <summary>
	/// Retrieves folder list
	/// </summary>
	/// <param name="parentFolder">the folder where the search starts, when empty "/" is assumed</param>
	/*############################################################################*/
	public void EnumFolders(string parentFolder)
	{
		// Created once and reused by later calls.
		if (waitMutex == null)
		{
			waitMutex = new Mutex();
		}

		// Blocks the calling thread, polling once a second, until the previous worker clears
		// enumFolderWorker. That happens at the end of DoEnumFolders, or in
		// RunEnumFoldersCompleted after a failure, so only one listing runs at a time.
		while (enumFolderWorker != null)
		{
			System.Threading.Thread.Sleep(1000);
		}

		enumFolderWorker = new BackgroundWorker();
		enumFolderWorker.WorkerReportsProgress = false;
		enumFolderWorker.WorkerSupportsCancellation = true;
		enumFolderWorker.DoWork += new DoWorkEventHandler(DoEnumFolders);
		enumFolderWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunEnumFoldersCompleted);

		// parentFolder travels as the worker argument, and DoEnumFolders turns null or empty into
		// "/". The result arrives later through EnumFoldersFinished, raised on the context the
		// BackgroundWorker captured here.
		enumFolderWorker.RunWorkerAsync(parentFolder);
	}

	public string RemoteHomeFolder
	{
		get
		{
			SiteData.SiteData.CommonSiteData.CleanUpStructure();
			return SiteData.SiteData.CommonSiteData.HomeFolder;
		}
	}

	public void AbortEnumFolder()
	{
		if (enumFolderWorker != null)
		{
			// CancelAsync only sets CancellationPending, which the worker checks only after
			// rbp_load_dir returns, so the native batch op is cancelled as well. The cancelled run
			// then completes with Cancelled set and raises no EnumFoldersFinished.
			if (enumFolderWorker.IsBusy)
			{
				enumFolderWorker.CancelAsync();
			}
			// Close connection
			WrapperBase.rbp_cancel_batch_op(this.ArgVector.WrappedStructurePointer);

			System.Threading.Thread.Sleep(2000);
		}
	}

	public bool CreateFolder(string fullPath)
	{
		IntPtr error_buffer;
		int retval = 0;
		error_buffer = WrapperBase.new_rbc_error_buffer(0);
		if (error_buffer == IntPtr.Zero)
			throw new Exception("No error buffer created");
		retval = WrapperBase.rbp_newfile(ArgVector.WrappedStructurePointer, error_buffer, fullPath, ApiStructureBase.RbcFileType.Directory);
		// Returns false when the native call returns 0, keeping the error details in errorBuffer;
		// otherwise the buffer is freed and true is returned.
		if (retval == 0)
		{
			this.errorBuffer= new ErrorBuffer(error_buffer);
			return false;
		}
		else
		{
			WrapperBase.free_rbc_error_buffer(ref error_buffer);
		}

		return true;
	}

	
	private void OnEnumFoldersFinished(EnumFoldersFinishedEventArgs e)
	{
		if (enumFoldersFinished != null)
		{
			enumFoldersFinished(this, e);
		}
	}

	/// <summary>
	/// Runs on the worker thread. A pass that gets the mutex within 10 ms lists one folder and sets
	/// e.Result, except when it succeeded while cancellation was pending. Either way the loop ends
	/// after that pass.
	/// </summary>
	private void DoEnumFolders(object sender, DoWorkEventArgs e)
	{
		BackgroundWorker bw = (BackgroundWorker) sender;
		while (!bw.CancellationPending && e.Result == null)
		{
			// This thread owns the mutex until ReleaseMutex below, which must run on the same
			// thread.
			if (waitMutex.WaitOne(10, false))
			{
				string path = (string) e.Argument;
				bool success = false;
				if (string.IsNullOrEmpty(path))
					path = "/";
				List<object> folders = new List<object>();
				IntPtr cur_buf = IntPtr.Zero;
				ApiStructureBase.RbcFileInfo[] files = null;

				// Builds the arg vector here if InitRemoteHome was not called first.
				if (ArgVector == null)
				{
					CreateArgVector();
				}
				IntPtr error_buffer = WrapperBase.new_rbc_error_buffer(0);
				if (error_buffer == IntPtr.Zero)
					throw new Exception("No error buffer created");

				int returnValue = WrapperBase.rbp_load_dir(args, error_buffer, ref cur_buf, path, ApiStructureBase.RbcLoadDirMode.None);
				// Nonzero means the listing succeeded, even when no buffer came back; such a
				// success yields an empty folder list.
				if (returnValue != 0)
				{
					success = true;
					if (cur_buf != IntPtr.Zero)
					{
						ApiStructureBase.RbcParsedDirBuffer dirBuf = (ApiStructureBase.RbcParsedDirBuffer)Marshal.PtrToStructure(cur_buf, typeof(ApiStructureBase.RbcParsedDirBuffer));
						// Only counts from 1 to 32767 are copied. A count of 0 or a larger count
						// leaves files null, which gives a successful result with no folders.
						if ((dirBuf.rbc_number_of_lines > 0) && (dirBuf.rbc_number_of_lines < 32768))
						{
							// allocate file array
							files = new ApiStructureBase.RbcFileInfo[dirBuf.rbc_number_of_lines];

							long ip = dirBuf.rbc_line_bufs.ToInt64();
							int fileSize = Marshal.SizeOf(typeof(ApiStructureBase.RbcFileInfo));
							// get all file names and atributes form the buffer
							for (int line_ctr = 0; line_ctr < dirBuf.rbc_number_of_lines; line_ctr++)
							{
								// Entries lie back to back, so entry 2 starts at rbc_line_bufs + 2
								// × sizeof(RbcFileInfo).
								IntPtr offPtr = new IntPtr(ip + (line_ctr * fileSize));
								files[line_ctr] = (ApiStructureBase.RbcFileInfo)Marshal.PtrToStructure(offPtr, typeof(ApiStructureBase.RbcFileInfo));
							}
						}
					}
					if (cur_buf != IntPtr.Zero)
					{
						// PtrToStructure has copied each entry into managed memory, so the native
						// buffer can be freed before the entries are filtered.
						WrapperBase.free_rbc_parsed_dir_buffer(ref cur_buf);
					}
				}
				if (files != null)
				{
					if (!bw.CancellationPending)
					{
						if (success)
						{
							{
								foreach (ApiStructureBase.RbcFileInfo f in files)
								{
									// Keeps directories other than "." and ".."; each kept entry
									// is boxed into the object list.
									if (f.rbc_filetype == ApiStructureBase.RbcFileType.Directory
										&& f.rbc_file_name != "." && f.rbc_file_name != "..")
										folders.Add(f);
								}
							}
						}
					}
				}
				// On success the error buffer is freed. On failure it moves into errorBuffer, and
				// the result carries a RemoteCommunicationException built from its code and
				// message. A success during cancellation sets no result.
				if (!bw.CancellationPending && success != false)
				{
					e.Result = new EnumFoldersFinishedEventArgs(path, folders);
					WrapperBase.free_rbc_error_buffer(ref error_buffer);
				}
				else
				{
					if (!success)
					{
						this.errorBuffer = new ErrorBuffer(error_buffer);
						e.Result = new EnumFoldersFinishedEventArgs(path, new RemoteCommunicationException(ErrorBuffer.ErrorCode, ErrorBuffer.ErrorMessage));
					}
					else
					{
						WrapperBase.free_rbc_error_buffer(ref error_buffer);
					}
				}
				waitMutex.ReleaseMutex();
			}
		}
		// Marks the run as cancelled, so RunEnumFoldersCompleted raises nothing for it.
		e.Cancel = bw.CancellationPending;
		// Clearing the field releases any EnumFolders call waiting in its polling loop.
		enumFolderWorker = null;
	}

	private void RunEnumFoldersCompleted(object sender, RunWorkerCompletedEventArgs e)
	{
		// e.Error is set when DoEnumFolders threw, for example when no error buffer could be
		// created. The event then carries a null path and that exception.
		if (e.Error != null)
		{
			// the failed worker neither reset itself nor released its mutex
			enumFolderWorker = null;
			// Without these resets, the next EnumFolders would poll forever on the stale worker.
			waitMutex = null;
			OnEnumFoldersFinished(new EnumFoldersFinishedEventArgs(null, e.Error));
		}
		else if (!e.Cancelled)
		{
			// A run that was not cancelled always ended with e.Result set, so this cast yields an
			// event argument.
			OnEnumFoldersFinished((EnumFoldersFinishedEventArgs) e.Result);
		}
	}
}
}
