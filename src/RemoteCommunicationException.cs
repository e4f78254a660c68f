/*
 * An exception that carries a numeric error code beside its message; RemoteBrowsing fills both
 * from the native error buffer. Handled is writable and starts false.
 */
using System;

namespace GarsaLio.GalvoNix
{
	/// <summary>
	/// Summary description for RemoteCommunicationException.
	/// </summary>
	public class RemoteCommunicationException : Exception
	{
		bool handled;
		int errorCode;

        public RemoteCommunicationException(int errorCode, string message)
            : base(message)
        {
			this.errorCode = errorCode;
		}

		public int ErrorCode
		{
			get
			{
				return errorCode;
			}
		}

		public bool Handled
		{
			get {return handled;}
			set {handled = value;}
		}
	}
}
