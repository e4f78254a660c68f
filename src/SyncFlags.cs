namespace GarsaLio.GalvoNix
{
/// <summary>
/// Flags indicating how two files need to be compared
/// </summary>
public enum SyncFlags
{
	None = 0,
	CheckSize = 0x1,
	CheckMode = 0x2,
	CheckSum = 0x4,
	OverwriteNewer = 0x8,
	CopyLinks = 0x40,
	PreservePerms = 0x80,
	DetectRenames = 0x100
}
}
