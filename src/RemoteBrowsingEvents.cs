/*
 * Carries the outcome of one folder listing: the listed path plus either a list of folder entries
 * or an exception, never both. Each constructor nulls the member it does not take. RemoteBrowsing
 * passes a null path when its worker itself failed.
 */
using System;
using System.Collections.Generic;

namespace GarsaLio.GalvoNix
{
	public delegate void EnumFoldersFinishedEventHandler(object sender, EnumFoldersFinishedEventArgs e);

	public class EnumFoldersFinishedEventArgs : EventArgs
	{
		List<object> folders;
		Exception exception;
		string path;

		public EnumFoldersFinishedEventArgs(string path, Exception exception)
		{
			this.exception = exception;
			folders = null;
			this.path = path;
		}

		public EnumFoldersFinishedEventArgs(string path, List<object> folders)
		{
			this.folders = folders;
			exception = null;
			this.path = path;
		}

		public List<object> Folders
		{
			get
			{
				return folders;
			}
		}

		public Exception Exception
		{
			get
			{
				return exception;
			}
		}
		public string Path
		{
			get
			{
				return path;
			}
		}

	}

}
