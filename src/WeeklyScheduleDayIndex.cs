/*
 * Declares five week positions valued 0 to 4, with Last being 4.
 */
namespace GarsaLio.GalvoNix
{
public enum WeeklyScheduleDayIndex
{
	First = 0,
	Second = 1,
	Third = 2,
	Fourth = 3,
	Last = 4
};
}
