namespace GarsaLio.GalvoNix
{
	/// <summary>
	/// do not use OneLevelFwall -> FirewallType.UserAfterLogon is used
	/// do not use ProXtream -> FireWallType.Socks is used
	/// </summary>
public enum FirewallType
{
	None					// 0
	,Socks					// 1
	,SiteHostname			// 2
	,UserAfterLogon			// 3
	,UserWithNoLogon		// 4
	,OpenWithLogon			// 5
	,OpenWithNoLogon		// 6
	,User1					// 7 
	,User2					// 8
	,User3					// 9
	,Transparent			// 10
}
}
