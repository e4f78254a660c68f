/*
 * Declares two previous-action values: PreviousActionNone is 0 and PreviousActionChain is 1.
 */
namespace GarsaLio.GalvoNix
{
public enum AAPreviousAction
{
	PreviousActionNone = 0,
	PreviousActionChain = 1
}
}
