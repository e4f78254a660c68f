using System;
using System.Runtime.InteropServices;

namespace GarsaLio.GalvoNix
{
    /// <summary>
    /// High level class wrapper for marshaling ArgVector structures from and to the underlying transport layer.
    /// </summary>
    public class ArgVector : MarshaledClassBase<ApiStructureBase.RbcArgVector>
    {
        private HighLevelSiteData highLevelSiteData;

        public ArgVector(IntPtr argVectorPtr)
            : base(argVectorPtr)
        {
        }

        /// <summary>
        /// Exit result of the primary command.
        /// </summary>
        public int P1RunResult
        {
            get
            {
                return MarshaledStructure.p1_run_result;
            }
        }

        /// <summary>
        /// Exit result of the associated command, such as ssh to RBTClamp.
        /// </summary>
        public int P2RunResult
        {
            get
            {
                return MarshaledStructure.p2_run_result;
            }
        }

        /// <summary>
        /// Unicode version of SourcePath.
        /// </summary>
        public string SourcePathW
        {
            get
            {
                return MarshaledStructure.rbww_src_path;
            }
        }

        /// <summary>
        /// Rbtclamp output path for the request. This is the source of the current Sync. The argument is required and cannot be null.
        /// Typically the output resulting from a Sync is what will go out to the end user.
        /// </summary>
        public string SourcePath
        {
            get
            {
                return MarshaledStructure.rbc_src_path;
            }
        }

        /// <summary>
        /// Returns true or false depending on if the user aborted the operation. Cleaned up on every call to rbcSync.
        /// </summary>
        public bool Aborted
        {
            get
            {
                return Marshal.ReadInt32(new IntPtr(wrappedStructurePointer.ToInt64() + 4)) == 0;
            }
            set
            {
                Marshal.WriteInt32(new IntPtr(wrappedStructurePointer.ToInt64() + 4), value ? 0 : 1);
            }
        }

        /// <summary>
        /// If rbcSync does not encounter fatal errors this member will return a descriptive message of the sync status via its
        /// ProgressMessage property. If there were no new objects to transfer the method will return NOTHING NEW TO TRANSFER. Otherwise
        /// it will return the relevent information about the sync.
        /// </summary>
        public ArgVectorProgressInfo GetProgressInfo()
        {
            if (MarshaledStructure.rbc_progress_info == IntPtr.Zero)
            {
                return null;
            }
            return new ArgVectorProgressInfo(MarshaledStructure.rbc_progress_info);
        }
        /// <summary>
        /// The path where the sync data will be applied to on the local client. This is always the local
        /// path -- even when the case syncing from a remote site such as FTP sites. The argument is required and cannot be null.
        /// Typically the input used when preparing data for an upload.
        /// </summary>
        public string TargetPathW
        {
            get
            {
                return MarshaledStructure.rbww_target_path;
            }
        }

        /// <summary>
        /// ANSI version of TargetPathW.
        /// </summary>
        public string TargetPath
        {
            get
            {
                return MarshaledStructure.rbc_target_path;
            }
        }

        /// <summary>
        /// The rbtclamp operation code specified.
        /// </summary>
        public OperationCode OperationCode
        {
            get
            {
                return MarshaledStructure.rbc_opcode;
            }
        }

        /// <summary>
        /// SRP_LONG("SID"). (Output)
        /// </summary>
        public string SyncID
        {
            get
            {
                return MarshaledStructure.rbc_sync_id;
            }
        }

        /// <summary>
        /// The ID of the encoding of filenames on the remote host.
        /// </summary>
        public int RemoteEncoding
        {
            get
            {
                return MarshaledStructure.rbc_remote_encoding;
            }
        }

        /// <summary>
        /// Unicode safe name of the encoding indicated by the RemoteEncoding property if RBTP is compiled with multi-byte or Unicode
        /// header else defaults to ASCII.
        /// </summary>
        public string RemoteEncodingName
        {
            get
            {
                return MarshaledStructure.rbww_encoding_name;
            }
        }

        /// <summary>
        /// SRP_LONG("RBP_CHECKSUM_POLICY")
        /// </summary>
        public RbpSyncChecksumPolicy ChecksumPolicy
        {
            get
            {
                return MarshaledStructure.rbp_checksum_policy;
            }
        }

        /// <summary>
        /// SRP_STRING("USERDATA"), "Internal user data member of the structure."
        /// </summary>
        public string UserData
        {
            get
            {
                return MarshaledStructure.rbc_user_data;
            }
        }

        /// <summary>
        /// Pointer to RbpSiteData. This structure cannot be NULL. This is an input parameter and is recommended,
        /// but not required, to be allocated after making a successful call to rbpInitSite().
        /// </summary>
        public HighLevelSiteData ControlSite
        {
            get
            {
                if (highLevelSiteData == null && MarshaledStructure.rbp_control_site != IntPtr.Zero)
                {
                    highLevelSiteData = new HighLevelSiteData(MarshaledStructure.rbp_control_site);
                }
                return highLevelSiteData;
            }
            set
            {
                highLevelSiteData = value;
                if (value == null)
                {
                    MarshaledStructure.rbp_control_site = IntPtr.Zero;
                }
                else
                {
                    MarshaledStructure.rbp_control_site = value.WrappedStructurePointer;
                }
            }
        }

        /// <summary>
        /// Free the resources held by the ArgVector.
        /// </summary>
        public override void Dispose()
        {
            if (wrappedStructurePointer != IntPtr.Zero)
            {
                free_rbc_arg_vector(ref wrappedStructurePointer);
            }
        }

        /// <summary>
        /// Unmanaged memory free failsafe.
        /// </summary>
        ~ArgVector()
        {
            Dispose();
        }

        /// <summary>
        /// Frees all system owned memory, typically interacting with unmanaged resources.
        /// </summary>
        /// <param name="addressOfArgVectorPtr">A reference to the unmanaged memory holding the ArgVector to dispose
        /// as well as nulling the memory address that was holding it. The referenced bits will be overwritten with zero.</param>
        [DllImport("rbtp.dll", EntryPoint = "free_rbc_arg_vector")]
        protected static extern void free_rbc_arg_vector(ref IntPtr addressOfArgVectorPtr);
    }
}
