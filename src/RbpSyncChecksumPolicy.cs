/*
 * Declares three checksum policies with implicit values 0, 1 and 2; CKSUM_Automatic is the
 * default.
 */
namespace GarsaLio.GalvoNix
{
public enum RbpSyncChecksumPolicy
{
	CKSUM_Automatic,
	CKSUM_Always,
	CKSUM_Never
}
}
