using System;
using System.Runtime.InteropServices;

namespace GarsaLio.GalvoNix
{
    /// <summary>
    /// High level class wrapper for marshaling Timer Args to and from the underlying transport layer.
    /// </summary>
    public class TimerArgs : MarshaledClassBase<ApiStructureBase.RbwwTimerArgs>
    {
        public TimerArgs(IntPtr timerArgsPtr)
            : base(timerArgsPtr)
        {
        }

        /// <summary>
        /// Name of the timer or null for all.
        /// </summary>
        public string TimerName
        {
            get
            {
                return MarshaledStructure.timer_name;
            }
        }

        /// <summary>
        /// Free the resources held by the timer.
        /// </summary>
        public override void Dispose()
        {
            if (wrappedStructurePointer != IntPtr.Zero)
            {
                rbww_free_timer_args(ref wrappedStructurePointer);
            }
        }

        /// <summary>
        /// Unmanaged memory cleanup failsafe.
        /// </summary>
        ~TimerArgs()
        {
            Dispose();
        }

        /// <summary>
        /// Free all resources held by the structure.
        /// </summary>
        /// <param name="addressOfPtr">The memory address to free existing contents of.</param>
        [DllImport("rbtp.dll", EntryPoint = "rbww_free_timer_args")]
        private static extern void rbww_free_timer_args(ref IntPtr addressOfPtr);
    }
}
