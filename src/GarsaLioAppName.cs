/*
 * Names three application kinds numbered from 1, so the default 0 matches no member.
 */
namespace GarsaLio.GalvoNix
{
public enum GarsaLioAppName
{
	GarsaLioGuiApp = 1,
	GarsaLioRunner = 2,
	GarsaLioService = 3
}
}
