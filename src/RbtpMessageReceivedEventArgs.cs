/*
 * Carries one log message with its module and severity, all fixed at construction. Handled is the
 * only writable member and starts false, so handlers can set it.
 */
using System;

namespace GarsaLio.GalvoNix
{
public class RbtpMessageReceivedEventArgs : EventArgs
{
	private ApiStructureBase.RbcLogSeverity logSeverity;
	private ApiStructureBase.RbcLogModule logModule;
	private string message;
	private bool handled;

	public RbtpMessageReceivedEventArgs(ApiStructureBase.RbcLogModule logModule, ApiStructureBase.RbcLogSeverity logSeverity, string message) : base()
	{
		this.logModule = logModule;
		this.logSeverity = logSeverity;
		this.message = message;
	}

	public ApiStructureBase.RbcLogSeverity LogSeverity
	{
		get { return logSeverity; }
	}
	public ApiStructureBase.RbcLogModule LogModule
	{
		get { return logModule; }
	}
	public string Message
	{
		get { return message; }
	}
	public bool Handled
	{
		get { return handled; }
		set { handled = value; }
	}

}
}
