using System;
using System.Runtime.InteropServices;

namespace GarsaLio.GalvoNix
{
    /// <summary>
    /// High level class wrapper for marshaling an error buffer to and from the underlying transport layer.
    /// </summary>
    public class ErrorBuffer : MarshaledClassBase<ApiStructureBase.RbcErrorBuffer>
    {
        public ErrorBuffer(IntPtr errorBufferPtr)
            : base(errorBufferPtr)
        {
        }

        /// <summary>
        /// Error information from a remote shell such as ssh or others. The client should use this for
        /// logging.
        /// </summary>
        public string RemoteRerror
        {
            get
            {
                return MarshaledStructure.rbc_remote_error;
            }
        }

        /// <summary>
        /// The name of the item being processed when the error occurred. Will be null on connection error and other fatal
        /// errors.
        /// </summary>
        public string ErrorArgument
        {
            get
            {
                return MarshaledStructure.rbc_error_arg;
            }
        }

        /// <summary>
        /// The message returned from the low level library. The unicode message is returned when present,
        /// otherwise the ANSI message.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                if (string.IsNullOrEmpty(MarshaledStructure.rbww_error_message))
                {
                    return MarshaledStructure.rbc_error_message;
                }
                return MarshaledStructure.rbww_error_message;
            }
        }

        /// <summary>
        /// The error code from the low level library.
        /// </summary>
        public int ErrorCode
        {
            get
            {
                return MarshaledStructure.rbc_error_code;
            }
        }

        /// <summary>
        /// Is the integer error one of `fatal` type errors?
        /// </summary>
        public int IsFatalError
        {
            get
            {
                return MarshaledStructure.rbc_is_fatal_error;
            }
        }

        /// <summary>
        /// Free the resources held by the error buffer.
        /// </summary>
        public override void Dispose()
        {
            if (wrappedStructurePointer != IntPtr.Zero)
            {
                free_rbc_error_buffer(ref wrappedStructurePointer);
            }
            wrappedStructurePointer = IntPtr.Zero;
        }

        /// <summary>
        /// Unmanaged memory cleanup failsafe.
        /// </summary>
        ~ErrorBuffer()
        {
            Dispose();
        }

        /// <summary>
        /// Releases memory for rbc error buffer.
        /// </summary>
        /// <param name="addressOfPtr"></param>
        [DllImport("rbtp.dll", EntryPoint = "free_rbc_error_buffer")]
        private static extern void free_rbc_error_buffer(ref IntPtr addressOfPtr);
    }
}
