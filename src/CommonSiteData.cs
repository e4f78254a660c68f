using System;

namespace GarsaLio.GalvoNix
{
    /// <summary>
    /// High level class wrapper for marshaling the CommonSiteData from and to the underlying transport layer.
    /// </summary>
    public class CommonSiteData : MarshaledClassBase<ApiStructureBase.RbcCommonSiteData>
    {
        public CommonSiteData(IntPtr rbcCommonSiteDataPtr)
            : base(rbcCommonSiteDataPtr)
        {
        }

        /// <summary>
        /// The remote server user name.
        /// </summary>
        public string RemoteUserName
        {
            get
            {
                return MarshaledStructure.rbc_remote_user_name;
            }
        }

        /// <summary>
        /// The remote server password.
        /// </summary>
        public string RemotePassword
        {
            get
            {
                return MarshaledStructure.rbc_remote_password;
            }
        }

        /// <summary>
        /// RBC_REMOTE_PORT
        /// </summary>
        public int RemotePort
        {
            get
            {
                return MarshaledStructure.rbc_remote_host_port;
            }
        }

        /// <summary>
        /// RBC_REMOTE_HOME
        /// </summary>
        public string HomeFolder
        {
            get
            {
                return MarshaledStructure.rbc_remote_home_path;
            }
        }

        /// <summary>
        /// Protocol for the remote connection.
        /// </summary>
        public Protocol RemoteProtocol
        {
            get
            {
                return MarshaledStructure.rbc_remote_protocol;
            }
        }
    }
}
