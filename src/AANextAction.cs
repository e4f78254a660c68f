/*
 * Declares four next-action values numbered 0 to 3; NextActionNone is 0.
 */
namespace GarsaLio.GalvoNix
{
public enum AANextAction
{
	NextActionNone = 0,
	NextActionSuspend = 1,
	NextActionHibernate = 2,
	NextActionRunSync = 3
}
}
