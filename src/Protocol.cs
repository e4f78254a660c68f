namespace GarsaLio.GalvoNix
{
/// <summary>
/// Protocol adressable
/// </summary>
public enum Protocol
{
	None = 0,
	Unix = 0x1,
	FTP = 0x2,
	SSH = 0x4,
	SFTP = 0x8,
	SSFTP = 0x10
}
}
