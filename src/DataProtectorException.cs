using System;

namespace GarsaLio.GalvoNix
{
    /// <summary>
    /// Thrown when the DataProtector operations  (saving/loading  encrypted data on FS) are failing
    /// </summary>
    public class DataProtectorException : Exception
    {
        /// <summary>
        /// Initializes an instance of <see cref="DataProtectorException"/>
        /// </summary>
        public DataProtectorException()
        {
        }

        /// <summary>
        /// Initializes an instance of <see cref="DataProtectorException"/>
        /// </summary>
        /// <param name="message">The message that describes the exception</param>
        public DataProtectorException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes an instance of <see cref="DataProtectorException"/>
        /// </summary>
        /// <param name="message">The message that describes the excpetion</param>
        /// <param name="innerException"> An inner exception</param>
        public DataProtectorException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
