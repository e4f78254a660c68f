/*
 * Holds application-wide settings (update check, proxy, SSL, error panel and firewall type) and
 * stores them as UTF-16 XML in garsalio.config under the configured path. The static LoadSettings
 * returns a fresh default instance when that file does not exist. SaveSettings writes the current
 * instance and replaces any existing file.
 */
using System.IO;
using System.Xml.Serialization;
using System.Text;

namespace GarsaLio.GalvoNix
{
public class GlobalSettings
{
	/// <summary>
	/// These initializers give the defaults both for a missing file and for elements missing from
	/// it, because XmlSerializer constructs the object first and then sets only the elements it
	/// finds.
	/// </summary>
	private bool checkNewVersion = false;
	string proxyServer = "";
	string proxyUser = "";
	string proxyPassword = "";
	ushort proxyPort;
	private bool useSslWhenPossible = true;
	private bool showErrorPanel = true;
	private FirewallType firewallType = FirewallType.None; 


	public bool CheckNewVersion
	{
		get { return checkNewVersion; }
		set { checkNewVersion = value; }
	}
	public string ProxyServer
	{
		get
		{ 
			return proxyServer;
		}
		set 
		{ 
			proxyServer = value;
		}
	}
	public string ProxyUser
	{
		get
		{ 
			return proxyUser;
		}
		set 
		{ 
			proxyUser = value;
		}
	}
	public string ProxyPassword
	{
		get
		{ 
			return proxyPassword; 
		}
		set 
		{ 
			proxyPassword = value;
		}
	}
	public ushort ProxyPort
	{
		get
		{
			return proxyPort;
		}
		set
		{
			proxyPort = value;
		}
	}

	public bool UseSslWhenPossible
	{
		get { return useSslWhenPossible; }
		set { useSslWhenPossible = value; }
	}

	public bool ShowErrorPanel
	{
		get { return showErrorPanel; }
		set { showErrorPanel = value; }
	}

	public FirewallType FirewallType
	{
		get { return firewallType; }
		set { firewallType = value; }
	}

	public void SaveSettings()
	{
		XmlSerializer s = new XmlSerializer(typeof (GlobalSettings));
		// FileMode.Create truncates an existing file, so each save rewrites the whole file.
		FileStream fs = new FileStream(GetConfigFileName(), FileMode.Create);
		TextWriter w = new StreamWriter(fs, Encoding.Unicode);
		s.Serialize(w,this);
		w.Close();
		fs.Close();
	}

	public static GlobalSettings LoadSettings()
	{
		GlobalSettings s = null;
		try
		{
			XmlSerializer sr = new XmlSerializer(typeof(GlobalSettings));
			FileStream fs = new FileStream(GetConfigFileName(),FileMode.Open);
			// Save and load both use Encoding.Unicode, so the file is read back in the encoding it
			// was written in.
			TextReader r = new StreamReader(fs, Encoding.Unicode);
			try
			{
				s = (GlobalSettings)sr.Deserialize(r);
			}
			finally
			{
				r.Close();
				fs.Close();
			}
		}
		catch(System.IO.FileNotFoundException)
		{
			// Only a missing file falls back to defaults; a missing directory or malformed XML
			// still throws to the caller.
			s = new GlobalSettings();
		}
		return s;
	}

	private static string GetConfigFileName()
	{
		string configFileName = GarsaLioGlobal.GetConfigPath();
		configFileName += "\\garsalio.config";
		return configFileName;
	}
}
}
