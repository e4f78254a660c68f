using System;
using System.Runtime.InteropServices;

namespace GarsaLio.GalvoNix
{
    /// <summary>
    /// Wrapper class typically used for allowing deriving classes to interop with unmanaged structures.
    /// </summary>
    /// <typeparam name="TWrappedStructure">The structure to wrap.</typeparam>
    public abstract class MarshaledClassBase<TWrappedStructure> : ApiStructureBase, IDisposable
    {
        protected IntPtr wrappedStructurePointer = IntPtr.Zero;
        private TWrappedStructure marshaledStructure = default(TWrappedStructure);

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="wrappedStructurePointer">Unmanaged memory holding the structure to wrap.</param>
        public MarshaledClassBase(IntPtr wrappedStructurePointer)
        {
            this.wrappedStructurePointer = wrappedStructurePointer;
        }

        protected TWrappedStructure MarshaledStructure
        {
            get
            {
                if (marshaledStructure == null)
                {
                    if (wrappedStructurePointer == IntPtr.Zero)
                    {
                        marshaledStructure = (TWrappedStructure)Activator.CreateInstance(typeof(TWrappedStructure));
                    }
                    else
                    {
                        marshaledStructure = (TWrappedStructure)Marshal.PtrToStructure(wrappedStructurePointer, typeof(TWrappedStructure));
                    }
                }
                return marshaledStructure;
            }
            set
            {
                marshaledStructure = value;
                if (wrappedStructurePointer != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(wrappedStructurePointer, typeof(TWrappedStructure));
                }
                wrappedStructurePointer = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Gets an unmanaged pointer to this object's structure.
        /// </summary>
        internal IntPtr WrappedStructurePointer { get { return wrappedStructurePointer; } }

        /// <summary>
        /// Clears the cached wrapped structure.
        /// </summary>
        public void CleanUpStructure()
        {
            marshaledStructure = default(TWrappedStructure);
        }

        #region IDisposable Members

        /// <summary>
        /// Dispose pattern for wrapping unmanaged resources.
        /// </summary>
        public virtual void Dispose()
        {
        }

        #endregion
    }
}
