using System;

namespace GarsaLio.GalvoNix
{
    /// <summary>
    /// High level class wrapper for marshalling Site Data to and from the underlying transport layer.
    /// </summary>
    public class SiteData : MarshaledClassBase<ApiStructureBase.RbcSiteData>
    {
        private CommonSiteData commonSiteData;

        public SiteData(IntPtr rbcSiteDataPtr)
            : base(rbcSiteDataPtr)
        {
        }

        /// <summary>
        /// Common site data that can load without loading a plugin.
        /// </summary>
        public CommonSiteData CommonSiteData
        {
            get
            {
                if (commonSiteData == null && MarshaledStructure.csd != IntPtr.Zero)
                {
                    commonSiteData = new CommonSiteData(MarshaledStructure.csd);
                }
                return commonSiteData;
            }
        }

        /// <summary>
        /// Used when frb is the current protocol. Default = 1.
        /// </summary>
        public int UsePassiveMode
        {
            get
            {
                return MarshaledStructure.rbf_is_passive;
            }
        }

        /// <summary>
        /// set in the url using -secure flag. 0 (Use plain ftp and no ssl), 1 (Use ftp with ssl)
        /// </summary>
        public int UseFtpSsl
        {
            get
            {
                return MarshaledStructure.rbf_use_ssl;
            }
        }

        /// <summary>
        /// rbf execute this command when doing list. RBF_LIST_COMMAND_LIST
        /// </summary>
        public int FtpListCommand
        {
            get
            {
                return MarshaledStructure.rbf_list_command;
            }
        }

        /// <summary>
        /// Type of list command (parse or other). RBF_LIST_TYPE_UNIX
        /// </summary>
        public int FtpListType
        {
            get
            {
                return MarshaledStructure.rbf_list_type;
            }
        }

        /// <summary>
        /// Does the remote host have the option T set for date listing.
        /// </summary>
        public int HasLST
        {
            get
            {
                return MarshaledStructure.rbu_has_ls_T;
            }
        }

        /// <summary>
        /// The modifier (such as -la) that comes after the FTP LIST if any.
        /// </summary>
        public string LsFlags
        {
            get
            {
                return MarshaledStructure.rbu_remote_ls_flags;
            }
        }

        /// <summary>
        /// The options used  when using sftp.exe or ssh.exe for connecting.
        /// </summary>
        public string RemoteShellOptions
        {
            get
            {
                return MarshaledStructure.rbu_remote_shell_options;
            }
        }

        /// <summary>
        /// Returns the remote shell to use for the current connection. RBU_REMOTE_SHELL_BIN
        /// </summary>
        /// <remarks>
        /// Unicode Safe String.
        /// </remarks>
        public string RemoteShell
        {
            get
            {
                return MarshaledStructure.rbu_remote_shell_path;
            }
        }

        /// <summary>
        /// The path to the remote archiver RBU_REMOTE_ARCHIVER_BIN
        /// </summary>
        public string RemoteArchiver
        {
            get
            {
                return MarshaledStructure.rbu_remote_archiver_path;
            }
        }

        /// <summary>
        /// The path to the remote uncompress utility RBU_REMOTE_UNCOMPRESS_BIN
        /// </summary>
        public string RemoteUncompress
        {
            get
            {
                return MarshaledStructure.rbu_remote_uncompress_path;
            }
        }

        /// <summary>
        /// The path to the remote compress utility RBU_REMOTE_COMPRESS_BIN
        /// </summary>
        public string RemoteCompress
        {
            get
            {
                return MarshaledStructure.rbu_remote_compress_path;
            }
        }

        /// <summary>
        /// Does the remote shell preserve the modification date? True if yes.
        /// </summary>
        public int PreservesModDate
        {
            get
            {
                return MarshaledStructure.rbs_preserves_mod_date;
            }
        }

        /// <summary>
        /// Is the sftp command available on the remote host if there is a shell. True if yes.
        /// </summary>
        public int SftpAFlag
        {
            get
            {
                return MarshaledStructure.rbs_has_sftp_a_flag;
            }
        }
    }
}
