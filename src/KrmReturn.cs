using System;
using System.Runtime.InteropServices;

namespace GarsaLio.GalvoNix
{
    /// <summary>
    /// High level class wrapper for marshaling a KrmReturn to and from the underlying transport layer.
    /// </summary>
    public class KrmReturn : MarshaledClassBase<ApiStructureBase.RbcKrmReturn>
    {
        public KrmReturn(IntPtr krmReturnPtr)
            : base(krmReturnPtr)
        {

        }

        /// <summary>
        /// Username in use with the returned license string value.
        /// </summary>
        public string UserName
        {
            get
            {
                return MarshaledStructure.krm_username_w;
            }
        }

        /// <summary>
        /// New license string.
        /// </summary>
        public string LicenseString
        {
            get
            {
                return MarshaledStructure.krm_license_w;
            }
        }

        /// <summary>
        /// Response from the remote system, normally an HTML or text or similar document.
        /// </summary>
        public string StatusText
        {
            get
            {
                return MarshaledStructure.krm_status_text;
            }
        }

        /// <summary>
        /// Protocol level status code.
        /// </summary>
        public int StatusCode
        {
            get
            {
                return MarshaledStructure.krm_status_code;
            }
        }

        [DllImport("rbtp.dll", EntryPoint = "free_krm_return")]
        private static extern void free_krm_return(ref IntPtr addressOfPtr);
    }
}
