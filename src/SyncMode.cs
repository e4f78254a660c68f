namespace GarsaLio.GalvoNix
{
/// <summary>
/// Mode How local and remote source are synchronized
/// </summary>
public enum SyncMode
{
	Automatic = 1,
	SourceDBOnly = 2,
	SourceTargetOnly = 4,
	SourceDBAndSourceTarget = 8,
	Mirror = 16
}
}
