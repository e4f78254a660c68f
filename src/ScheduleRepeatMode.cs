/*
 * Declares five repeat modes valued 0 to 4; the default 0 is Unknown.
 */
namespace GarsaLio.GalvoNix
{
public enum ScheduleRepeatMode
{
	Unknown = 0,
	Once = 1,
	Daily = 2,
	Weekly = 3,
	Monthly = 4
};
}
