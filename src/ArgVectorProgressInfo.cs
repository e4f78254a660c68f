using System;

namespace GarsaLio.GalvoNix
{
    public class ArgVectorProgressInfo : MarshaledClassBase<ApiStructureBase.RbcProgressInfo>
    {
        public ArgVectorProgressInfo(IntPtr wrappedPointer)
            : base(wrappedPointer)
        {

        }

        /// <summary>
        /// internal How many messages have been appended. Use this variable in a for loop to traverse the progress   message array.
        /// </summary>
        public uint ProgressMessageCount
        {
            get
            {
                return MarshaledStructure.rbc_progress_message_count;
            }
        }

        /// <summary>
        /// internal Represents the size of the progress message's wide character array size. Not to be used internally.
        /// </summary>
        public uint ProgressMessageCountW
        {
            get
            {
                return MarshaledStructure.rbww_progress_message_count;
            }
        }

        /// <summary>
        /// How many names have been appended. Use this variable in a for loop to traverse the progress name array.
        /// </summary>
        public uint ProgressNameCount
        {
            get
            {
                return MarshaledStructure.rbc_progress_name_count;
            }
        }

        /// <summary>
        /// Number of sync messages that can be read from the progress info area.
        /// </summary>
        public uint SyncMessageCount
        {
            get
            {
                return MarshaledStructure.rbc_sync_message_count;
            }
        }

        /// <summary>
        /// Contains the final progress message describing the status of the sync function just called. This member
        /// cannot be NULL and MUST NOT be deallocated by the calling language binding. It will be reused on successive calls on the
        /// same ArgVector object passed in to rbcSync.
        /// </summary>
        /// <remarks>Deprecated, use ProgressMessageW Instead.</remarks>
        public string ProgressMessage
        {
            get
            {
                return MarshaledStructure.rbc_progress_message;
            }
        }

        /// <summary>
        /// Contains the final progress message describing the status of the sync function just called. This member
        /// cannot be NULL and MUST NOT be deallocated by the calling language binding. It will be reused on successive calls on the
        /// same ArgVector object passed in to rbcSync.
        /// </summary>
        /// <remarks>Replaces ProgressMessage property.</remarks>
        public string ProgressMessageW
        {
            get
            {
                return MarshaledStructure.rbww_progress_message_ptr;
            }
        }

        /// <summary>
        /// Contains the final summary message for the sync status and details. This member cannot be NULL and MUST NOT be deallocated by
        /// the calling language binding. It will be reused on successive calls on the same ArgVector object passed in to rbcSync.
        /// </summary>
        public string SyncMessage
        {
            get
            {
                return MarshaledStructure.rbc_sync_message;
            }
        }

        /// <summary>
        /// Name of the file currently being operated on.
        /// </summary>
        public string CurrentFileName
        {
            get
            {
                return MarshaledStructure.rbc_current_file_name_ptr;
            }
        }

        /// <summary>
        /// Percent of the file transferred for just the current file.
        /// </summary>
        public int CurrentFilePercent
        {
            get
            {
                return MarshaledStructure.rbc_current_progress_percent;
            }
        }

        /// <summary>
        /// Size of the current file.
        /// </summary>
        public ulong CurrentFileSize
        {
            get
            {
                return MarshaledStructure.rbc_current_file_size;
            }
        }

        /// <summary>
        /// How many bytes have been transferred so far. If the action being run checksums locally then this represents    the bytes checksummed and transferred.
        /// </summary>
        public ulong TotalBytesTransferred
        {
            get
            {
                return MarshaledStructure.rbc_total_bytes_transferred;
            }
        }
    }
}
