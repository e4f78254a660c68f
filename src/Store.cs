/*
 * Declares two store kinds numbered 1 and 2; the default 0 names none.
 */
namespace GarsaLio.GalvoNix
{
public enum Store
{
	MachineStore = 1,
	UserStore = 2
}
}
