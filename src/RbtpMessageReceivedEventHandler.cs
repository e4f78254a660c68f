/*
 * Declares the handler signature for log-message events carrying RbtpMessageReceivedEventArgs.
 */
namespace GarsaLio.GalvoNix
{
public delegate void RbtpMessageReceivedEventHandler(object sender, RbtpMessageReceivedEventArgs e);
}
