using Microsoft.Win32;
using System;

namespace Ixrodor
{
	/// <summary>
	/// Reads install state from registry keys under HKLM.
	/// </summary>
	public static class FrameworkVersion
	{
		const string V10KEY1 = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Active Setup\Installed Components\{78705f0d-e8db-4b2d-8193-982bdda15ecd}";
		const string V10KEY2 = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Active Setup\Installed Components\{FDC11A6F-17D1-48f9-9EA3-9051954BAA24}";
		const string V11KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v1.1.4322";
		const string V20KEY = @"HKEY_LOCAL_MACHINE\Software\Microsoft\NET Framework Setup\NDP\v2.0.50727";
		const string V30KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.0\Setup";
		const string V35KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5";

		const string V40CKEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Client";
		const string V40FKEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

		static bool IsInstalled(String keyName)
		{
			// A missing key or a missing Install value reads as not installed.
			return (Convert.ToString(Registry.GetValue(keyName, "Install", "0")) == "1");
		}

		static Version GetVersion(String keyName)
		{
			// A missing value gives null, while a malformed version string makes the Version
			// constructor throw.
			var version = Registry.GetValue(keyName, "Version", null) as string;
			if (version == null)
			{
				return null;
			}
			return new Version(version);
		}

		static int GetServicePackLevel(String keyName)
		{
			// A missing key or SP value gives level 0, and a non-numeric value makes int.Parse
			// throw.
			return int.Parse((Registry.GetValue(keyName, "SP", 0) ?? 0).ToString());
		}

		#region v3.5

		/// <summary>
		/// v3.5が利用できるか
		/// </summary>
		static public bool V35Available
		{
			get { return FrameworkVersion.IsInstalled(V35KEY); }
		}

		/// <summary>
		/// V3.5のサービスパック
		/// </summary>
		static public int V35ServicePackLevel
		{
			get { return FrameworkVersion.GetServicePackLevel(V35KEY); }
		}

		/// <summary>
		/// オリジナルバージョンの v3.5 か
		/// </summary>
		static public bool V35ORGInstalled
		{
			get { return V35Available && V35ServicePackLevel == 0; }
		}

		/// <summary>
		/// SP1の v3.5 か
		/// </summary>
		static public bool V35SP1Installed
		{
			get { return V35Available && V35ServicePackLevel == 1; }
		}

		/// <summary>
		/// SP 1 以上であるか
		/// </summary>
		static public bool IsCompatibleForV35SP1
		{
			get { return V35Available && V35ServicePackLevel >= 1; }
		}
		#endregion

		#region v4

		/// <summary>
		/// FW v4がインストールされているか
		/// </summary>
		static public bool V40FAvailable
		{
			get { return FrameworkVersion.IsInstalled(V40FKEY); }
		}

		/// <summary>
		/// Client v4がインストールされているか
		/// </summary>
		static public bool V40CAvailable
		{
			get { return FrameworkVersion.IsInstalled(V40CKEY); }
		}

		/// <summary>
		/// FW v4 のバージョン（インストールされていないときは null）
		/// </summary>
		static public Version V40FVersion
		{
			get { return FrameworkVersion.GetVersion(V40FKEY); }
		}

		/// <summary>
		/// Client v4 のバージョン（インストールされていないときは null）
		/// </summary>
		static public Version V40CVersion
		{
			get { return FrameworkVersion.GetVersion(V40CKEY); }
		}

		// the original v4, whose key may hold its version in three parts or four
		static bool IsOriginalV40(Version version)
		{
			// Version equality compares every part, and a three-part version has Revision -1, so
			// both forms are compared. A null version never matches.
			return version == new Version("4.0.30319.0") || version == new Version("4.0.30319");
		}

		/// <summary>
		/// FW v4 は Origianl か
		/// </summary>
		public static bool V40FORGInstalled
		{
			get { return IsOriginalV40(V40FVersion); }
		}

		/// <summary>
		/// Client v4 は Origianl か
		/// </summary>
		public static bool V40CORGInstalled
		{
			get { return IsOriginalV40(V40CVersion); }
		}

		/// <summary>
		/// あらゆる v4 がインストールされているか
		/// </summary>
		static public bool V40AnyAvailable
		{
			get { return V40FAvailable || V40CAvailable; }
		}

		/// <summary>
		/// Framework v4 がインストールされていればtrue
		/// </summary>
		public static bool IsCompatibleForV40FORG
		{
			// True for any installed full v4, not only the original release.
			get { return V40FAvailable; }
		}

		/// <summary>
		/// Client v4 がインストールされていればtrue
		/// </summary>
		public static bool IsCompatibleForV40CORG
		{
			// A full v4 install also satisfies this check.
			get { return V40AnyAvailable; }
		}

		#endregion
	}
}
