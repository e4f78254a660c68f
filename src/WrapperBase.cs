/*
 * Wraps a native transfer library whose logging, text-translation and client callbacks are
 * registered once per process, by the first instance constructed, and kept in static fields so the
 * delegates stay alive while native code holds their pointers. Native log messages reach the
 * static callbacks, are normalised, and go under handlerLock to every instance whose connection is
 * open. Each instance keeps only messages whose pointer equals its own argument-vector pointer and
 * posts them to the context captured at construction, where MessageReceived fires. CanRun must
 * have returned a positive value before ArgVector or ErrorBuffer can be read; reading ArgVector
 * opens the connection, and CloseConnection or Dispose detaches it and releases the native
 * resources.
 */
namespace GarsaLio.GalvoNix
{
	using System;
	using System.Text;
	using System.Diagnostics;
	using System.ComponentModel;
	using System.Collections;
	using System.Threading;
	using System.Runtime.InteropServices;
	using System.Runtime.CompilerServices;

	public class WrapperBase: ApiStructureBase, IDisposable
	{
		/// <summary>
		/// Raised only from PostRbtpMessage, on the context captured by the constructor, and only
		/// for messages whose pointer matches this instance's argument vector.
		/// </summary>
		public event RbtpMessageReceivedEventHandler MessageReceived;
		public bool needsProgressReporting;
		public bool needsRunResult;
		/// <summary>
		/// Created with CreateOperation(null) in the constructor, so Post runs callbacks on the
		/// synchronisation context current at construction, or on a thread-pool thread when there
		/// was none.
		/// </summary>
		private AsyncOperation syncAsyncOperation;
		private SendOrPostCallback syncMessageCallback;
		/// <summary>
		/// True from OpenConnection until CloseConnection; while true, this instance's handler sits
		/// in the global handler list.
		/// </summary>
		private bool connectionOpen;
		public HighLevelSiteData siteData;
		public ArgVector argVector;
		public ErrorBuffer errorBuffer;
		/// <summary>
		/// These static delegates stay referenced so the garbage collector keeps them while native
		/// code holds their function pointers; null means the callback has not been registered yet,
		/// and each is registered once per process.
		/// </summary>
		private static InfoFuncDelegate errorMessageCallback = null;
		private static InfoFuncDelegate infoMessageCallback = null;
		private static InfoFuncDelegate warningMessageCallback = null;
		private static RbTranslateFunctionDelegate translateFunctionCallback = null;
		private static RBTPClientDelegate clientCallback = null;
		/// <summary>
		/// Guards globalMessageReceivedHandlers for both subscription changes and dispatch.
		/// </summary>
		private static object handlerLock = new object();
		private static object connectionLock = new object();
		/// <summary>
		/// These three strings are filled from error-buffer fields by CanRun and GetRL and stay
		/// null until one of those has run.
		/// </summary>
		private static string expiryString = null;
		private static string timeBombString = null;
		private static string dllVersionString = null;
		/// <summary>
		/// Caches the result of rbc_can_run once it is positive; zero or below means CanRun has not
		/// yet succeeded, and ArgVector and ErrorBuffer throw.
		/// </summary>
		public static int __r = 0;
		/// <summary>
		/// Holds the last value returned by GetRL.
		/// </summary>
		public static int __rl = 0;

		/// <summary>
		/// Carries one native message before per-instance filtering; PointerAddress is the userData
		/// pointer the native side passed, which instances compare with their argument-vector
		/// pointer.
		/// </summary>
		private class StaticRbtpMessageReceivedEventArgs: EventArgs
		{
			private IntPtr pointerAddress;
			private RbcLogModule logModule;
			private RbcLogSeverity logSeverity;
			private string message;

			internal StaticRbtpMessageReceivedEventArgs(IntPtr pointerAddress, RbcLogModule logModule, RbcLogSeverity logSeverity, string message)
			{
				this.pointerAddress = pointerAddress;
				this.logModule = logModule;
				this.logSeverity = logSeverity;
				this.message = message;
			}

			public IntPtr PointerAddress
			{
				get
				{
					return pointerAddress;
				}
			}

			public RbcLogModule LogModule
			{
				get
				{
					return logModule;
				}
			}

			public RbcLogSeverity LogSeverity
			{
				get
				{
					return logSeverity;
				}
			}

			public string Message
			{
				get
				{
					return message;
				}
			}
		}

		/// <summary>
		/// Shared signature of the info, warning and error callbacks; the callbacks use the text as
		/// is when wideChars is 1 and pass it through ConvertFromAnsiString for any other value.
		/// </summary>
		protected delegate void InfoFuncDelegate(
			IntPtr userData,
			RbcLogModule logModule,
			RbcLogSeverity logSeverity,
			int wideChars,
			[MarshalAs(UnmanagedType.LPWStr)] string message);

		/// <summary>
		/// The native side hands over a buffer that CheckClient fills.
		/// </summary>
		protected delegate void RBTPClientDelegate(IntPtr outUniBuf);

		/// <summary>
		/// When isRtl is 1, TranslateFunction converts srcLen bytes at src from the remote code
		/// page into outWcharBuf; otherwise it converts srcLen UTF-16 characters at wsrc into the
		/// remote code page and writes them to outUniBuf.
		/// </summary>
		protected delegate void RbTranslateFunctionDelegate(
			int srcLen,
			IntPtr wsrc,
			IntPtr src,
			int destLen,
			IntPtr outWcharBuf,
			IntPtr outUniBuf,
			IntPtr userData,
			int remoteEncoding,
			int isRtl);

		[DllImport("rbtp.dll", EntryPoint = "rbc_set_info_func")]
		protected static extern void rbc_set_info_func(
			InfoFuncDelegate func);

		[DllImport("rbtp.dll", EntryPoint = "rbc_set_warning_func")]
		protected static extern void rbc_set_warning_func(
			InfoFuncDelegate func);

		[DllImport("rbtp.dll", EntryPoint = "rbc_set_error_func")]
		protected static extern void rbc_set_error_func(
			InfoFuncDelegate func);

		[DllImport("rbtp.dll", EntryPoint = "rbc_set_win_translate_func")]
		protected static extern void rbc_set_win_translate_func(
			RbTranslateFunctionDelegate func);

		[DllImport("rbtp.dll", EntryPoint = "rbc_set_win_id_func")]
		protected static extern void rbc_set_win_id_func(
			RBTPClientDelegate func);

		[DllImport("rbtp.dll", EntryPoint = "new_rbc_error_buffer")]
		protected static extern IntPtr new_rbc_error_buffer(
			Int32 err);

		[DllImport("rbtp.dll", EntryPoint = "rbc_do_id_func")]
		protected static extern int rbc_do_id_func(IntPtr error_buf);

		[DllImport("rbtp.dll", EntryPoint = "free_rbc_error_buffer")]
		protected static extern void free_rbc_error_buffer(
			ref IntPtr addressOfPtr);

		[DllImport("rbtp.dll", EntryPoint = "new_rbp_site_data")]
		public static extern IntPtr new_rbp_site_data(
			[MarshalAs(UnmanagedType.LPStr)]
																   string siteName,
			Protocol proto);

		[DllImport("rbtp.dll", EntryPoint = "rbww_delete_folder")]
		protected static extern bool rbww_delete_folder(
			[MarshalAs(UnmanagedType.LPWStr)] string folderPath);

		[DllImport("rbtp.dll", EntryPoint = "new_rbc_arg_vector_w")]
		protected static extern IntPtr new_rbc_arg_vector_w(
			OperationCode op,
			int log_level,
			int log_modules,
			int need_init,
			[Out, MarshalAs(UnmanagedType.LPWStr)] string sync_name,
			[Out, MarshalAs(UnmanagedType.LPWStr)] string encoding_name,
			[Out, MarshalAs(UnmanagedType.LPWStr)] string config_folder_path,
			[Out, MarshalAs(UnmanagedType.LPWStr)] string wsrc_path,
			[Out, MarshalAs(UnmanagedType.LPWStr)] string wtarget_path,
			[Out, MarshalAs(UnmanagedType.LPStr)] string src_path,
			[Out, MarshalAs(UnmanagedType.LPStr)] string target_path,
			[Out, MarshalAs(UnmanagedType.LPStr)] string sync_id,
			IntPtr user_data,
			IntPtr control_site,
			IntPtr target_site,
			int remote_encoding,
			RbpSyncChecksumPolicy checksum_policy,
			int use_filters,
			int exclude_dot_files,
			int root_only_sync,
			int is_scheduled_sync,
			int is_preview_sync,
			int is_one_pass_sync,
			SyncMode sync_mode,
			int p1_run_result,
			int p2_run_result,
			SyncFlags sync_flag);

		[DllImport("rbtp.dll", EntryPoint = "rbc_add_to_names_to_exclude")]
		public static extern bool rbc_add_to_names_to_exclude(
			IntPtr rbcArgVector,
			[Out, MarshalAs(UnmanagedType.LPWStr)] string wstr,
			[Out, MarshalAs(UnmanagedType.LPStr)] string str);

		[DllImport("rbtp.dll", EntryPoint = "rbc_add_to_extensions_to_exclude")]
		public static extern bool rbc_add_to_extensions_to_exclude(
			IntPtr rbcArgVector,
			[Out, MarshalAs(UnmanagedType.LPWStr)] string wstr,
			[Out, MarshalAs(UnmanagedType.LPStr)] string str);

		[DllImport("rbtp.dll", EntryPoint = "rbc_add_to_paths_to_exclude")]
		public static extern bool rbc_add_to_paths_to_exclude(
			IntPtr rbcArgVector,
			[Out, MarshalAs(UnmanagedType.LPWStr)] string wstr,
			[Out, MarshalAs(UnmanagedType.LPStr)] string str);

		[DllImport("rbtp.dll", EntryPoint = "new_rbp_site_data_w")]
		public static extern IntPtr new_rbp_site_data_w(
			[Out, MarshalAs(UnmanagedType.LPStr)] string host_name,
			int proto,
			int rbc_remote_host_port,
			[Out, MarshalAs(UnmanagedType.LPStr)] string user_name,
			[Out, MarshalAs(UnmanagedType.LPStr)] string password,
			[Out, MarshalAs(UnmanagedType.LPStr)] string home_path,
			[Out, MarshalAs(UnmanagedType.LPStr)] string remote_shell_path,
			int list_command,
			int list_type,
			int is_passive,
			[Out, MarshalAs(UnmanagedType.LPStr)] string remote_ls_flags,
			[Out, MarshalAs(UnmanagedType.LPStr)] string remote_archiver_path,
			[Out, MarshalAs(UnmanagedType.LPStr)] string remote_unarchiver_path,
			int remote_archiver_type,
			[Out, MarshalAs(UnmanagedType.LPStr)] string remote_archive_flags,
			[Out, MarshalAs(UnmanagedType.LPStr)] string remote_unarchive_flags,
			[Out, MarshalAs(UnmanagedType.LPStr)] string remote_compress_path,
			[Out, MarshalAs(UnmanagedType.LPStr)] string remote_uncompress_path,
			int has_ls_T,
			int sftp_a_flag,
			int preserves_mod_date,
			int ssh_mode,
			int use_ssl,
			int sftp_status,
			int ssh_status,
			int proxy_type,
			[Out, MarshalAs(UnmanagedType.LPStr)] string proxy_server,
			[Out, MarshalAs(UnmanagedType.LPStr)] string proxy_user,
			[Out, MarshalAs(UnmanagedType.LPStr)] string proxy_password,
			int proxy_port);

		[DllImport("rbtp.dll", EntryPoint = "new_rbc_arg_vector_from_args")]
		protected static extern IntPtr new_rbc_arg_vector_from_args(
			IntPtr control_site,
			IntPtr target_site,
			IntPtr src_vector,
			OperationCode op,
			[MarshalAs(UnmanagedType.AnsiBStr)] string src_dir,
			[MarshalAs(UnmanagedType.AnsiBStr)] string target_dir,
			[MarshalAs(UnmanagedType.LPArray, ArraySubType=UnmanagedType.LPStr)] params string[] fileNames);

		[DllImport("rbtp.dll", EntryPoint = "new_rbc_arg_vector")]
		protected static extern IntPtr new_rbc_arg_vector(
			IntPtr control_site,
			IntPtr target_site,
			IntPtr src_vector,
			OperationCode op);

		[DllImport("rbtp.dll", EntryPoint = "rbc_set_log_attributes")]
		protected static extern void rbc_set_log_attributes(
			IntPtr rbcArgVector,
			RbcLogModule modules,
			RbcLogSeverity level);

		[DllImport("rbtp.dll", EntryPoint = "rbww_sync_folder")]
		protected static extern byte rbww_sync_folder(IntPtr rbcArgVector, IntPtr errorBuf);

		/// <summary>
		/// The free functions take the pointer by reference, so the native side receives the
		/// address of the caller's variable rather than its value.
		/// </summary>
		[DllImport("rbtp.dll", EntryPoint = "free_rbc_arg_vector")]
		protected static extern void free_rbc_arg_vector(
			ref IntPtr addressOfArgVectorPtr);

		[DllImport("rbtp.dll", EntryPoint = "free_rbc_linked_string_buf")]
		protected static extern void free_rbc_linked_string_buf(ref IntPtr rbc_linked_string_buf);

		[DllImport("rbtp.dll", EntryPoint = "rbp_load_dir")]
		protected static extern byte rbp_load_dir(
			IntPtr argVectorPtr,
			IntPtr errorBuffer,
			ref IntPtr targetPtr,
			[MarshalAs(UnmanagedType.LPStr)] string dir_path,
			RbcLoadDirMode mode);

		[DllImport("rbtp.dll", EntryPoint = "rbp_newfile")]
		protected static extern byte rbp_newfile(
			IntPtr args,
			IntPtr error_buf,
			[MarshalAs(UnmanagedType.LPStr)] string target_path,
			RbcFileType ftype);

		[DllImport("rbtp.dll", EntryPoint = "free_rbc_parsed_dir_buffer")]
		protected static extern void free_rbc_parsed_dir_buffer(ref IntPtr ptr);

		[DllImport("rbtp.dll", EntryPoint = "rbp_cancel_batch_op")]
		protected static extern bool rbp_cancel_batch_op(IntPtr ptr);

		[DllImport("rbtp.dll", EntryPoint = "rbc_can_run")]
		protected static extern int rbc_can_run(IntPtr error_buf);

		[DllImport("rbtp.dll", EntryPoint = "rbc__ll")]
		protected static extern int rbc__ll(IntPtr error_buf);

		[DllImport("rbtp.dll", EntryPoint = "rbc_set_license_path")]
		protected static extern bool rbc_set_license_path(
			[MarshalAs(UnmanagedType.LPStr)] string licPath);

		public static string ExpiryString
		{
			get
			{
				return expiryString;
			}
		}

		public static string TimeBombString
		{
			get
			{
				return timeBombString;
			}
		}

		public static string DLLVersionString
		{
			get
			{
				return dllVersionString;
			}
		}

		public static bool DeleteFolder(string folderPath)
		{
			return rbww_delete_folder(folderPath);
		}

		/// <summary>
		/// Sets the licence path before calling rbc__ll so the check reads from that folder. On
		/// error code 0 the RemoteRerror field becomes expiryString and errorStr is left untouched;
		/// otherwise errorStr gets code, remote error and message and is traced. Throws when no
		/// native error buffer can be allocated.
		/// </summary>
		public static int GetRL(ref string errorStr)
		{
			string licDir = GarsaLioGlobal.GetLicensePath();
			rbc_set_license_path(licDir);
			IntPtr errorBuf = new_rbc_error_buffer(0);
			if (errorBuf == IntPtr.Zero)
				throw new Exception("No error buffer created");
			int rl = rbc__ll(errorBuf);
			ErrorBuffer errorBuffer = new ErrorBuffer(errorBuf);
			if (errorBuffer.ErrorCode == 0)
			{
				expiryString = errorBuffer.RemoteRerror;
			}
			else
			{
				errorStr = "Error Code: "+ errorBuffer.ErrorCode + " - " + errorBuffer.RemoteRerror + " - " + errorBuffer.ErrorMessage;
				Trace.WriteLine(errorStr);
			}
			errorBuffer.Dispose();
			__rl = rl;
			return rl;
		}

		/// <summary>
		/// A positive earlier result returns at once without native calls; a zero or negative
		/// result is not cached, so each later call asks the native side again. The client callback
		/// is registered before the first rbc_can_run so it is in place during the check. The three
		/// static strings are refreshed from the error buffer whatever the result.
		/// </summary>
		public static int CanRun()
		{
			if (__r > 0)
				return __r;
			if (clientCallback == null)
			{
				clientCallback = new RBTPClientDelegate(CheckClient);
				rbc_set_win_id_func(clientCallback);
			}
			IntPtr errorBuf = new_rbc_error_buffer(0);
			if (errorBuf == IntPtr.Zero)
				throw new Exception("No error buffer created");
			int r = rbc_can_run(errorBuf);
			ErrorBuffer errorBuffer = new ErrorBuffer(errorBuf);
			timeBombString = errorBuffer.ErrorMessage;
			dllVersionString = errorBuffer.ErrorArgument;
			expiryString = errorBuffer.RemoteRerror;
			errorBuffer.Dispose();
			__r = r;
			return r;
		}

		/// <summary>
		/// Copies a fixed 12-byte pattern into the native buffer, which must hold at least 12
		/// bytes; no terminator is written.
		/// </summary>
		private static void CheckClient(IntPtr buf)
		{
			byte[] bits = { 0x58, 0x58, 0x58, 0x58, 0x58, 0x58, 0x58, 0x58, 0x2d, 0x58, 0x58, 0x58 };
			Marshal.Copy(bits, 0, buf, 12);
		}

		/// <summary>
		/// Encoding.GetEncoding takes remoteEncoding as a code-page number. Any exception, such as
		/// an unknown code page, is caught and traced so it never crosses back into the native
		/// caller; the output buffer is then left unwritten.
		/// </summary>
		private static void TranslateFunction(
			int srcLen,
			IntPtr wsrc,
			IntPtr src,
			int destLen,
			IntPtr outWCharBuf,
			IntPtr outUniBuf,
			IntPtr userData,
			int remoteEncoding,
			int isRtl)
		{
			try
			{
				Encoding remoteCodePage = Encoding.GetEncoding(remoteEncoding);

				if (isRtl == 1)
				{
					// The buffer is sized by destLen but only srcLen bytes are read; if destLen is
					// not larger than srcLen, the terminator write throws and the catch below
					// leaves the output unwritten. The conversion covers only srcLen bytes, so the
					// terminator is not part of the output.
					byte[] bytes = new byte[destLen];
					int i = 0;            
					for (i = 0; i < srcLen; i++)
					{
						bytes[i] = Marshal.ReadByte(src, i);
					}
					// Add null termination
					bytes[i] = (byte)'\0';
					byte[] destBytes = Encoding.Convert(
						remoteCodePage,
						Encoding.Unicode,
						bytes, 0, srcLen);
					Marshal.Copy(destBytes, 0, outWCharBuf, destBytes.Length);
				}
				else
				{
					// sizeof(char) is 2, so srcLen counts UTF-16 characters; for example srcLen 5
					// reads 10 bytes from wsrc and converts those 10 bytes.
					int byteCount = srcLen * sizeof(char);
					byte[] bytes = new byte[destLen];
					int i = 0;            
					for (i = 0; i < byteCount; i++)
					{
						bytes[i] = Marshal.ReadByte(wsrc, i);
					}
					// Add null termination
					bytes[i] = (byte)'\0';
					byte[] destBytes = Encoding.Convert(
						Encoding.Unicode,
						remoteCodePage,
						bytes, 0, byteCount);
					Marshal.Copy(destBytes, 0, outUniBuf, destBytes.Length);
				}
			} 
			catch (Exception e)
			{
				Trace.WriteLine("Exception in translation: " + e);
			}
		}

		private delegate void StaticRbtpMessageReceivedEventHandler(StaticRbtpMessageReceivedEventArgs e);

		/// <summary>
		/// Created on the first subscription; null means no instance has opened a connection yet.
		/// </summary>
		private static ArrayList globalMessageReceivedHandlers = null;

		/// <summary>
		/// Custom accessors let every change to the handler list happen under handlerLock, the same
		/// lock dispatch uses.
		/// </summary>
		private static event StaticRbtpMessageReceivedEventHandler GlobalMessageReceived
		{
			add
			{
				lock (handlerLock)
				{
					if (globalMessageReceivedHandlers == null)
					{
						globalMessageReceivedHandlers = new ArrayList();
					}
					globalMessageReceivedHandlers.Add(value);
				}
			}
			remove
			{
				lock (handlerLock)
				{
					globalMessageReceivedHandlers.Remove(value);
				}
			}
		}

		/// <summary>
		/// Captures the current synchronisation context for later posts, then registers the native
		/// callbacks only if no earlier instance did. The log attributes are set with a zero
		/// argument-vector pointer, to all modules at debug level, only when the warning callback
		/// is first registered.
		/// </summary>
		public WrapperBase()
		{
			syncAsyncOperation = AsyncOperationManager.CreateOperation(null);
			syncMessageCallback =
				new SendOrPostCallback(PostRbtpMessage);
			if (translateFunctionCallback == null)
			{
				translateFunctionCallback =
					new RbTranslateFunctionDelegate(WrapperBase.TranslateFunction);
				rbc_set_win_translate_func(translateFunctionCallback);
			}
			//If null, set up message callbacks
			if (infoMessageCallback == null)
			{
				infoMessageCallback =
					new InfoFuncDelegate(WrapperBase.RbtpInfoMessageCallback);
				WrapperBase.rbc_set_info_func(infoMessageCallback);
			}
			if (errorMessageCallback == null)
			{
				errorMessageCallback =
					new InfoFuncDelegate(WrapperBase.RbtpErrorMessageCallback);
				WrapperBase.rbc_set_error_func(errorMessageCallback);
			}
			if (warningMessageCallback == null)
			{
				warningMessageCallback =
					new InfoFuncDelegate(WrapperBase.RbtpWarningMessageCallback);
				WrapperBase.rbc_set_warning_func(warningMessageCallback);
				WrapperBase.rbc_set_log_attributes(IntPtr.Zero,
					RbcLogModule.RBODIFFLOGMODULE_ALL,
					RbcLogSeverity.RBODIFFLOGLEVEL_DEBUG);
			}
		}

		/// <summary>
		/// Turns CRLF into LF, then every LF into Environment.NewLine, and drops one trailing
		/// newline; for example "a\r\nb\n" becomes "a{NL}b{NL}" and then "a{NL}b", while a lone
		/// newline becomes an empty string.
		/// </summary>
		private static string FormatRbtpMessage(string message)
		{
			string formatted = message.Replace("\r\n", "\n");
			formatted = formatted.Replace("\n", Environment.NewLine);
			if (formatted.EndsWith(Environment.NewLine))
			{
				formatted = formatted.Length > Environment.NewLine.Length
					? formatted.Substring(
					0,
					formatted.Length - Environment.NewLine.Length)
					: String.Empty;
			}
			return formatted;
		}

		/// <summary>
		/// Encodes the string as UTF-8 and reads those bytes back as UTF-16; null gives an empty
		/// string.
		/// </summary>
		private static string ConvertFromUnicodeString(string unicodeString)
		{
			if (unicodeString != null)
			{
				byte[] utf8 = Encoding.UTF8.GetBytes(unicodeString);
				return Encoding.Unicode.GetString(utf8);
			}
			else
			{
				return String.Empty;
			}
		}

		/// <summary>
		/// Encodes the string as UTF-16 and reads those bytes back as UTF-8; for example "A" gives
		/// bytes 0x41, 0x00 and comes back as "A" followed by a null character. Null gives an empty
		/// string.
		/// </summary>
		private static string ConvertFromAnsiString(string ansiString)
		{
			if (ansiString != null)
			{
				byte[] unicode = Encoding.Unicode.GetBytes (ansiString);
				return Encoding.UTF8.GetString (unicode);
			}
			else
			{
				return String.Empty;
			}
		}

		/// <summary>
		/// Runs on whatever thread native code calls from; userData passes through unchanged as the
		/// key each instance filters on.
		/// </summary>
		private static void RbtpInfoMessageCallback(
			IntPtr userData,
			RbcLogModule logModule,
			RbcLogSeverity logSeverity,
			int wideChars,
			string message)
		{
			string formattedMessage = message;
			if (wideChars != 1)
			{
				formattedMessage = FormatRbtpMessage(ConvertFromAnsiString(message));
			}
			else
			{
				formattedMessage = FormatRbtpMessage(message);
			}

			OnGlobalMessageReceived(userData, logModule, logSeverity, formattedMessage);
		}

		/// <summary>
		/// Handlers run one after another, synchronously and under handlerLock, so subscribing or
		/// closing a connection blocks until dispatch ends. Each handler gets its own argument
		/// object.
		/// </summary>
		private static void OnGlobalMessageReceived(
			IntPtr userData,
			RbcLogModule logModule,
			RbcLogSeverity logSeverity,
			string formattedMessage)
		{
			lock (handlerLock)
			{
				if (globalMessageReceivedHandlers != null)
				{
					foreach (StaticRbtpMessageReceivedEventHandler handler in globalMessageReceivedHandlers)
					{
						handler(
							new StaticRbtpMessageReceivedEventArgs(
								userData,
								logModule,
								logSeverity,
								formattedMessage));
					}
				}
			}
		}

		/// <summary>
		/// Same path as the info callback: normalise the text, then dispatch to every subscribed
		/// instance.
		/// </summary>
		private static void RbtpWarningMessageCallback(
			IntPtr userData,
			RbcLogModule logModule,
			RbcLogSeverity logSeverity,
			int wideChars,
			string message)
		{
			string formattedMessage = message;
			if (wideChars != 1)
			{
				formattedMessage = FormatRbtpMessage(ConvertFromAnsiString(message));
			}
			else
			{
				formattedMessage = FormatRbtpMessage(message);
			}

			OnGlobalMessageReceived(userData, logModule, logSeverity, formattedMessage);
		}

		/// <summary>
		/// Same path as the info callback: normalise the text, then dispatch to every subscribed
		/// instance.
		/// </summary>
		private static void RbtpErrorMessageCallback(
			IntPtr userData,
			RbcLogModule logModule,
			RbcLogSeverity logSeverity,
			int wideChars,
			string message)
		{
			string formattedMessage = message;
			if (wideChars != 1)
			{
				formattedMessage = FormatRbtpMessage(ConvertFromAnsiString(message));
			}
			else
			{
				formattedMessage = FormatRbtpMessage(message);
			}

			OnGlobalMessageReceived(userData, logModule, logSeverity, formattedMessage);
		}

		/// <summary>
		/// Kept so CloseConnection removes the very delegate OpenConnection added; ArrayList.Remove
		/// finds it by equality.
		/// </summary>
		private StaticRbtpMessageReceivedEventHandler messageReceivedEventHandler;

		/// <summary>
		/// Runs on the captured context; the argument is always the RbtpMessageReceivedEventArgs
		/// built in StaticMessageReceived.
		/// </summary>
		private void PostRbtpMessage(object messageData)
		{
			OnRbtpMessageReceived((RbtpMessageReceivedEventArgs)messageData);
		}

		protected void OnRbtpMessageReceived(RbtpMessageReceivedEventArgs e)
		{
			if (MessageReceived != null)
			{
				MessageReceived(this, e);
			}
		}
		public HighLevelSiteData SiteData
		{
			get
			{
				return siteData;
			}
		}

		/// <summary>
		/// Does nothing when already open; otherwise subscribes a new handler for this instance to
		/// the global message list.
		/// </summary>
		private void OpenConnection()
		{
			if (connectionOpen)
				return;
			messageReceivedEventHandler =
				new StaticRbtpMessageReceivedEventHandler(StaticMessageReceived);
			GlobalMessageReceived += messageReceivedEventHandler;
			connectionOpen = true;
		}

		/// <summary>
		/// Called on the native thread during dispatch. Reading the pointer through the ArgVector
		/// property applies the same run-permission check. Post returns at once and MessageReceived
		/// fires later on the captured context.
		/// </summary>
		private void StaticMessageReceived(StaticRbtpMessageReceivedEventArgs e)
		{
			if (connectionOpen &&
				ArgVector.WrappedStructurePointer == e.PointerAddress)
			{
				syncAsyncOperation.Post(
					syncMessageCallback,
					new RbtpMessageReceivedEventArgs(
					e.LogModule, e.LogSeverity, e.Message));
			}
		}

		/// <summary>
		/// Unsubscribes first so no further messages reach this instance, then closes the site with
		/// the argument-vector pointer before that vector is disposed, since CloseSite takes it.
		/// Each resource is nulled after release, so a second call returns at the open check.
		/// </summary>
		public void CloseConnection()
		{
			lock (connectionLock) // Do not want to disturb connection that is in the middle of get...
			{
				if (!connectionOpen)
					return;
				GlobalMessageReceived -= messageReceivedEventHandler;
				messageReceivedEventHandler = null;
				connectionOpen = false;
				if (siteData != null)
				{
					SiteData.CloseSite(argVector.WrappedStructurePointer);
					siteData = null;
				}
				if (argVector != null)
				{
					argVector.Dispose();
					argVector = null;
				}
				if (errorBuffer != null)
				{
					errorBuffer.Dispose();
					errorBuffer = null;
				}
			}
		}
		/// <summary>
		/// Throws until CanRun has stored a positive result; the first successful read also opens
		/// the connection, subscribing this instance to native messages.
		/// </summary>
		public ArgVector ArgVector
		{
			get
			{
				if (__r <= 0)
					throw new Exception("This version is not allowed to run!");
				if (!connectionOpen)
					OpenConnection();
				return argVector;
			}
		}
		/// <summary>
		/// Same run-permission check as ArgVector, but reading it does not open the connection.
		/// </summary>
		public ErrorBuffer ErrorBuffer
		{
			get
			{
				if (__r <= 0)
					throw new Exception("This version is not allowed to run!");
				return errorBuffer;
			}
		}

		/// <summary>
		/// Only an open connection is closed; otherwise nothing is released.
		/// </summary>
		public void Dispose()
		{
			if (connectionOpen)
				CloseConnection();
		}

		/// <summary>
		/// Runs Dispose on the finalizer thread, so a connection still open at collection is closed
		/// there.
		/// </summary>
		~WrapperBase()
		{
			Dispose();
		}
	}
}
