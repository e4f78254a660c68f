/*
 * Holds one sync pair's settings and drives a run of it. Those settings are source and target
 * paths, direction, remote server details, exclusions, schedule and logging. Settings are stored
 * as UTF-16 XML in a folder named after PairKey under the global config root. Save first calls
 * UpdateInternalProperties to settle PairKey and encrypt the password into UserInfo, and
 * LoadConfig reverses this. StartSync hands this config to a SyncWrapper whose events come back
 * here: messages go to a log file and a text message board, progress is forwarded, and the finish
 * handler sets SyncConfigState, saves and raises SynchronizationFinished. StartSchedule arms a
 * StartedScheduleJob for the next job, which runs a sync in process or, in the service app, in a
 * separate runner process.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace GarsaLio.GalvoNix
{
	/// <summary>
	/// Most setters raise PropertyChanged with the property name, while SshStatus, SftpStatus,
	/// IsCurrentConfig, PreviewOnly, NeedReinit and LastSyncTime store silently. Clone and
	/// UpdateMembers let a caller edit a copy and then copy its fields back.
	/// </summary>
	public class SyncConfig: ICloneable, INotifyPropertyChanged
	{
		/// <summary>
		/// Backing delegates for the three custom events below; the accessors guard changes to them
		/// and the code invokes these fields directly.
		/// </summary>
		private SyncConfigStateChangedEventHandler syncConfigStateChanged;
		private SynchronizationFinishedEventHandler synchronizationFinished;
		private ProgressReportedEventHandler progressReported;

		/// <summary>
		/// Sync direction; TypeText, IsLocalSource, IsLocalTarget and GetRemoteURLParts all branch
		/// on it, and the first three treat an unlisted value like SyncLTL.
		/// </summary>
		private OperationCode opcode = OperationCode.SyncLTL;
		private ApiStructureBase.RbcProtocolStatus sshStatus;
		/// <summary>
		/// Fields carrying SkipUpdateMembers keep their own value when UpdateMembers copies an
		/// edited clone back, so run state such as the log path, abort flag, sync time and started
		/// schedule jobs survives.
		/// </summary>
		[SkipUpdateMembers]
		private string lastLogPath;
		
		/// <summary>
		/// Set to 1 or 0 from the global settings when the instance is built; ClearRemoteSettings
		/// repeats this lookup and loadSettingsFromSiteData overwrites it for FTP sites.
		/// </summary>
		private int useSsl = GlobalSettings.LoadSettings().UseSslWhenPossible ? 1:0; // fix default or fix server
		/// <summary>
		/// Starts at -1, which ClearRemoteSettings and InitSettings restore;
		/// loadSettingsFromSiteData can replace it for FTP sites.
		/// </summary>
		private int usePassive = -1;  // fix default or fix server
		private int ftpListCommand = -1; // fix default or fix server
		/// <summary>
		/// Starts at 3, which ClearRemoteSettings restores, while InitSettings sets 0.
		/// </summary>
		private int ftpListType = 3;  // fix default 
		private int hasLsT = -1;  // fix default or fix server
		private ApiStructureBase.RbcProtocolStatus sftpStatus;
		private int sftpAFlag = -1;  // fix default or fix server
		private int preservesModDate = -1;  // fix default or fix server

		private string syncWillRunAfter;
		private string remoteHome;
		private string remoteDisplayPath;
		private string remoteExternalPath;
		/// <summary>
		/// Only LoadConfig clears this, so a config counts as new until it has been read from disk.
		/// </summary>
		private bool isNew = true;
		private string extensionsToExclude = string.Empty;
		/// <summary>
		/// The plain-text password is kept only in memory; the property is XmlIgnore and the
		/// encrypted copy is serialized through UserInfo.
		/// </summary>
		private string remotePassword = "";

		private string remoteShellOptions;
		private string remoteShell;
		private string remoteArchiver;
        private string userInfo;

		private string remoteUncompress;
		private string remoteCompress;
		private string lsFlags;

		private bool isOnePass;
		private int hasP1Completed;
		private int hasP2Completed;
		private AANextAction nextActionTag;
		private Protocol remoteProtocol;
	
		[SkipUpdateMembers]
		private bool previewOnly;
		[SkipUpdateMembers]
		private bool isCurrentConfig;
		[SkipUpdateMembers]
		public bool isRunningInBackground;

		private string namesToExclude = string.Empty;
		private string pathsToExclude = string.Empty;

		private int configFormatVersion;
		private int changeCount;
		[SkipUpdateMembers]
		private bool aborting;
		private SyncConfigState syncConfigState;
		private bool excludeDotFiles;
		private bool needReinit;
		private SyncFlags flags;
		private bool useSchedule;
		private string sourcePath;

		private string dictVersion;
		private SyncMode syncMode = SyncMode.Automatic;
		private string syncConfigName;
		private string pairKey;
		private AALoggingLevel loggingLevel = AALoggingLevel.SyncEventsOnly;
		private RbpSyncChecksumPolicy checksumPolicy;
		/// <summary>
		/// Defaults to the code page of Encoding.GetEncoding(0), the platform default encoding;
		/// ClearRemoteSettings restores the same value.
		/// </summary>
		private int remoteCharacterEncodingCodePage = Encoding.GetEncoding(0).CodePage;
		private string targetPath;
		private string remoteUser;
		/// <summary>
		/// Created lazily by the ScheduleJobs getter, so reads through the property never return
		/// null.
		/// </summary>
		private ScheduleJobCollection scheduleJobs;
		[SkipUpdateMembers]
		private string _pidPath;
		[SkipUpdateMembers]
		private string _abortFilePath;
		private string configFilePath;
		private string configFolderPath;
		[SkipUpdateMembers]
		private DateTime lastSyncTime;

		// create an event to handle when a property changes
		public event PropertyChangedEventHandler PropertyChanged;
		
		/// <summary>
		/// Non-null while a run started by StartSync is active; CloseSynchronization clears it, and
		/// StartSync does nothing while it is set.
		/// </summary>
		private SyncWrapper syncWrapper;
		/// <summary>
		/// Text shown in the GUI; AddToMessageBoard appends to it and empties it once it grows past
		/// 100000 characters.
		/// </summary>
		private string messageBoard = string.Empty;
		[XmlIgnore]
		private FileStream logStream;
		[XmlIgnore]
		private TextWriter logWriter;
		/// <summary>
		/// Static, so log writes from every config in the process are serialized, not only writes
		/// to one file.
		/// </summary>
		private static object logLock = new object();
		[SkipUpdateMembers]
		private StartedScheduleJob startedScheduleJob;
		[SkipUpdateMembers]
		private StartedScheduleJob runningScheduleJob;
		/// <summary>
		/// _logCount/_flushedLogCount and _guiLogCount/_displayedLogCount are counter pairs.
		/// NeedsLogFlush and NeedsDisplay report pending work while the first counter of a pair is
		/// ahead, and FlushLog and DidDisplay bring the second one level.
		/// </summary>
		private long _logCount;
		private long _guiLogCount;
		private long _displayedLogCount;
		private long _flushedLogCount;

		/// <summary>
		/// The add and remove accessors are MethodImplOptions.Synchronized, so they lock this
		/// instance and two threads subscribing at once cannot lose a handler.
		/// </summary>
		public event SyncConfigStateChangedEventHandler SyncConfigStateChanged
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				syncConfigStateChanged += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				syncConfigStateChanged -= value;
			}
		}

		public event SynchronizationFinishedEventHandler SynchronizationFinished
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				synchronizationFinished += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				synchronizationFinished -= value;
			}
		}

		public event ProgressReportedEventHandler ProgressReported
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				progressReported += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				progressReported -= value;
			}
		}
		
		

		public ApiStructureBase.RbcProtocolStatus SshStatus
		{
			get
			{
				return sshStatus;
			}
			set
			{
				sshStatus = value;
			}
		}
		

		
		public OperationCode Opcode
		{
			get
			{
				return opcode;
			}
			set
			{
				opcode = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Opcode"));
			}
		}

		

		public string LastLogPath
		{
			get
			{
				return lastLogPath;
			}
			set
			{
				lastLogPath = value;
				OnPropertyChanged(new PropertyChangedEventArgs("LastLogPath"));
			}
		}

		
		
		/// <summary>
		/// Tries PairKey_0.log, PairKey_1.log and so on in the global log folder and keeps the
		/// first name that does not exist; if _0 and _1 exist it picks _2. It assigns the field
		/// directly, so no PropertyChanged is raised.
		/// </summary>
		public void ResetLastLogPath()
		{
			int v=0;
			string testPath = null;
			do 
			{
				testPath = GarsaLioGlobal.GetLogPath()+PairKey+"_"+v+".log";
				v++;
			} while (File.Exists(testPath));
			lastLogPath = testPath;
		}

		public ApiStructureBase.RbcProtocolStatus SftpStatus
		{
			get
			{
				return sftpStatus;
			}
			set
			{
				sftpStatus = value;
			}
		}
		

		public string SyncWillRunAfter
		{
			get
			{
				return syncWillRunAfter;
			}
			set
			{
				syncWillRunAfter = value;
				OnPropertyChanged(new PropertyChangedEventArgs("SyncWillRunAfter"));
			}
		}
		
		

		public string RemoteHome
		{
			get
			{
				return remoteHome;
			}
			set
			{
				remoteHome = value;
				OnPropertyChanged(new PropertyChangedEventArgs("RemoteHome"));
			}
		}
		
		

		public string RemoteDisplayPath
		{
			get
			{
				return remoteDisplayPath;
			}
			set
			{
				remoteDisplayPath = value;
				OnPropertyChanged(new PropertyChangedEventArgs("RemoteDisplayPath"));
			}
		}
		
		

		public string RemoteExternalPath
		{
			get
			{
				return remoteExternalPath;
			}
			set
			{
				remoteExternalPath = value;
				OnPropertyChanged(new PropertyChangedEventArgs("RemoteExternalPath"));
			}
		}
		
		

		public string LsFlags
		{
			get
			{
				return lsFlags;
			}
			set
			{
				lsFlags = value;
				OnPropertyChanged(new PropertyChangedEventArgs("LsFlags"));
			}
		}
		
		

		public string RemoteShellOptions
		{
			get
			{
				return remoteShellOptions;
			}
			set
			{
				remoteShellOptions = value;
				OnPropertyChanged(new PropertyChangedEventArgs("RemoteShellOptions"));
			}
		}
		
		

		public string RemoteShell
		{
			get
			{
				return remoteShell;
			}
			set
			{
				remoteShell = value;
				OnPropertyChanged(new PropertyChangedEventArgs("RemoteShell"));
			}
		}
		
		

		public string RemoteArchiver
		{
			get
			{
				return remoteArchiver;
			}
			set
			{
				remoteArchiver = value;
				OnPropertyChanged(new PropertyChangedEventArgs("RemoteArchiver"));
			}
		}
		
		

		public string UserInfo
		{
			get
			{
				return userInfo;
			}
			set
			{
				userInfo = value;
				OnPropertyChanged(new PropertyChangedEventArgs("UserInfo"));
			}
		}
		
		

		public string RemoteUncompress
		{
			get
			{
				return remoteUncompress;
			}
			set
			{
				remoteUncompress = value;
				OnPropertyChanged(new PropertyChangedEventArgs("RemoteUncompress"));
			}
		}
		
		

		public string RemoteCompress
		{
			get
			{
				return remoteCompress;
			}
			set
			{
				remoteCompress = value;
				OnPropertyChanged(new PropertyChangedEventArgs("RemoteCompress"));
			}
		}
		
		

		public int UseSsl
		{
			get
			{
				return useSsl;
			}
			set
			{
				useSsl = value;
				OnPropertyChanged(new PropertyChangedEventArgs("UseSsl"));
			}
		}
		
		

		public int UsePassive
		{
			get
			{
				return usePassive;
			}
			set
			{
				usePassive = value;
				OnPropertyChanged(new PropertyChangedEventArgs("UsePassive"));
			}
		}
		
		

		public bool IsOnePass
		{
			get
			{
				return isOnePass;
			}
			set
			{
				isOnePass = value;
				OnPropertyChanged(new PropertyChangedEventArgs("IsOnePass"));
			}
		}
		
		

		public int HasP1Completed
		{
			get
			{
				return hasP1Completed;
			}
			set
			{
				hasP1Completed = value;
				OnPropertyChanged(new PropertyChangedEventArgs("HasP1Completed"));
			}
		}
		
		

		public int HasP2Completed
		{
			get
			{
				return hasP2Completed;
			}
			set
			{
				hasP2Completed = value;
				OnPropertyChanged(new PropertyChangedEventArgs("HasP2Completed"));
			}
		}
		
		

		public int FtpListCommand
		{
			get
			{
				return ftpListCommand;
			}
			set
			{
				ftpListCommand = value;
				OnPropertyChanged(new PropertyChangedEventArgs("FtpListCommand"));
			}
		}
		
		

		public int FtpListType
		{
			get
			{
				return ftpListType;
			}
			set
			{
				ftpListType = value;
				OnPropertyChanged(new PropertyChangedEventArgs("FtpListType"));
			}
		}
		
		

		public int HasLsT
		{
			get
			{
				return hasLsT;
			}
			set
			{
				hasLsT = value;
				OnPropertyChanged(new PropertyChangedEventArgs("HasLsT"));
			}
		}
		
		

		public int SftpAFlag
		{
			get
			{
				return sftpAFlag;
			}
			set
			{
				sftpAFlag = value;
				OnPropertyChanged(new PropertyChangedEventArgs("SftpAFlag"));
			}
		}
		
		

		public int PreservesModDate
		{
			get
			{
				return preservesModDate;
			}
			set
			{
				preservesModDate = value;
				OnPropertyChanged(new PropertyChangedEventArgs("PreservesModDate"));
			}
		}
		
		

		public AANextAction NextActionTag
		{
			get
			{
				return nextActionTag;
			}
			set
			{
				nextActionTag = value;
				OnPropertyChanged(new PropertyChangedEventArgs("NextActionTag"));
			}
		}
		
		

		public Protocol RemoteProtocol
		{
			get
			{
				return remoteProtocol;
			}
			set
			{
				remoteProtocol = value;
				OnPropertyChanged(new PropertyChangedEventArgs("RemoteProtocol"));
			}
		}
		
		
		
		/// <summary>
		/// Returns every server-derived setting to its starting value along with the remote paths
		/// and protocol. UseSsl is read again from the global settings, and both protocol status
		/// values go back to TestInit.
		/// </summary>
		public void ClearRemoteSettings()
		{
			RemoteExternalPath = null;
			RemoteDisplayPath = null;
			RemoteProtocol = Protocol.None;
			RemoteCharacterEncodingCodePage = Encoding.GetEncoding(0).CodePage;

			RemoteHome = null;
			RemoteProtocol = Protocol.None;
			HasLsT = -1;
			LsFlags = null;
			FtpListCommand = -1;
			FtpListType = 3;
			UseSsl = GlobalSettings.LoadSettings().UseSslWhenPossible ? 1:0;
			UsePassive = -1;
			RemoteArchiver = null;
			RemoteCompress = null;
			RemoteUncompress = null;
			RemoteShell = null;
			RemoteShellOptions = null;
			SftpAFlag = -1;
			PreservesModDate = -1;
			SshStatus = ApiStructureBase.RbcProtocolStatus.TestInit;
			SftpStatus = ApiStructureBase.RbcProtocolStatus.TestInit;
		}

		public int ConfigFormatVersion
		{
			get
			{
				return configFormatVersion;
			}
			set
			{
				configFormatVersion = value;
				OnPropertyChanged(new PropertyChangedEventArgs("ConfigFormatVersion"));
			}
		}

		public int ChangeCount
		{
			get
			{
				return changeCount;
			}
			set
			{
				changeCount = value;
				OnPropertyChanged(new PropertyChangedEventArgs("ChangeCount"));
			}
		}

		/// <summary>
		/// Read-only; only LoadConfig sets the field to false.
		/// </summary>
		[XmlIgnore]
		public bool IsNew
		{
			get
			{
				return isNew;
			}
		}

		[XmlIgnore]
		public bool IsCurrentConfig
		{
			get
			{
				return isCurrentConfig;
			}
			set
			{
				isCurrentConfig = value;
			}
		}

		[XmlIgnore]
		public bool PreviewOnly
		{
			get
			{
				return previewOnly;
			}
			set
			{
				previewOnly = value;
			}
		}

		/// <summary>
		/// Set by AbortSync and cleared by CloseSynchronization or by an error result; the finish
		/// handler reads it before clearing to decide on Aborted.
		/// </summary>
		public bool Aborting
		{
			get
			{
				return aborting;
			}
		}

		public SyncConfigState SyncConfigState
		{
			get
			{
				return syncConfigState;
			}
			set
			{
				// The state-changed event fires only on a real change and carries both the old and
				// the new state.
				if (syncConfigState != value)
				{
					SyncConfigState oldValue = syncConfigState;
					syncConfigState = value;
					OnSyncConfigStateChanged(new SyncConfigStateChangedEventArgs(oldValue,value));
				}
			}
		}

		private void OnSyncConfigStateChanged(SyncConfigStateChangedEventArgs e)
		{
			if (syncConfigStateChanged != null)
			{
				syncConfigStateChanged(this,e);
			}
		}

		public bool ExcludeDotFiles
		{
			set
			{
				excludeDotFiles = value;
				OnPropertyChanged(new PropertyChangedEventArgs("ExcludeDotFiles"));
			}
			get
			{
				return excludeDotFiles;
			}
		}

		public string ExtensionsToExclude
		{
			get
			{
				return extensionsToExclude;
			}
			set
			{
				extensionsToExclude = value;
				OnPropertyChanged(new PropertyChangedEventArgs("ExtensionsToExclude"));
			}
		}

		[XmlIgnore]
		public string RemotePassword
		{
			get
			{
				return remotePassword;
			}
			set
			{
				remotePassword = value;
				OnPropertyChanged(new PropertyChangedEventArgs("RemotePassword"));
			}
		}

		public bool NeedReinit
		{
			set
			{
				needReinit = value;
			}
			get
			{
				return needReinit;
			}
		}

		

		public SyncFlags Flags
		{
			get
			{
				return flags;
			}
			set
			{
				flags = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Flags"));
			}
		}

		

		public string NamesToExclude
		{
			get
			{
				return namesToExclude;
			}
			set
			{
				namesToExclude = value;
				OnPropertyChanged(new PropertyChangedEventArgs("NamesToExclude"));
			}
		}

        public string PathsToExclude
		{
			get
			{
				return pathsToExclude;
			}
			set
			{
				pathsToExclude = value;
				OnPropertyChanged(new PropertyChangedEventArgs("PathsToExclude"));
			}
		}
		
		

		public bool UseSchedule
		{
			get
			{
				return useSchedule;
			}
			set
			{
				useSchedule = value;
				OnPropertyChanged(new PropertyChangedEventArgs("UseSchedule"));
			}
		}
		
		

		public string SourcePath
		{
			get
			{
				return sourcePath;
			}
			set
			{
				sourcePath = value;
				OnPropertyChanged(new PropertyChangedEventArgs("SourcePath"));
			}
		}

		public string DictVersion
		{
			get
			{
				return dictVersion;
			}
			set
			{
				dictVersion = value;
				OnPropertyChanged(new PropertyChangedEventArgs("DictVersion"));
			}
		}
		
		

		public SyncMode SyncMode
		{
			get
			{
				return syncMode;
			}
			set
			{
				syncMode = value;
				OnPropertyChanged(new PropertyChangedEventArgs("SyncMode"));
			}
		}
		
		

		/// <summary>
		/// With no stored name but a PairKey, the getter builds a name and caches it in the field
		/// without PropertyChanged. An empty Source or Target gives the key itself; otherwise the
		/// name is host_Source_Target_key4, or Source_Target_key4 with no host, where key4 is the
		/// first four characters of PairKey. Example: key 98765432, SourcePath C:\data\photos, and
		/// an ftp TargetPath with host srv whose last folder is web, under SyncLTR, gives
		/// srv_photos_web_9876. The GetRemoteURLParts call may also write RemoteProtocol.
		/// </summary>
		public string SyncConfigName
		{
			get
			{
				if (string.IsNullOrEmpty(syncConfigName)
					&& ! string.IsNullOrEmpty(pairKey))
				{
					string nShortKey = PairKey.Substring(0,4);
					if (string.IsNullOrEmpty(Source) 
						|| string.IsNullOrEmpty(Target))
					{
						syncConfigName = PairKey;
						return syncConfigName;
					}
					Protocol rProto = Protocol.None;
					string rHost = null;
					string rPath = null;
					ushort rPort = 0;
					GetRemoteURLParts(ref rHost,ref rPath,ref rPort,ref rProto);
					if (! string.IsNullOrEmpty(rHost))
					{
						syncConfigName = rHost+"_"+Source+"_"+Target+"_"+nShortKey;
					}
					else
					{
						syncConfigName = Source+"_"+Target+"_"+nShortKey;
					}
				}
				return syncConfigName;
			}
			set
			{
				syncConfigName = value;
				OnPropertyChanged(new PropertyChangedEventArgs("SyncConfigName"));
			}
		}
		
		

		public string PairKey
		{
			get
			{
				return pairKey;
			}
			set
			{
				pairKey = value;
				OnPropertyChanged(new PropertyChangedEventArgs("PairKey"));
			}
		}

		public AALoggingLevel LoggingLevel
		{
			get
			{
				return loggingLevel;
			}
			set
			{
				loggingLevel = value;
				OnPropertyChanged(new PropertyChangedEventArgs("LoggingLevel"));
			}
		}
		
		public RbpSyncChecksumPolicy ChecksumPolicy
		{
			get
			{
				return checksumPolicy;
			}
			set
			{
				checksumPolicy = value;
				OnPropertyChanged(new PropertyChangedEventArgs("ChecksumPolicy"));
			}
		}

		public int RemoteCharacterEncodingCodePage
		{
			get
			{
				return remoteCharacterEncodingCodePage;
			}
			set
			{
				remoteCharacterEncodingCodePage = value;
				OnPropertyChanged(new PropertyChangedEventArgs("RemoteCharacterEncodingCodePage"));
			}
		}

		[XmlIgnore]
		public Encoding RemoteCharacterEncoding
		{
			get
			{
				// Builds a new Encoding from the stored code page on every read; only the code
				// page itself is serialized.
				return Encoding.GetEncoding(RemoteCharacterEncodingCodePage);
			}
			set
			{
				// Null is refused because only value.CodePage is stored; a valid set raises change
				// notices for both the code page property and this one.
				if (value == null)
				{
					throw new System.NullReferenceException();
				}
				RemoteCharacterEncodingCodePage = value.CodePage;
				OnPropertyChanged(new PropertyChangedEventArgs("RemoteCharacterEncoding"));
			}
		}

		public string TargetPath
		{
			get
			{
				return targetPath;
			}
			set
			{
				targetPath = value;
				OnPropertyChanged(new PropertyChangedEventArgs("TargetPath"));
			}
		}
		
		

		public string RemoteUser
		{
			get
			{
				return remoteUser;
			}
			set
			{
				remoteUser = value;
				OnPropertyChanged(new PropertyChangedEventArgs("RemoteUser"));
			}
		}
		
		

		public ScheduleJobCollection ScheduleJobs
		{
			get
			{
				if (scheduleJobs == null)
				{
					scheduleJobs = new ScheduleJobCollection();
				}
				return scheduleJobs;
			}
			set
			{
				scheduleJobs = value;
				OnPropertyChanged(new PropertyChangedEventArgs("ScheduleJobs"));
			}
		}

		/// <summary>
		/// Returns the config root plus PairKey. The result is null when PairKey is empty, which
		/// also keeps ConfigFolderPath from caching a value.
		/// </summary>
		public string GetConfigFolderPath()
		{
			if (string.IsNullOrEmpty(PairKey))
			{
				Console.WriteLine("PairKey is empty, cannot determine config path.");
				return null;
			}
			return GarsaLioGlobal.GetConfigPath()+@"\"+PairKey;
		}

		/// <summary>
		/// The file is PairKey.aac inside the key folder, the same layout that LoadConfig rebuilds
		/// from a folder name.
		/// </summary>
		public string GetConfigFilePath()
		{
			return GetConfigFolderPath()+@"\"+PairKey+".aac";
		}

		/// <summary>
		/// Returns the per-key folder, config root plus key, with no file name; the result is null
		/// if either part is empty.
		/// </summary>
		public static string GetConfigFilePathForKey(string aPairKey)
		{
			string nConfigPath = GarsaLioGlobal.GetConfigPath();
			if (! string.IsNullOrEmpty(nConfigPath)
				&& ! string.IsNullOrEmpty(aPairKey))
			{
				return nConfigPath+@"\"+aPairKey;
			}
			return null;
		}

		/// <summary>
		/// Service runs and GUI runs use different suffixes in the config folder, .servpid and
		/// .pid; GetSyncPidFilePath picks one with ISGuiApp.
		/// </summary>
		public string GetServiceSyncPidPath()
		{
			return ConfigFolderPath+@"\"+PairKey+".servpid";
		}

		public string GetGuiSyncPidPath()
		{
			return ConfigFolderPath+@"\"+PairKey+".pid";
		}

		/// <summary>
		/// Returns the pid path
		/// </summary>
		public string GetSyncPidFilePath()
		{
			// The choice is made once per instance, and later calls return the cached path.
			if (_pidPath == null)
			{
				if (GarsaLioGlobal.ISGuiApp())
				{
					_pidPath = GetGuiSyncPidPath();
				}
				else
				{
					_pidPath = GetServiceSyncPidPath();
				}
			}
			return _pidPath;
		}

		/// <summary>
		/// Returns the abort file path
		/// </summary>
		public string GetAbortFilePath()
		{
			if (_abortFilePath == null)
			{
				_abortFilePath = ConfigFolderPath+@"\"+PairKey+".abort";
			}
			return _abortFilePath;
		}
	

		[XmlIgnore]
		public string ConfigFilePath
		{
			get
			{
				// An empty value is recomputed on every read, so caching only takes hold once
				// PairKey is known; ConfigFolderPath works the same way.
				if (string.IsNullOrEmpty(configFilePath))
				{
					configFilePath = GetConfigFilePath();
				}
				return configFilePath;
			}
			set
			{
				configFilePath = value;
				OnPropertyChanged(new PropertyChangedEventArgs("ConfigFilePath"));
			}
		}

		[XmlIgnore]
		public string ConfigFolderPath
		{
			get
			{
				if (string.IsNullOrEmpty(configFolderPath))
				{
					configFolderPath = GetConfigFolderPath();
				}
				return configFolderPath;
			}
			set
			{
				configFolderPath = value;
				OnPropertyChanged(new PropertyChangedEventArgs("ConfigFolderPath"));
			}
		}

		public DateTime LastSyncTime
		{
			get
			{
				return lastSyncTime;
			}
			set
			{
				lastSyncTime = value;
			}
		}

		/// <summary>
		/// Prepares the config for serialization. A missing PairKey is derived from the hash of
		/// SourcePath+TargetPath plus the current second and made non-negative. An existing key is
		/// kept, so folder and file names stay stable. PairKey must be settled before encryption
		/// because it is the key given to DataProtector.Encrypt, and LoadConfig decrypts with the
		/// stored PairKey.
		/// </summary>
		public void UpdateInternalProperties()
		{
			if (string.IsNullOrEmpty(pairKey))
			{
				DateTime nowT = DateTime.Now;
				string keyString = SourcePath+TargetPath;
				int hashKey = keyString.GetHashCode()+nowT.Second;
				if (hashKey < 0)
				{
					hashKey *= -1;
				}
				PairKey = hashKey.ToString();
			}
			// Counts saves; the format number is stamped on every call.
			++changeCount;
			configFormatVersion = 2130;
			// UserInfo carries the password into the XML; it becomes null only when both the
			// password and the key are empty.
			if (!string.IsNullOrEmpty(RemotePassword) || !string.IsNullOrEmpty(PairKey))
			{
				UserInfo = DataProtector.Encrypt(RemotePassword,PairKey);  
			}
			else
			{
				UserInfo = null;
			}
		}
		
		public string ExportToXml()
		{
			// XmlSerializer writes public read/write properties and public fields, and skips
			// XmlIgnore members such as RemotePassword and the config paths.
			System.Xml.Serialization.XmlSerializer sr = new System.Xml.Serialization.XmlSerializer(typeof(GarsaLio.GalvoNix.SyncConfig));
			TextWriter wrt = new System.IO.StringWriter();
			sr.Serialize(wrt, this);
			return wrt.ToString();
		}

		public string ModeText
		{
			get
			{
				string actionMsg = "";
				// Maps SyncMode to a short label; unlisted values give <Unknown>.
				switch(SyncMode)
				{
					case GarsaLio.GalvoNix.SyncMode.Automatic:
						actionMsg = "Auto";
						break;
					case GarsaLio.GalvoNix.SyncMode.Mirror:
						actionMsg = "M";
						break;
					case GarsaLio.GalvoNix.SyncMode.SourceDBOnly:
						actionMsg = "P1";
						break;
					case GarsaLio.GalvoNix.SyncMode.SourceTargetOnly:
						actionMsg = "P2";
						break;
					case GarsaLio.GalvoNix.SyncMode.SourceDBAndSourceTarget:
						actionMsg = "P1 P2";
						break;
					default:
						actionMsg = "<Unknown>";
						break;
				}
				return actionMsg;
			}
		}

		

		public string Source
		{
			get
			{
				return GetDeepestDirectoryName(SourcePath);
			}
		}
		
		public string Target
		{
			get
			{
				return GetDeepestDirectoryName(TargetPath);
			}
		}

		/// <summary>
		/// Turns forward slashes into backslashes and returns the last non-blank segment. For
		/// example, C:/a/b/ becomes C:\a\b\, splits into C:, a, b and an empty part, and yields b.
		/// Null, empty or separator-only input returns null.
		/// </summary>
		private string GetDeepestDirectoryName(string path)
		{
			if (path == null)
				path = string.Empty;
			path = path.Replace('/','\\');
			string[] pathParts = path.Split('\\');
			string deepest = null;
			for (int i=pathParts.Length-1;i >= 0 ;i--)
			{
				if (! string.IsNullOrEmpty(pathParts[i])
					&& pathParts[i].Trim() != "" )
				{
					deepest = pathParts[i];
					break;
				}
			}
			return deepest;
		}

		public string TypeText
		{
			get
			{
				// Unlisted opcodes fall back to the local-to-local answer here and in
				// IsLocalSource and IsLocalTarget.
				switch (opcode)
				{
					case OperationCode.SyncLTL:
						return "L->L";
					case OperationCode.SyncLTR:
						return "L->R";
					case OperationCode.SyncRTL:
						return "R->L";
				}
				return "L->L";
			}
		}

		public bool IsLocalSource
		{
			get
			{
				switch (opcode)
				{
					case OperationCode.SyncLTL:
						return true;
					case OperationCode.SyncLTR:
						return true;
					case OperationCode.SyncRTL:
						return false;
				}
				return true;
			}
		}

		public bool IsLocalTarget
		{
			get
			{
				switch (opcode)
				{
					case OperationCode.SyncLTL:
						return true;
					case OperationCode.SyncLTR:
						return false;
					case OperationCode.SyncRTL:
						return true;
				}
				return true;
			}
		}

		/// <summary>
		/// Uses exact, case-sensitive matching: ssftp, ssh and sftp all map to SSFTP, ftp maps to
		/// FTP, and anything else is traced and returns None. Uri.Scheme, which GetRemoteURLParts
		/// passes in, is always lower case.
		/// </summary>
		public Protocol ProtocolForString(string str)
		{
			if (string.Compare(str, "ssftp") == 0)
				return Protocol.SSFTP;
			else if (string.Compare(str, "ssh") == 0)
				return Protocol.SSFTP;
			else if (string.Compare(str, "sftp") == 0)
				return Protocol.SSFTP;
			else if (string.Compare(str, "ftp") == 0)
				return Protocol.FTP;
			
			Trace.WriteLine("Unknown Protocol:"+str);
			return Protocol.None;
		}

		public string ProtocolName(Protocol proto)
		{
			// Protocol.None and any unlisted value map to local.
			switch (proto)
			{
				case Protocol.FTP:
					return "ftp";
				case Protocol.SSH:
					return "ssh";
				case Protocol.SSFTP:
					return "ssftp";
				case Protocol.SFTP:
					return "sftp";
				default:
					return "local";
			}
		}

		/// <summary>
		/// Will return the host, path, port and protocol for the remote in this sync config.
		/// </summary>
		/// <param name="rrhost">The host</param>
		/// <param name="rrpath">The path</param>
		/// <param name="rrport">The port</param>
		/// <param name="pproto">The protocol (SSH, SSFTP, SFTP or FTP)</param>
		public bool GetRemoteURLParts(ref string rrhost, ref string rrpath, ref ushort rrport, ref Protocol pproto)
		{
			Protocol proto = Protocol.None;
			string host = null;
			string path = null;
			ushort port = 0;
			// The remote side is the target for SyncLTR and the source for SyncRTL; SyncLTL leaves
			// the outputs null, 0 and None.
			switch (Opcode)
			{
				case OperationCode.SyncLTL:
					break;
				case OperationCode.SyncLTR:
					path = TargetPath;
					break;
				case OperationCode.SyncRTL:
					path = SourcePath;
					break;
			}
			
			if (path != null)
			{
				// The path must be an absolute URI, or the Uri constructor throws.
				Uri uri = new Uri(path);
				proto = ProtocolForString(uri.Scheme);
				// A protocol already stored in RemoteProtocol wins over the URL scheme. SFTP and
				// SSH are then folded into SSFTP, which is written back to RemoteProtocol and
				// raises PropertyChanged.
				if (RemoteProtocol != Protocol.None)
				{
					proto = RemoteProtocol;
				}
				if (proto == Protocol.SFTP || proto == Protocol.SSH)
				{
					proto = Protocol.SSFTP;
					RemoteProtocol = Protocol.SSFTP;
				}
				host = uri.Host;
				// Uri.Port gives the scheme's default port when none is written, 21 for ftp, and
				// -1 for schemes it does not know, which leaves port at 0.
				if (uri.Port > 0)
					port = (ushort) uri.Port;
				path = uri.PathAndQuery;
			}
			rrhost = host;
			rrpath = path;
			rrport = port;
			pproto = proto;
			// Always returns true; callers read the ref outputs.
			return true;
		}

		/// <summary>
		/// Any failure of File.GetAttributes, such as a missing path, gives false, and so does a
		/// path that names a file.
		/// </summary>
		public static bool IsLocalFolder(string folderName)
		{
			bool isLocalFolder = false;
			if (string.IsNullOrEmpty(folderName))
				return false;
			try 
			{
				FileAttributes attrs = File.GetAttributes(folderName);
				if ((attrs & FileAttributes.Directory) != 0)
				{
					isLocalFolder = true;
				}
			} 
			catch (Exception)
			{
				isLocalFolder = false;
			}
			return isLocalFolder;
		}

		/// <summary>
		/// Resets the values learned from the server and LastSyncTime. usePassive is written to the
		/// field, so no PropertyChanged fires for it.
		/// </summary>
		public void InitSettings()
		{
			SftpStatus = ApiStructureBase.RbcProtocolStatus.TestInit;
			SshStatus = ApiStructureBase.RbcProtocolStatus.TestInit;
			SftpAFlag = -1; //no flag
			RemoteHome = null;
			PreservesModDate = -1;
			LsFlags = null;
			LastSyncTime = DateTime.MinValue;
			HasLsT = -1;
			FtpListType = 0; // cached
			usePassive = -1; // cached
			FtpListCommand = 0;
		}

		public static bool IsRemoteFolder(string folderName)
		{
			if (folderName == null)
				return false;
			return (folderName.ToLower().StartsWith("ftp://")
				|| folderName.ToLower().StartsWith("sftp://"));
		}

		public static SyncConfig CreateFromXml(string xml)
		{
			SyncConfig aConfig = null;
			XmlSerializer sr = new XmlSerializer(typeof(SyncConfig));
			TextReader rdr = new StringReader(xml);
			// Deserialization errors are not caught here and reach the caller.
			aConfig = (SyncConfig) sr.Deserialize(rdr);
			return aConfig;
		}

		/// <summary>
		/// UpdateInternalProperties runs first, so the XML and ConfigFolderPath see the final
		/// PairKey and UserInfo. Serialization happens outside the try, so its exceptions
		/// propagate; directory or file errors are printed and turned into a false result.
		/// </summary>
		public bool Save()
		{
			bool hasErr = false;
			UpdateInternalProperties();
			string xml = ExportToXml();
			string configDirName = ConfigFolderPath;
			try
			{
				if (Directory.Exists(configDirName))
				{
					Console.WriteLine("That path exists already.");
				}
				else
				{
					// Try to create the directory.
					Directory.CreateDirectory(configDirName);
					Console.WriteLine("The directory was created successfully at {0}.", Directory.GetCreationTime(configDirName));
				}
				string configPath = ConfigFilePath;
				// FileMode.Create truncates an existing config, and UTF-16 matches the encoding
				// LoadConfig reads.
				FileStream aStream = new FileStream(configPath,FileMode.Create);
				TextWriter aWriter = new StreamWriter(aStream, System.Text.Encoding.Unicode);
				aWriter.Write(xml);
				aWriter.Close();
				aStream.Close();
			}
			catch (Exception ex)
			{
				Console.WriteLine("Failed to save the configuration: {0}", ex.ToString());
				hasErr = true;
			}
			return !hasErr;
		}
		
		/// <summary>
		/// Expects a rooted folder whose last segment is the PairKey; for example, C:\cfg\1234
		/// reads C:\cfg\1234\1234.aac. A relative path or a file that cannot be opened gives null.
		/// </summary>
		public static SyncConfig LoadConfig(string configDirPath)
		{
			if (! Path.IsPathRooted(configDirPath))
			{
				Console.WriteLine("Sync Config Dir {0} must be a qualified path, cannot open syncconfig!",configDirPath);
				return null;
			}
			
			string configFile = configDirPath+@"\"+Path.GetFileName(configDirPath)+".aac";
			FileStream aStream = null;
			try
			{
				aStream = new FileStream(configFile,FileMode.Open);
			}
			catch
			{
			}
			if (aStream == null)
			{
				Console.WriteLine("Could not open syncconfig {0}",configFile);
				return null;
			}
			TextReader aReader = new StreamReader(aStream, Encoding.Unicode);
			string xml = aReader.ReadToEnd();
			aReader.Close();
			aStream.Close();
			SyncConfig aConfig = CreateFromXml(xml);
			
			aConfig.ConfigFilePath = configFile;
			// The folder is written to the field directly, so no PropertyChanged fires for it,
			// unlike ConfigFilePath just above.
			aConfig.configFolderPath = configDirPath;
			
			// A password that cannot be decrypted leaves RemotePassword empty and is only traced;
			// the config is still returned.
			if (! string.IsNullOrEmpty(aConfig.UserInfo))
			{
				aConfig.RemotePassword = DataProtector.Decrypt(aConfig.UserInfo,aConfig.PairKey);
				if (string.IsNullOrEmpty(aConfig.RemotePassword))
				{
					Trace.WriteLine("Could not decipher password of sync config "+configDirPath);
				}
			}
			aConfig.isNew = false;
			return aConfig;
		}

		/// <summary>
		/// Uses the cached folder field, then drops both cached paths so the next read recomputes
		/// them from PairKey. Errors are printed, not thrown.
		/// </summary>
		public void Delete()
		{
			try
			{
				WrapperBase.DeleteFolder(configFolderPath);
				if (Directory.Exists(configFolderPath))
				{
					Console.WriteLine("Could not delete config {0}",configFolderPath);
				}
			}
			catch(Exception e)
			{
				Console.WriteLine("Error in deleting config folder path {0}: {1}",configFolderPath, e.ToString());
			}

			configFilePath =  null;
			configFolderPath = null;
		}

		/// <summary>
		/// MemberwiseClone is shallow, so reference fields such as syncWrapper and the log stream
		/// are shared. Only the schedule jobs are copied one by one, so edits to the clone's
		/// schedule leave the original untouched.
		/// </summary>
		public SyncConfig Clone()
		{
			SyncConfig newConfig = (SyncConfig)MemberwiseClone();
			newConfig.ScheduleJobs = new ScheduleJobCollection();
			foreach (ScheduleJob job in ScheduleJobs)
			{
				newConfig.ScheduleJobs.Add(job.Clone());
			}
			return newConfig;
		}

		/// <summary>
		/// Uses reflection to copy every instance field of clone, public or private, that lacks
		/// SkipUpdateMembersAttribute into this object. Setters are bypassed, so no PropertyChanged
		/// or state-changed event fires, and cached values such as configFilePath are copied as
		/// plain values.
		/// </summary>
		public void UpdateMembers(SyncConfig clone)
		{
			FieldInfo[] infos = GetType().GetFields(BindingFlags.Instance
					| BindingFlags.Public
					| BindingFlags.NonPublic
					| BindingFlags.FlattenHierarchy);
			foreach (FieldInfo info in infos)
			{
				object[] attributes = info.GetCustomAttributes(typeof(SkipUpdateMembersAttribute), true);
				if (attributes.Length == 0)
				{
					object member = info.GetValue(clone);
					info.SetValue(this,member);
				}
			}
		}


		object ICloneable.Clone()
		{
			return Clone();
		}

		private void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, e);
			}
		}

		/// <summary>
		/// Only the GUI app removes a leftover abort file, and any error while deleting it is
		/// ignored.
		/// </summary>
		public void DeleteAbortFile()
		{
			if (GarsaLioGlobal.ISGuiApp())
			{
				string abortFilePath = GetAbortFilePath();
				try
				{
					if (File.Exists(abortFilePath))
						File.Delete(abortFilePath);
				}
				catch{}
			}
		}

		/// <summary>
		/// Does nothing while a wrapper from an earlier call is still active. Handlers are wired
		/// before Synchronize, so this run's started, message and finish events reach this object;
		/// progress forwarding is attached only when the global setting asks for it.
		/// </summary>
		public void StartSync(bool isScheduled)
		{
			DeleteAbortFile();
			if (syncWrapper == null)
			{
				syncWrapper = new SyncWrapper();
				syncWrapper.Config = this;
				syncWrapper.MessageReceived += 
					new RbtpMessageReceivedEventHandler(syncWrapper_MessageReceived);
				if (GarsaLioGlobal.NeedsProgressReporting())
				{
					syncWrapper.ProgressReported +=
						new ProgressReportedEventHandler(syncWrapper_ProgressReported);
				}
				syncWrapper.SynchronizationStarted +=
					new EventHandler(syncWrapper_SynchronizationStarted);
				syncWrapper.SynchronizationFinished +=
					new SynchronizationFinishedEventHandler(syncWrapper_SynchronizationFinished);
				syncWrapper.Synchronize(isScheduled);
			}
		}

		/// <summary>
		/// Forwards the wrapper's progress with this config as the sender.
		/// </summary>
		private void syncWrapper_ProgressReported(object sender,SyncProgressInfoEventArgs e)
		{
			if (progressReported != null)
			{
				progressReported(this,e);
			}
		}

		/// <summary>
		/// Copies what a run learned about the server into this config. Home folder, protocol, ls
		/// flags and HasLsT go straight to fields without PropertyChanged, and with protocol None
		/// it stops there. FTP copies the listing and SSL/passive choices; every other protocol
		/// copies shell, archiver and SFTP details plus both status values.
		/// </summary>
		public void loadSettingsFromSiteData(HighLevelSiteData site)
		{
			if (site == null) 
				return;
			
			site.CleanUpStructure();
			site.SiteData.CleanUpStructure();
			site.SiteData.CommonSiteData.CleanUpStructure();
			remoteHome = site.SiteData.CommonSiteData.HomeFolder;
			remoteProtocol = site.SiteData.CommonSiteData.RemoteProtocol;

			// FTP
			hasLsT = site.SiteData.HasLST;
			lsFlags = site.SiteData.LsFlags;
			switch (remoteProtocol)
			{
				case  Protocol.None:
					Trace.WriteLine("No protocol set in read_from_site_data!\n");
					return;
				case  Protocol.FTP:

					FtpListCommand = site.SiteData.FtpListCommand;
					FtpListType = site.SiteData.FtpListType;
					UseSsl = site.SiteData.UseFtpSsl;
					UsePassive = site.SiteData.UsePassiveMode;
					break;

				case  Protocol.Unix:
				default:
					RemoteArchiver = site.SiteData.RemoteArchiver;
					RemoteCompress = site.SiteData.RemoteCompress;
					RemoteUncompress = site.SiteData.RemoteUncompress;
					RemoteShell = site.SiteData.RemoteShell;
					RemoteShellOptions = site.SiteData.RemoteShellOptions;
					SftpAFlag = site.SiteData.SftpAFlag;
					PreservesModDate = site.SiteData.PreservesModDate;
					SshStatus = site.SshStatus;
					SftpStatus = site.SftpStatus;
					break;
			}
		}
		
		
		/// <summary>
		/// Without the run-result requirement the event is only forwarded, with no state change and
		/// no save. Otherwise aborting is read before CloseSynchronization clears it. The state
		/// assignments run in order and the last one wins: an aborted run whose ErrorCode is
		/// nonzero ends as Failed when IsFatalError &gt; 0 or Error otherwise, and ErrorCode 0 ends
		/// as Completed.
		/// </summary>
		private void syncWrapper_SynchronizationFinished(object sender,SynchronizationFinishedEventArgs e)
		{
			if (! GarsaLioGlobal.NeedsRunResult())
			{
				this.OnSynchronizationFinished(e);
				return;
			}
			bool wasAborting = aborting;
			CloseSynchronization();
			HighLevelSiteData siteData = ((SyncWrapper)sender).SiteData;
			ArgVector argVector = ((SyncWrapper)sender).ArgVector;

			if (wasAborting || (e != null && e.Result != null && e.Result.IsAborted))
			{
				SyncConfigState = SyncConfigState.Aborted;
			}

			if (e != null
				&& e.Result != null)
			{
				if (e.Result.ErrorCode == 0)
				{
					SyncConfigState = SyncConfigState.Completed;
					if (siteData != null && RemoteUser != null)
					{
						loadSettingsFromSiteData(siteData);
					}
				}
				else
				{
					if (e.Result.IsFatalError > 0)
						SyncConfigState = SyncConfigState.Failed;
					else
						SyncConfigState = SyncConfigState.Error;
					aborting = false;
				}
			}
			HasP1Completed = argVector.P1RunResult;
			HasP2Completed = argVector.P2RunResult;
			// Saving persists the pass results and any server settings just learned, and only then
			// are subscribers told.
			Save();
			this.OnSynchronizationFinished(e);
		}

		public void OnSynchronizationFinished(SynchronizationFinishedEventArgs e)
		{
			if (synchronizationFinished != null)
			{
				synchronizationFinished(this,e);
			}
		}

		/// <summary>
		/// Clears the wrapper so StartSync can run again, resets aborting, and closes the log so
		/// the next run's first message reopens LastLogPath.
		/// </summary>
		private void CloseSynchronization()
		{
			syncWrapper = null;
			aborting = false;
			if (logStream != null)
			{
				logWriter.Close();
				logStream.Dispose();
				logStream = null;
				logWriter = null;
			}
		}

		private void syncWrapper_SynchronizationStarted(object sender,EventArgs e)
		{
			// Each run starts with an empty message board.
			ClearMessageBoard();
			SyncConfigState = SyncConfigState.Running;
		}

		private void syncWrapper_MessageReceived(object sender,RbtpMessageReceivedEventArgs e)
		{
			this.OnMessageReceived(e);
		}
        
		

#region Task Scheduling
		#region Unused
		/// <summary>
		/// Removes the job from ScheduleJobs when it has no next run and is flagged to be deleted
		/// at finish.
		/// </summary>
		private void EvaluateRunningJob(ScheduleJob job)
		{
			if (job.ScheduleSettings.NextRunning == DateTime.MinValue)
			{
				if (job.DeleteTaskAtFinish)
				{
					ScheduleJobs.Remove(job);
				}
			}
		}
		#endregion

		/// <summary>
		/// Signals an abort by creating an empty file at GetAbortFilePath instead of calling the
		/// wrapper; any error is swallowed.
		/// </summary>
		public void  AbortSyncByPid()
		{
			try
			{
				string abortFilePath = GetAbortFilePath();
				FileStream fstream = new FileStream(abortFilePath, FileMode.Create);
				if (fstream != null)
				{
					fstream.Close();
				}
			}
			catch 
			{
			}
		}

		/// <summary>
		/// Removes any old abort file first, then aborts the in-process run if there is one; the
		/// finish handler later reads aborting to set Aborted.
		/// </summary>
		public void AbortSync()
		{
			DeleteAbortFile();
			if (syncWrapper != null)
			{
				aborting = true;
				syncWrapper.Abort();
			}
		}

		/// <summary>
		/// Only one StartedScheduleJob is armed at a time, and an earlier one is disposed first. A
		/// NextRunning of DateTime.MinValue means the job has no further run, so nothing is armed.
		/// </summary>
		public void StartSchedule()
		{
			if (startedScheduleJob != null)
			{
				StopSchedule();
			}
			if (UseSchedule)
			{
				ScheduleJob next = null;
				long waitTime = 0;
				if (next == null)
				{
					next = ScheduleJobs.NextRunningJob;
                    if (next != null)
                    {
						DateTime nextDT = next.ScheduleSettings.NextRunning;
						if (nextDT != DateTime.MinValue)
						{
							// The delay is in whole seconds, rounded up; a run due 10.2 s from now
							// gives 11.
							waitTime = (long)Math.Ceiling(nextDT.Subtract(DateTime.Now).TotalSeconds);
						}
						else
						{
							next = null;
						}
                    }
				}
				if (next != null)
				{
					startedScheduleJob = new StartedScheduleJob(next);
					startedScheduleJob.LaunchDelay = waitTime;
					startedScheduleJob.StartSync += 
						new StartSyncEventHandler(startedScheduleJob_StartSync);
					startedScheduleJob.AbortSync += 
						new EventHandler(startedScheduleJob_AbortSync);
					startedScheduleJob.Start(PairKey);
				}
			}
		}

		private void startedScheduleJob_AbortSync(object sender,EventArgs e)
		{
			// Abort requests from the schedule are ignored unless a run is in progress.
			if (SyncConfigState == SyncConfigState.Running)
			{
				this.AbortSync();
			}
		}

		/// <summary>
		/// In the service app the sync runs in a separate process started with PairKey as its only
		/// argument, and this thread blocks until that process exits or the wait ends.
		/// SynchronizationFinished is then raised with null event data, so handlers must accept
		/// null. Other apps run the sync in process and report SyncStarted.
		/// </summary>
		public void startedScheduleJob_StartSync(object sender,StartSyncEventArgs e)
		{
			if (GarsaLioGlobal.CurrentGarsaLioApp() == GarsaLioAppName.GarsaLioService)
			{
				Process aRunnerProcess = new Process();
				aRunnerProcess.StartInfo.UseShellExecute = false;
				aRunnerProcess.StartInfo.RedirectStandardOutput = false;
				aRunnerProcess.StartInfo.RedirectStandardError = false;
				aRunnerProcess.StartInfo.CreateNoWindow = true;
				aRunnerProcess.StartInfo.FileName = "GarsaLioRunner.exe";
				aRunnerProcess.StartInfo.Arguments = PairKey;
				aRunnerProcess.Start();
				aRunnerProcess.WaitForExit(24*60*60*1000); // 24 h
				aRunnerProcess.Dispose();
				if (synchronizationFinished != null)
					synchronizationFinished(this, null);
			}
			else
			{
				StartSync(true);
				e.SyncStarted = true;
			}
		}

		public void StopSchedule()
		{
			if (startedScheduleJob != null)
			{
				startedScheduleJob.Dispose();
				startedScheduleJob = null;
			}
		}
#endregion

		#region Message Board
		public void ClearMessageBoard()
		{
			messageBoard = null;
		}

		public bool NeedsDisplay()
		{
			return _displayedLogCount < _guiLogCount;
		}

		public void DidDisplay()
		{
			_displayedLogCount = _guiLogCount;
		}

		public bool NeedsLogFlush()
		{
			return _flushedLogCount < _logCount;
		}
		/// <summary>
		/// Does nothing without an open log; otherwise it flushes and marks every written line as
		/// flushed.
		/// </summary>
		public void FlushLog()
		{
			if (logWriter == null)
				return;
			logWriter.Flush();
			_flushedLogCount = _logCount;
		}


		/// <summary>
		/// Empty messages are marked handled and dropped. Unless LoggingLevel is None, each message
		/// is written to the log, which is created with truncation at LastLogPath on the first
		/// message of a run; write errors are only traced. Outside the GUI nothing more happens. In
		/// the GUI, warnings and fatal errors from modules other than Sync stay off the message
		/// board, and everything else is appended. Every message that gets past the null check is
		/// marked Handled.
		/// </summary>
		public void OnMessageReceived(RbtpMessageReceivedEventArgs e)
		{
			if (e == null)
				return;
			if (string.IsNullOrEmpty(e.Message))
			{
				e.Handled = true;
				return;
			}
			if (LoggingLevel != AALoggingLevel.None)
			{
				// allow only one thread to do tr logging at a time
				lock (logLock)
				{
					try
					{
						if (logStream == null)
						{
							logStream = new FileStream(LastLogPath,FileMode.Create);
							logWriter = new StreamWriter(logStream);
						}
						
						logWriter.WriteLine(e.Message);
						++_logCount;
					}
					catch(Exception)
					{
						Trace.WriteLine("Debug log write failed: "+ LastLogPath);
					}
				}
			}
			if (! GarsaLioGlobal.ISGuiApp())
			{
				e.Handled = true;
				return;
			}
			
			if (e.LogSeverity == ApiStructureBase.RbcLogSeverity.LogWarningError)
			{
				e.Handled = true;
				return;
			}
			if (e.LogSeverity == ApiStructureBase.RbcLogSeverity.LogFatalError
				&& e.LogModule != ApiStructureBase.RbcLogModule.Sync)
			{
				e.Handled = true;
				return;
			}
			AddToMessageBoard(e.Message);
			e.Handled = true;
		}

		public void AddToMessageBoard(string msg)
		{
			if (string.IsNullOrEmpty(msg))
				return;
			// due to marshalling, strings are null terminated when getting here via API
			// we therefore have to remove the ones that come from there, but not from 'local messages'
			msg = msg.Replace("\0","");
			// Once the board passes 100000 characters it is emptied before the new message is
			// added, so a message arriving when the board holds 100001 characters becomes its only
			// line.
			if (messageBoard != null
				&& messageBoard.Length > 100000)
			{
				ClearMessageBoard();
				GC.Collect();
			}
			// A newline is placed only between entries; each message bumps _guiLogCount, so
			// NeedsDisplay turns true.
			messageBoard += string.IsNullOrEmpty(messageBoard) ? msg : Environment.NewLine+msg;
			++_guiLogCount;
		}

		public string ReadMessageBoard()
		{
			return messageBoard;
		}
		#endregion
	}
}
