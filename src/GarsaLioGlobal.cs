using System;
using System.IO;
using System.Diagnostics;

namespace GarsaLio.GalvoNix
{
/// <summary>
/// Folders of the GarsaLio programs and which of them is running.
/// </summary>
public static class GarsaLioGlobal
{
	private static GarsaLioAppName currentApp = GarsaLioAppName.GarsaLioGuiApp;

	/// <summary>
	/// Each program says once at its start which one it is; until then it is the GUI app.
	/// </summary>
	public static void SetCurrentGarsaLioApp(GarsaLioAppName app)
	{
		currentApp = app;
	}

	public static GarsaLioAppName CurrentGarsaLioApp()
	{
		return currentApp;
	}

	public static bool ISGuiApp()
	{
		return currentApp == GarsaLioAppName.GarsaLioGuiApp;
	}

	/// <summary>
	/// Whether a GUI app process runs on this machine; each program's process is named after its GarsaLioAppName.
	/// </summary>
	public static bool IsGUIAppRunning()
	{
		return Process.GetProcessesByName(GarsaLioAppName.GarsaLioGuiApp.ToString()).Length > 0;
	}

	public static bool NeedsProgressReporting()
	{
		return ISGuiApp();
	}

	/// <summary>
	/// The service does not run syncs itself: it starts the runner and only passes the end on.
	/// </summary>
	public static bool NeedsRunResult()
	{
		return currentApp != GarsaLioAppName.GarsaLioService;
	}

	public static string GetConfigPath()
	{
		return CreatedFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarsaLio"));
	}

	/// <summary>
	/// Ends in a separator, so that a file name can be appended.
	/// </summary>
	public static string GetLogPath()
	{
		return CreatedFolder(Path.Combine(GetConfigPath(), "Logs")) + Path.DirectorySeparatorChar;
	}

	public static string GetLicensePath()
	{
		return GetConfigPath();
	}

	private static string CreatedFolder(string path)
	{
		Directory.CreateDirectory(path);
		return path;
	}
}
}
