/*
 * Managed mirror of the engine's enums and structs, so that native memory can be read into these
 * classes. Every struct class has sequential layout, which keeps members in the native order with
 * native alignment. Each string member is a pointer that the marshaller follows: LPStr for narrow
 * text and LPWStr for wide text, which here means every rbww_ member and the _w members. The
 * native structures only begin with these members, so a member may be appended only when it
 * matches the next native one; reordering or inserting shifts every later offset.
 */
using System;
using System.Runtime.InteropServices;

namespace GarsaLio.GalvoNix
{
    /// <summary>
    /// Enumerations and structures shared with the native transfer engine rbtp.dll. Each structure holds,
    /// in order, the members the wrappers read; the native structure starts with the same members.
    /// </summary>
    public abstract class ApiStructureBase
    {
        public enum RbcLogSeverity
        {
            LogFatalError = 1,
            LogWarningError = 2,
            Info = 3,
            RBODIFFLOGLEVEL_DEBUG = 4
        }

        /// <summary>
        /// Flags, so modules combine with bitwise or; RBODIFFLOGMODULE_ALL sets all 16 low bits and
        /// is the mask SyncWrapper passes.
        /// </summary>
        [Flags]
        public enum RbcLogModule
        {
            Sync = 0x1,
            RBODIFFLOGMODULE_ALL = 0xFFFF
        }

        public enum RbcLoadDirMode
        {
            None = 0
        }

        public enum RbcFileType
        {
            Directory = 1
        }

        public enum RbcProtocolStatus
        {
            TestInit = 0
        }

        public enum RbpPolicyType
        {
        }

        [StructLayout(LayoutKind.Sequential)]
        public class RbcArgVector
        {
            /// <summary>
            /// The fixed offset 4 used by ArgVector.Aborted holds only while this stays the sole
            /// member before rbc_keep_going and stays four bytes wide.
            /// </summary>
            public OperationCode rbc_opcode;
            /// <summary>Non-zero while the work may go on; ArgVector.Aborted reads and writes it at offset 4.</summary>
            public int rbc_keep_going;
            /// <summary>
            /// IntPtr members are pointer-sized, so every offset from here on differs between
            /// 32-bit and 64-bit processes, while the two ints before stay at 0 and 4.
            /// </summary>
            public IntPtr rbp_control_site;
            public IntPtr rbc_progress_info;
            public int p1_run_result;
            public int p2_run_result;
            public int rbc_remote_encoding;
            public RbpSyncChecksumPolicy rbp_checksum_policy;
            /// <summary>
            /// Reading copies the text into new managed strings, and a null native pointer gives
            /// null.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)] public string rbww_src_path;
            [MarshalAs(UnmanagedType.LPWStr)] public string rbww_target_path;
            [MarshalAs(UnmanagedType.LPWStr)] public string rbww_encoding_name;
            [MarshalAs(UnmanagedType.LPStr)] public string rbc_src_path;
            [MarshalAs(UnmanagedType.LPStr)] public string rbc_target_path;
            [MarshalAs(UnmanagedType.LPStr)] public string rbc_sync_id;
            [MarshalAs(UnmanagedType.LPStr)] public string rbc_user_data;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class RbcErrorBuffer
        {
            public int rbc_error_code;
            public int rbc_is_fatal_error;
            [MarshalAs(UnmanagedType.LPStr)] public string rbc_error_message;
            [MarshalAs(UnmanagedType.LPWStr)] public string rbww_error_message;
            [MarshalAs(UnmanagedType.LPStr)] public string rbc_error_arg;
            [MarshalAs(UnmanagedType.LPStr)] public string rbc_remote_error;
        }

        /// <summary>
        /// The four unsigned 32-bit counters come before any pointer, so their offsets are the same
        /// in 32-bit and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class RbcProgressInfo
        {
            public uint rbc_progress_message_count;
            public uint rbww_progress_message_count;
            public uint rbc_progress_name_count;
            public uint rbc_sync_message_count;
            [MarshalAs(UnmanagedType.LPStr)] public string rbc_progress_message;
            [MarshalAs(UnmanagedType.LPWStr)] public string rbww_progress_message_ptr;
            [MarshalAs(UnmanagedType.LPStr)] public string rbc_sync_message;
            [MarshalAs(UnmanagedType.LPStr)] public string rbc_current_file_name_ptr;
            public int rbc_current_progress_percent;
            /// <summary>
            /// 64-bit members keep file sizes and byte totals above 4 GiB even in a 32-bit process.
            /// </summary>
            public ulong rbc_current_file_size;
            public ulong rbc_total_bytes_transferred;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class RbpSiteData
        {
            public IntPtr rbc;
            /// <summary>
            /// Enum members marshal as their underlying int, so these fields take whatever value
            /// the native side stores, named or not.
            /// </summary>
            public RbpPolicyType rbp_handle_policy;
            public RbcProtocolStatus sftp_status;
            public RbcProtocolStatus ssh_status;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class RbcSiteData
        {
            public IntPtr csd;
            public int rbf_is_passive;
            public int rbf_use_ssl;
            public int rbf_list_command;
            public int rbf_list_type;
            public int rbu_has_ls_T;
            [MarshalAs(UnmanagedType.LPStr)] public string rbu_remote_ls_flags;
            [MarshalAs(UnmanagedType.LPStr)] public string rbu_remote_shell_options;
            [MarshalAs(UnmanagedType.LPStr)] public string rbu_remote_shell_path;
            [MarshalAs(UnmanagedType.LPStr)] public string rbu_remote_archiver_path;
            [MarshalAs(UnmanagedType.LPStr)] public string rbu_remote_uncompress_path;
            [MarshalAs(UnmanagedType.LPStr)] public string rbu_remote_compress_path;
            public int rbs_preserves_mod_date;
            public int rbs_has_sftp_a_flag;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class RbcCommonSiteData
        {
            [MarshalAs(UnmanagedType.LPStr)] public string rbc_remote_user_name;
            [MarshalAs(UnmanagedType.LPStr)] public string rbc_remote_password;
            public int rbc_remote_host_port;
            [MarshalAs(UnmanagedType.LPStr)] public string rbc_remote_home_path;
            /// <summary>
            /// Read as its underlying integer; SyncWrapper passes the same enum to the engine with
            /// an int cast.
            /// </summary>
            public Protocol rbc_remote_protocol;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class RbcFileInfo
        {
            [MarshalAs(UnmanagedType.LPStr)] public string rbc_file_name;
            public RbcFileType rbc_filetype;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class RbcParsedDirBuffer
        {
            public int rbc_number_of_lines;
            /// <summary>
            /// The marshaller copies only this address; anything behind it has to be read by hand
            /// with Marshal.
            /// </summary>
            public IntPtr rbc_line_bufs;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class RbwwTimerArgs
        {
            [MarshalAs(UnmanagedType.LPStr)] public string timer_name;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class RbcKrmReturn
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string krm_username_w;
            [MarshalAs(UnmanagedType.LPWStr)] public string krm_license_w;
            [MarshalAs(UnmanagedType.LPStr)] public string krm_status_text;
            public int krm_status_code;
        }
    }
}
