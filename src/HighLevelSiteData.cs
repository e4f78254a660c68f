using System;
using System.Runtime.InteropServices;

namespace GarsaLio.GalvoNix
{
    /// <summary>
    /// High level wrapper around the structure for managing session state.
    /// </summary>
    public class HighLevelSiteData : MarshaledClassBase<ApiStructureBase.RbpSiteData>
    {
        private SiteData siteData;

        public HighLevelSiteData(IntPtr rbpSiteDataPtr)
            : base(rbpSiteDataPtr)
        {
        }

        /// <summary>
        /// Return the current state value of a site's policy.
        /// </summary>
        public RbpPolicyType PolicyType
        {
            get
            {
                return MarshaledStructure.rbp_handle_policy;
            }
        }

        /// <summary>
        /// The RbcSiteData of the site, or null if there is none.
        /// </summary>
        public SiteData SiteData
        {
            get
            {
                if (siteData == null && MarshaledStructure.rbc != IntPtr.Zero)
                {
                    siteData = new SiteData(MarshaledStructure.rbc);
                }
                return siteData;
            }
        }

        /// <summary>
        /// Indicates whether the remote host has sftp.
        /// </summary>
        public RbcProtocolStatus SftpStatus
        {
            get
            {
                return MarshaledStructure.sftp_status;
            }
        }

        /// <summary>
        /// Indicates whether the remote host has ssh.
        /// </summary>
        public RbcProtocolStatus SshStatus
        {
            get
            {
                return MarshaledStructure.ssh_status;
            }
        }

        /// <summary>
        /// Closes the connection of the site with the remote host.
        /// </summary>
        public void CloseSite(IntPtr args)
        {
            if (wrappedStructurePointer != IntPtr.Zero)
            {
                rbp_close_site(args, wrappedStructurePointer);
            }
        }

        [DllImport("rbtp.dll", EntryPoint = "free_rbp_site_data")]
        public static extern void free_rbp_site_data(ref IntPtr ptr);

        [DllImport("rbtp.dll", EntryPoint = "rbp_close_site")]
        protected static extern void rbp_close_site(IntPtr args, IntPtr site_data);

        public override void Dispose()
        {
            base.Dispose();
            if (wrappedStructurePointer != IntPtr.Zero)
            {
                free_rbp_site_data(ref wrappedStructurePointer);
            }
            wrappedStructurePointer = IntPtr.Zero;
        }

        ~HighLevelSiteData()
        {
            if (wrappedStructurePointer != IntPtr.Zero)
            {
                Dispose();
            }
        }
    }
}
