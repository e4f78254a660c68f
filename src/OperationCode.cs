namespace GarsaLio.GalvoNix
{
/// <summary>
/// Operation codes
/// </summary>
#pragma warning disable 1591
public enum OperationCode
{
	NotSpecified,
	MoveFile,
	CopyFile,
	LinkFile,
	DeleteFile,
	SetGroup,
	SetOwner, 
	NewFile,
	TransferRTL,
	TransferLTR,
	TransferRTR,
	ChangeName,
	CompressFile,
	UncompressFile,
	ArchiveFile,
	SingleArchiveFile,
	UnarchiveFile,
	ListDirectory,
	CD, // change directory
	LCD,// change local directory
	PWD,	// print working directory
	RemoteTest,
	SetPermissions,
	GetSize,
	TransferRTLRestart,	// Restart remote to local operation in a -c command
	TransferLTRRestart,	// Restart local to remote operation in a -c command
	MoveFileToTrash,
	AvailSpace,
	SyncLTR,
	SyncRTL,
	SyncRTR,
	SyncLTL,
	ResolveLink
}
}
