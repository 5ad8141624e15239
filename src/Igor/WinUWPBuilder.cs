/*
 * Builds, signs, installs and launches a Windows UWP game package, with the target device reached
 * through the bundled dpdeploy tool. The constructor loads the option files and the selected
 * device, pairs with the device if needed and reads its architecture. Compile writes options.ini
 * and runs the asset compiler. BuildWindowsUAPProject then lays out one package folder per
 * architecture, with a manifest, resources, a signed appx, and finally a signed appxbundle. Run
 * installs a non-final build on the device and starts it, optionally under the debugger, while
 * Package makes a final bundle in a versioned folder. m_arch is overwritten for each packaged
 * architecture and read later by the manifest and package-name code, so the order of these calls
 * matters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Igor
{
	/// <summary>
	/// Target builder for the "winuwp" device type. Every device operation goes through DpDeploy,
	/// using the host, credentials and cookie file set up in the constructor.
	/// </summary>
	class WinUWPBuilder : BaseTargetBuilder
	{
		/// <summary>
		/// Build a win uwp+certificate
		/// </summary>
		string Pref_ProjectName;
		/// <summary>
		/// Folder that makeappx.exe, signtool.exe and makepri.exe are combined with. It comes from
		/// the machine platform settings and defaults to an empty string.
		/// </summary>
		string Pref_WinUAPToolsLocation;
		/// <summary>
		/// Most external tools are started through cmd.exe /c, with the whole command wrapped in an
		/// extra pair of quotes so that quoted tool paths with spaces survive cmd's quote handling.
		/// </summary>
		string cmd_path;

		/// <summary>
		/// Set only when the debugger is on. Run passes it to the IDE debugger and then moves the
		/// file to the app's TempState folder or to the device.
		/// </summary>
		string m_yydebugFile;                       // location of where to put the .yydebug file

		/// <summary>
		/// Options from the "platformConfig" JSON file. Most option keys below are cast straight to
		/// bool or string, so they must be present with the right type.
		/// </summary>
		YYDictionary<string, object> PlatformOptions;
		/// <summary>
		/// Options from the "mainConfig" JSON file. Only option_gameguid is read from it.
		/// </summary>
		YYDictionary<string, object> MainOptions;

		/// <summary>
		/// Entry for the "winuwp" device. The connection fields below are filled only when it has a
		/// "hostname" key.
		/// </summary>
		YYDictionary<string, object> TargetOptions = null;
		/// <summary>
		/// Options from PackageOptions.json in the project cache. Final builds take their
		/// architecture list from its "Package_" keys, and a "Store" key adds an appxupload output.
		/// </summary>
		YYDictionary<string, object> PackageOptions;

		string m_username;                       // value on ip as "username"
		string m_hostname;                       // value on ip as "hostname"
		string m_password;                       // value on ip as "password"
		/// <summary>
		/// True when the device host resolves to loopback or to one of this machine's addresses. It
		/// decides /nofs, RemoteDebugger, the network capabilities and where the debug file is
		/// moved.
		/// </summary>
		bool m_ishostlocal;

		/// <summary>
		/// First derived from the device's OsVersion. BuildWindowsUAPProject then overwrites it
		/// with each architecture it packages, so after that loop it holds the last one.
		/// </summary>
		string m_arch;                           // reported architecture
		/// <summary>
		/// Copy of the device architecture taken in the constructor, kept apart because m_arch
		/// changes while packaging.
		/// </summary>
		string m_device_arch;                    // actual architecture of device

		/// <summary>
		/// dpdeploy session cookie path in the temp folder. Its name is a hash of the credentials
		/// and pin, so each device and login has its own file. DpDeploy deletes it when the session
		/// token is rejected.
		/// </summary>
		string m_cookiefile;

		/// <summary>
		/// Turns WOW64 file system redirection on or off for the calling thread.
		/// ExtractPfxPublisherName switches it off while running certutil, so that a 32-bit process
		/// gets the native System32 copy.
		/// </summary>
		[DllImport("Kernel32.Dll")]
		public static extern bool Wow64EnableWow64FsRedirection(bool enable);

		/// <summary>
		/// The YYC runtime uses the "llvm-winUAP" name. The YYC solution paths in
		/// BuildWindowsUAPProject are built from this value.
		/// </summary>
		public override string MachineTypeName()
		{
			string output = "winUAP";
			if (Program.Runtime == "YYC")
			{
				output = "llvm-winUAP";
			}
			return output;
		}

		/// <summary>
		/// Maps the architecture names used in m_arch to the value stored in
		/// PACKAGE_ID.processorArchitecture by GetPackageFullName.
		/// </summary>
		YYDictionary<string, uint> m_archLookup = new YYDictionary<string, uint>() { { "x86", 0 }, { "x64", 9 }, { "arm", 5 } };

		/// <summary>
		/// The device must answer "info" here, or pair and then answer. If it does neither,
		/// construction fails with an exception, so no build can start against an unreachable
		/// device.
		/// </summary>
		public WinUWPBuilder()
		{
			// Options are loaded before anything else because the device setup below and every
			// later method read them.
			PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
			MainOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("mainConfig"));
			PackageOptions = BuildEnv.GetJsonOptions(Path.Combine(BuildEnv.Macros["project_cache_directory_name"] as string, "PackageOptions.json"));

			Pref_ProjectName = BuildEnv.Macros["project_name"] as string;
			Pref_WinUAPToolsLocation = BuildEnv.GetPlatformSetting("machine.Platform Settings.Windows UWP.win_uwp_tools_folder", "");

			cmd_path = Path.Combine(Environment.SystemDirectory, "cmd.exe");

			TargetOptions = BuildEnv.GetDevice("winuwp", false);
			if (TargetOptions.ContainsKey("hostname"))
			{
				m_username = TargetOptions["username"] as string;
				m_hostname = TargetOptions["hostname"] as string;
				m_password = TargetOptions.ContainsKey("password") ? TargetOptions["password"] as string : "";

				// A stored encrypted password replaces any plain one. It is decrypted with the
				// license email as the key.
				if (TargetOptions.ContainsKey("encrypted_password"))
				{
					m_password = Utils.Decrypt(TargetOptions["encrypted_password"] as string, BuildEnv.License["email"]);
				}

				m_ishostlocal = IsHostLocal(m_hostname);

				// The pin is part of the hashed text, so changing the username, host, password or
				// pin gives a different cookie file and never reuses an old session.
				string full_hash = m_username + m_hostname + m_password + TargetOptions["pin"];
				byte[] tmp_source = new System.Text.UTF8Encoding().GetBytes(full_hash);
				// SHA-256 of the UTF-8 text, written as 64 lowercase hex characters once the
				// dashes from BitConverter are removed.
				string hash = BitConverter.ToString(((HashAlgorithm)CryptoConfig.CreateFromName("SHA256")).ComputeHash(tmp_source)).Replace("-", String.Empty).ToLower();

				m_cookiefile = Path.Combine(Path.GetTempPath(), "dpdeploy-container-" + hash);

				// make sure that we are paired
				YYDictionary<string, object> info = DpDeployJson("info");
				// A null result means dpdeploy output was not a JSON object, for example when the
				// device is not yet paired. Pairing with the stored pin is tried once, then info
				// is asked for again.
				if (info == null)
				{
					DpDeploy("pair " + TargetOptions["pin"]);
					info = DpDeployJson("info");
				}

				// if still invalid, there is a problem with the connection
				if (info == null)
				{
					Console.WriteLine("Error : Could not connect to device {0}.  Please follow the setup guide (http://help.example/setup-guide) and try again.", m_hostname);
					throw (new Exception(String.Format("Error connecting to device {0}.", m_hostname)));
				}

				// "amd64" is tested before "x86", so an OsVersion containing "amd64" maps to x64.
				// If none of the three substrings match, m_arch stays unset.
				string osVersion = info["OsVersion"] as string;
				if (osVersion.Contains("amd64"))
					m_arch = "x64";
				else if (osVersion.Contains("x86"))
					m_arch = "x86";
				else if (osVersion.Contains("arm"))
					m_arch = "arm";
				m_device_arch = m_arch;
			}
		}

		private bool IsHostLocal(string _host)
		{
			// check if the host is on the local subnet
			int colonLocation = _host.IndexOf(':');
			int firstPortColonLocation = -1;
			// A colon followed by '/' is taken as a scheme separator, so the port colon is
			// searched for after it.
			if (colonLocation < (_host.Length) && _host[colonLocation + 1] == '/')
				firstPortColonLocation = _host.IndexOf(':', colonLocation + 1);
			if (firstPortColonLocation == -1)
				firstPortColonLocation = colonLocation;

			string host_without_port;
			if (firstPortColonLocation != -1)
				host_without_port = _host.Substring(0, firstPortColonLocation);
			else host_without_port = String.Copy(_host);

			// Holds this machine's own DNS entry, whose address list is compared against each
			// address the device host resolves to.
			IPHostEntry host;
			try
			{
				host = Dns.GetHostEntry(Dns.GetHostName());
				foreach (IPAddress ip in Dns.GetHostAddresses(host_without_port))
				{
					if (ip.Equals(IPAddress.Loopback) || ip.Equals(IPAddress.IPv6Loopback))
					{
						return true;
					}
					foreach (IPAddress localip in host.AddressList)
					{
						if (ip.Equals(localip))
						{
							return true;
						}
					}
				}
			}
			catch (System.Net.Sockets.SocketException e)
			{
				Console.Out.WriteLine("Error looking up host :'" + _host + "'");
				Console.Out.WriteLine(e.ToString());
			}
			return false;
		}

		/// <summary>
		/// Encodes an option as the ini's numeric booleans: "-1" for true, "0" for false. The
		/// option must be present and hold a bool.
		/// </summary>
		string BoolToStr(string name)
		{
			if (!(bool)PlatformOptions[name])
				return "0";
			else

				return "-1";
		}
		/// <summary>
		/// Same encoding for a value already in hand, used for the debugger flag.
		/// </summary>
		string BoolToStr(bool b)
		{
			if (!b)
				return "0";
			else

				return "-1";
		}
		
		/// <summary>
		/// Treats a missing option as false. A present option must still be a bool.
		/// </summary>
		bool PlatformOptionsContainsTrue(string name)
		{
			return PlatformOptions.ContainsKey(name) && (bool)PlatformOptions[name];
		}

		/// <summary>
		/// Writes outputFolder/options.ini with a single [WinUAP] section. The asset compiler
		/// receives this file through /optionsini, which is why Compile writes it first.
		/// </summary>
		private void IniFile(bool _final)
		{
			StringBuilder file_contents = new StringBuilder();
			file_contents.AppendLine("[WinUAP]");

			// IAP / license status
			file_contents.AppendLine("IAPSandbox=" + BoolToStr("option_windowsuap_iap_sandbox"));

			// Platform versions
			file_contents.AppendLine("TargetPlatformVersion=" + (PlatformOptions["option_windowsuap_target_platform_version"] as string));
			// Version strings are written unquoted and unchecked. The manifest uses the same two
			// options for the universal device family.
			file_contents.AppendLine("TargetPlatformMinVersion=" + (PlatformOptions["option_windowsuap_target_platform_min_version"] as string));

			if (PlatformOptionsContainsTrue("option_windowsuap_advertising_testing_enable"))
			{
				// This line is written only when the option is true, so its value is always "-1"
				// in quotes.
				file_contents.AppendLine("UseTestAds=\"" + BoolToStr("option_windowsuap_advertising_testing_enable") + "\"");
			}

			// Advertising
			if (PlatformOptionsContainsTrue("option_windowsuap_advertising_enable"))
			{
				file_contents.AppendLine("YYAdvertising=TRUE");

				// The provider name is upper-cased. The advertising type, key and app id options
				// must all be present when advertising is enabled.
				file_contents.AppendLine("YYAdvertisingProvider=\"" + (PlatformOptions["option_windowsuap_advertising_type"] as string).ToUpper() + "\"");
				file_contents.AppendLine("YYAdvertisingKey=\"" + (PlatformOptions["option_windowsuap_advertising_key"] as string) + "\"");
				file_contents.AppendLine("YYAdvertisingAppID=\"" + (PlatformOptions["option_windowsuap_advertising_appid"] as string) + "\"");
			}
			
			// Analytics
			if (PlatformOptionsContainsTrue("option_windowsuap_analytics_enable"))
			{
				file_contents.AppendLine("AnalyticsId=\"" + (PlatformOptions["option_windowsuap_analytics_id"] as string) + "\"");
			}
			

			// Debugging
			bool debuggerOn = Program.IsDebug;
			file_contents.AppendLine("NewDebugger=" + BoolToStr(debuggerOn));
			// RemoteDebugger is added only for debug builds aimed at a device other than this
			// machine. In that case the manifest also gains network capabilities.
			if (debuggerOn && !m_ishostlocal)
			{
				file_contents.AppendLine("RemoteDebugger=1");
			}

			if (PlatformOptionsContainsTrue("option_windowsuap_xbox_live"))
			{
				file_contents.AppendLine("XboxLive=1");
				// TitleId is written unquoted and the service config id quoted, the same as in
				// xboxservices.config.
				file_contents.AppendLine("TitleId=" + PlatformOptions["option_windowsuap_xbox_live_title_id"]);
				file_contents.AppendLine("PrimaryServiceConfigId=\"" + PlatformOptions["option_windowsuap_xbox_live_scid"] + "\"");
			}
			else
			{
				file_contents.AppendLine("XboxLive=0");
			}

			List<string> module_config = new List<string>();
			// Lines contributed by extensions are appended after the built-in keys, in the order
			// ProcessExtensionOptions returns them.
			Program.GameOptions.ProcessExtensionOptions(ref module_config);
			foreach (string o in module_config)
			{
				file_contents.AppendLine(o);
			}

			// write the file					    
			string options_ini_filepath = Path.Combine(BuildEnv.GetVariable("outputFolder"), "options.ini");
			// Any old file is deleted and the folder created before the write, so a fresh build
			// never sees stale keys.
			if (File.Exists(options_ini_filepath))
				File.Delete(options_ini_filepath);
			Directory.CreateDirectory(Path.GetDirectoryName(options_ini_filepath));
			File.WriteAllText(options_ini_filepath, file_contents.ToString());
		}

		/// <summary>
		/// Writes xboxservices.config into the given package folder, but only when Xbox Live is
		/// enabled. Example output: {"TitleId" : 123, "PrimaryServiceConfigId" : "abc"}, with the
		/// creators flag added when that option is set.
		/// </summary>
		void XboxLiveConfig(string _destdir)
		{
			if (PlatformOptionsContainsTrue("option_windowsuap_xbox_live"))
			{
				StringBuilder file_contents = new StringBuilder();
				file_contents.AppendLine("{");
				file_contents.AppendLine("\"TitleId\" : " + PlatformOptions["option_windowsuap_xbox_live_title_id"] + ",");
				file_contents.AppendLine("\"PrimaryServiceConfigId\" : \"" + PlatformOptions["option_windowsuap_xbox_live_scid"] + "\"");
				if (PlatformOptionsContainsTrue("option_windowsuap_xbox_live_creators_program"))
				{
					// Begins with a comma because the line above has no trailing one. The flag
					// therefore stays last and the JSON stays valid.
					file_contents.AppendLine(",\"XboxLiveCreatorsTitle\" : true");
				}
				file_contents.AppendLine("}");

				string full_path = Path.Combine(_destdir, "xboxservices.config");
				if (File.Exists(full_path))
					File.Delete(full_path);
				Directory.CreateDirectory(Path.GetDirectoryName(full_path));
				File.WriteAllText(full_path, file_contents.ToString());
			}

		}

		public override bool RequiresLocalSettings()
		{
			return true;
		}

		/// <summary>
		/// Default entry point: a non-final compile.
		/// </summary>
		public override void Compile()
		{
			Compile("", false);
		}

		/// <summary>
		/// Writes options.ini, then runs the asset compiler on it. Debug builds pass the debugger
		/// port and /debug, and add /nofs when the device is this machine.
		/// </summary>
		public void Compile(string options, bool _final)
		{
			IniFile(_final);
			BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
			Console.WriteLine("[Compile] Run asset compiler");
			string options_ini_filepath = Path.Combine(BuildEnv.GetVariable("outputFolder"), "options.ini");

			string assetCompilerCommand = BuildEnv.GetVariable("assetCompiler");
			if (Program.IsDebug)
			{
				assetCompilerCommand += " /dbgp=" + BuildEnv.GetVariable("debuggerPort") + " /debug";
				if (m_ishostlocal)
					assetCompilerCommand += " /nofs";
			}
			assetCompilerCommand += " /optionsini=\"" + options_ini_filepath + "\" ";
			// Adds the build type switches for a final or non-final build, as returned by
			// BuildEnv.
			assetCompilerCommand += BuildEnv.GetBuildTypeCommandline(_final);
			Program.ExecuteAssetCompiler(assetCompilerCommand);

		}

		/// <summary>
		/// Path options may hold ${...} macros, so they are expanded before use as file paths.
		/// </summary>
		string GetPathFromPlatformOptions(string key)
		{
			return BuildEnv.MacroExpand(PlatformOptions[key] as string, null);
		}

		/// <summary>
		/// certutil is taken from the system directory. The caller disables WOW64 redirection so
		/// this path reaches the native tool.
		/// </summary>
		string GetCertUtilLocation()
		{
			return Path.Combine(Environment.SystemDirectory, "certutil.exe");
		}

		/// <summary>
		/// Publisher name for the manifest and the package id. A non-empty option is used first.
		/// Otherwise certutil dumps the certificate with an empty password and the text after the
		/// first "Issuer: " line is used. If that fails, a fixed CN is used.
		/// </summary>
		string ExtractPfxPublisherName()
		{
			//we can specify a publisher name in the ini
			if (PlatformOptions.ContainsKey("option_windowsuap_certificate_publishername"))
			{
				string ini_publisher_name = PlatformOptions["option_windowsuap_certificate_publishername"] as string;
				if (!String.IsNullOrEmpty(ini_publisher_name))
					return ini_publisher_name;
			}

			//if not, we will find it in the cert...
			string certLocation = PlatformOptions["option_windowsuap_certificate_location"] as string;

			string certutil = GetCertUtilLocation();
			string parameters = " -p \"\" \"" + certLocation + "\"";

			StringBuilder outputString = new StringBuilder();

			// Redirection is turned off only around the certutil call and turned back on right
			// after, so the other tool paths are unaffected.
			Wow64EnableWow64FsRedirection(false);
			Command.ExecuteCommandSyncGetOutput(certutil, BuildEnv.MacroExpand(parameters, null), outputString);
			Wow64EnableWow64FsRedirection(true);
			string issuer_prefix = "Issuer: ";
			// certutil output is split on both CRLF and LF, so either line ending works. Only the
			// first Issuer line counts.
			foreach (string s in outputString.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
			{
				if (s.StartsWith(issuer_prefix))
				{
					return s.Substring(issuer_prefix.Length);
				}
			}

			// Returned when no Issuer line was found. Signing then succeeds only if the
			// certificate matches this name.
			return "CN=ExamplePublisher";      //original version, left for potential compatability
		}

		private string GetVersionString()
		{
			YYDictionary<string, object> version = VersionNumUtil.GetVersionDictionary(PlatformOptions["option_windowsuap_version"] as string);
			return version["major"] + "." + version["minor"] + "." + version["build"] + "." + version["revision"];
		}

		/// <summary>
		/// Convert.ToUInt32 accepts any numeric option type. Only the low 24 bits survive the swap,
		/// and X6 pads to six digits, so 0x00FF00 gives "#00FF00".
		/// </summary>
		private string GetOptionColour(string option)
		{
			uint colour = Convert.ToUInt32(PlatformOptions[option]);
			// Swaps the low and high bytes, so the stored value is read as BGR and written out as
			// RGB hex. For example, 0x0000FF (red in BGR terms) becomes 0xFF0000 and is written as
			// "#FF0000".
			colour = (((colour & 0xFF) << 16) | (colour & 0xFF00) | ((colour & 0xFF0000) >> 16));   //winUAP stores the colour as bgr
			return "#" + colour.ToString("X6");
		}

		/// <summary>
		/// Fills a table of YY* placeholders and expands them in the manifest file at the given
		/// path. Here that is the template copied into the package folder from lib_dir. m_arch is
		/// read at call time, so it must already hold the architecture being packaged.
		/// </summary>
		void BuildWindowsUAPManifest(string pkgname, string displayname, string filename)
		{
			// This may run certutil each time it is called, once per architecture.
			string publisher_name = ExtractPfxPublisherName();
			Console.WriteLine("Publisher Name:{0}", publisher_name);

			YYDictionary<string, string> info = new YYDictionary<string, string>();
			info.Add("YYProjectGuid", pkgname);                     // GUID -based on project name
			info.Add("YYGameGuid", MainOptions["option_gameguid"] as string);                    // THE game GUID
			info.Add("YYPublisherCN", publisher_name);          // from the certificate
			info.Add("YYDisplayName", displayname);
			info.Add("YYProcessorArchitecture", m_arch);
			info.Add("YYVersionNum", GetVersionString());
			info.Add("YYAuthorName", PlatformOptions["option_windowsuap_publisher_display_name"] as string);
			// An empty or missing description falls back to the fixed default text.
			if (PlatformOptions.ContainsKey("option_windowsuap_description") && !String.IsNullOrEmpty(PlatformOptions["option_windowsuap_description"] as string))
				info.Add("YYApplicationDescription", PlatformOptions["option_windowsuap_description"] as string);
			else
				info.Add("YYApplicationDescription", "Created using GameMaker Studio 2");
			info.Add("YYPublisherDisplayName", PlatformOptions["option_windowsuap_publisher_display_name"] as string);
			info.Add("YYForegroundText", PlatformOptions["option_windowsuap_logo_foreground_text"] as string);
			info.Add("YYBackgroundColour", GetOptionColour("option_windowsuap_logo_background_colour"));
			info.Add("YYSplashBackgroundColour", GetOptionColour("option_windowsuap_splash_background_colour"));

			StringBuilder tdf = new StringBuilder();
			// Each enabled family adds one TargetDeviceFamily element with its own min and
			// max-tested versions. The universal family reuses the general target platform
			// versions. All six family flags must exist as bools.
			if ((bool)PlatformOptions["option_windowsuap_targetdevicefamily_universal"])
				tdf.AppendLine(String.Format("  <TargetDeviceFamily Name=\"Windows.Universal\" MinVersion=\"{0}\" MaxVersionTested=\"{1}\" />",
					PlatformOptions["option_windowsuap_target_platform_min_version"],
					PlatformOptions["option_windowsuap_target_platform_version"]));
			if ((bool)PlatformOptions["option_windowsuap_targetdevicefamily_desktop"])
				tdf.AppendLine(String.Format("  <TargetDeviceFamily Name=\"Windows.Desktop\" MinVersion=\"{0}\" MaxVersionTested=\"{1}\" />",
					PlatformOptions["option_windowsuap_desktop_family_platform_min_version"],
					PlatformOptions["option_windowsuap_desktop_family_platform_version"]));
			if ((bool)PlatformOptions["option_windowsuap_targetdevicefamily_xbox"])
				tdf.AppendLine(String.Format("  <TargetDeviceFamily Name=\"Windows.Xbox\" MinVersion=\"{0}\" MaxVersionTested=\"{1}\" />",
					PlatformOptions["option_windowsuap_xbox_family_platform_min_version"],
					PlatformOptions["option_windowsuap_xbox_family_platform_version"]));
			if ((bool)PlatformOptions["option_windowsuap_targetdevicefamily_mobile"])
				tdf.AppendLine(String.Format("  <TargetDeviceFamily Name=\"Windows.Mobile\" MinVersion=\"{0}\" MaxVersionTested=\"{1}\" />",
					PlatformOptions["option_windowsuap_mobile_family_platform_min_version"],
					PlatformOptions["option_windowsuap_mobile_family_platform_version"]));
			if ((bool)PlatformOptions["option_windowsuap_targetdevicefamily_holographic"])
				tdf.AppendLine(String.Format("  <TargetDeviceFamily Name=\"Windows.Holographic\" MinVersion=\"{0}\" MaxVersionTested=\"{1}\" />",
					PlatformOptions["option_windowsuap_holographic_family_platform_min_version"],
					PlatformOptions["option_windowsuap_holographic_family_platform_version"]));
			if ((bool)PlatformOptions["option_windowsuap_targetdevicefamily_team"])
				tdf.AppendLine(String.Format("  <TargetDeviceFamily Name=\"Windows.Team\" MinVersion=\"{0}\" MaxVersionTested=\"{1}\" />",
					PlatformOptions["option_windowsuap_team_family_platform_min_version"],
					PlatformOptions["option_windowsuap_team_family_platform_version"]));

			info.Add("YYTargetDeviceFamilies", tdf.ToString());

			StringBuilder ipr = new StringBuilder();
			// The rotation block is always written, even when no orientation is selected.
			ipr.AppendLine("        <InitialRotationPreference>");
			if ((bool)PlatformOptions["option_windowsuap_orient_landscape"])
				ipr.AppendLine("          <Rotation Preference=\"landscape\" />");
			if ((bool)PlatformOptions["option_windowsuap_orient_portrait"])
				ipr.AppendLine("          <Rotation Preference=\"portrait\" />");
			if ((bool)PlatformOptions["option_windowsuap_orient_landscape_flipped"])
				ipr.AppendLine("          <Rotation Preference=\"landscapeFlipped\" />");
			if ((bool)PlatformOptions["option_windowsuap_orient_portrait_flipped"])
				ipr.AppendLine("          <Rotation Preference=\"portraitFlipped\" />");
			ipr.AppendLine("        </InitialRotationPreference>");

			info.Add("YYInitialRotationPreference", ipr.ToString());

			bool debuggerOn = Program.IsDebug;
			// capabilities	
			string caps = "  <Capabilities>\r\n";
			// Network capabilities are added when the option asks for them, and also for remote
			// debugging, since the debugger then connects to the app over the network.
			if ((bool)PlatformOptions["option_windowsuap_internet_capable"] || (debuggerOn && !m_ishostlocal))
			{
				caps += "    <Capability Name=\"internetClientServer\" />\r\n";
				caps += "    <Capability Name=\"privateNetworkClientServer\" />\r\n";
			}
			// Xbox Live needs outbound internet access, so internetClient is added even when the
			// network option is off.
			if (PlatformOptionsContainsTrue("option_windowsuap_xbox_live"))
				caps += "    <Capability Name=\"internetClient\" />\r\n";
			if ((bool)PlatformOptions["option_windowsuap_microphone_capable"])
				caps += "    <DeviceCapability Name=\"microphone\" />\r\n";
			caps += "  </Capabilities>\r\n";

			info.Add("YYCapabilities", caps);

			// With Xbox Live on, registers the Xbox services library and its activatable classes
			// as an in-process server, so the app can create those runtime classes.
			string exts = "";
			if (PlatformOptionsContainsTrue("option_windowsuap_xbox_live"))
			{
				exts += "    <Extension Category=\"windows.activatableClass.inProcessServer\">\r\n";
				exts += "      <InProcessServer>\r\n";
				exts += "        <Path>Microsoft.Xbox.Services.dll</Path>\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.XboxLiveHttpCall\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Tournaments.TournamentRequest\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Tournaments.TeamRequest\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Tournaments.TournamentReference\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Tournaments.TournamentTeamResult\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.TitleStorage.TitleStorageBlobMetadata\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Privacy.PermissionIdConstants\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.ServiceCallLoggingConfig\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Statistics.Manager.StatisticManager\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Presence.PresenceData\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Social.SocialGroupConstants\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Social.Manager.SocialManager\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Social.ReputationFeedbackItem\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Multiplayer.MultiplayerQuerySearchHandleRequest\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Multiplayer.MultiplayerRoleInfo\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Multiplayer.MultiplayerQualityOfServiceMeasurements\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Multiplayer.Manager.MultiplayerManager\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Multiplayer.MultiplayerRoleType\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Multiplayer.MultiplayerSessionCapabilities\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Multiplayer.MultiplayerSearchHandleRequest\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Multiplayer.MultiplayerSessionReference\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Multiplayer.MultiplayerSession\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Multiplayer.MultiplayerGetSessionsRequest\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.XboxLiveAppConfiguration\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.XboxLiveContext\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.XboxLiveContextSettings\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.UserStatistics.RequestedStatistics\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.System.XboxLiveUser\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.System.TitleCallableUI\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.System.XboxLiveServicesSettings\" ThreadingModel=\"both\" />\r\n";
				exts += "        <ActivatableClass ActivatableClassId=\"Microsoft.Xbox.Services.Leaderboard.LeaderboardQuery\" ThreadingModel=\"both\" />\r\n";
				exts += "      </InProcessServer>\r\n";
				exts += "    </Extension>\r\n";
			}

			// With no extensions, an XML comment is substituted, so the YYExtensions placeholder
			// is still replaced with valid XML.
			if (exts != "")
			{
				exts = "  <Extensions>\r\n" + exts;
				exts += "  </Extensions>\r\n";
			}
			else
				exts = "<!-- No Extensions -->";
			info.Add("YYExtensions", exts);

			// and write it out to the file

			Utils.FileExpandEnvironmentVariables(filename, info);
		}

		/// <summary>
		/// Run DpDeploy
		/// </summary>
		/// <param name="command">The command to run e.g. uninstall</param>
		/// <returns>The returned sting from dp deploy</returns>
		private string DpDeploy(string command)
		{
			// Runs dpdeploy with the cookie file. It sends -u and -p when both username and
			// password are non-blank, and -s otherwise. On a "403 (CSRF Token Invalid)" reply it
			// deletes the cookie, runs "info" to get a new session, and tries the command once
			// more.
			string executable = Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "bin", "dpdeploy.exe");
			string outputString = "";
			// This loop makes at most two passes. The second pass only logs what came back.
			bool retry = false;
			StringBuilder stdString = null;

			do
			{
				stdString = new StringBuilder();
				if (!String.IsNullOrWhiteSpace(m_username) && !String.IsNullOrWhiteSpace(m_password))
				{
					Console.WriteLine("Connecting to {0} with username {1} and password", executable, m_username);
					Command.ExecuteCommandSyncGetOutput(executable, String.Format(" -c \"{4}\" -h={0} -u={1} -p={2} {3}", m_hostname, m_username, m_password, command, m_cookiefile), stdString);
				}
				else
				{
					Console.WriteLine("Connecting to {0} without password", executable);
					Command.ExecuteCommandSyncGetOutput(executable, String.Format("-s -c \"{2}\" -h={0} {1}", m_hostname, command, m_cookiefile), stdString);
				}
				outputString = stdString.ToString();
				// On the retry pass, the output is logged and returned as it is, with no further
				// attempts.
				if (retry)
				{
					retry = false;
					Console.WriteLine("DpDeploy failed with:" + outputString);
				}
				else if (outputString.Contains("403 (CSRF Token Invalid)"))
				{
					// DpDeployJson goes back through DpDeploy, so the refresh call can run its own
					// single retry before this command is sent again.
					File.Delete(m_cookiefile);
					DpDeployJson("info");
					retry = true;
				}

			} while (retry);

			return outputString;
		}

		/// <summary>
		/// Run DpDeploy and get the json result
		/// </summary>
		/// <param name="command">The command to run e.g. uninstall</param>
		/// <returns>The decoded result or null if invalid</returns>
		private YYDictionary<string, object> DpDeployJson(string command)
		{
			// Returns the parsed object, or null when the text is not JSON. A JSON array or other
			// non-object result fails the cast and also gives null, which callers such as the
			// constructor treat as a failed connection.
			string json_text = DpDeploy(command);
			try
			{
				YYDictionary<string, object> decoded = (YYDictionary<string, object>)new JsonParser(json_text).Decode();
				if (decoded == null)
					Console.WriteLine("Unable to decode the returned string from dpdeploy (null info):" + json_text);
				return decoded;
			}
			catch (Exception)
			{
				Console.WriteLine("Unable to decode the returned string from dpdeploy:" + json_text);
				return null;
			}
		}

		/// <summary>
		/// Return the current native cpu type
		/// </summary>
		private string GetNativeCpuType()
		{
			// Index 0, 1 or 2 selects x86, x64 or arm. The Package* variants set this option
			// before packaging. Any other value throws an out-of-range error.
			string[] lookup = new string[] { "x86", "x64", "arm" };
			int uap_cpu = Convert.ToInt32(PlatformOptions["option_windowsuap_native_cpu"]);
			return lookup[uap_cpu];
		}

		/// <summary>
		/// This function controls the setup of the UAP project and compilation of the scripts etc 
		/// into a useful bundle
		/// </summary>
		/// <param name="package_name">The package name</param>
		/// <param name="_targetfile">The bundle to create, or null for the default</param>
		/// <param name="_final">Whether this is a final package build</param>
		/// <returns>A dictionary of information about the installed package</returns>
		public YYDictionary<string, object> BuildWindowsUAPProject(string package_name, string _targetfile, bool _final)
		{
			// Compiles the game and stages its files, then builds one signed appx per architecture
			// in package_<arch> folders, and bundles and signs them. Non-final builds also install
			// the bundle on the device and return the installed package's info. Final builds
			// return null.
			string normal_path = BuildEnv.GetVariable("outputFolder");
			string project_name = BuildEnv.Macros["project_name"] as string;
			string bundlepath = Path.Combine(normal_path, project_name + ".appxbundle");
			// Run passes null and gets outputFolder/<project>.appxbundle. Package passes a path
			// inside its versioned folder.
			if (!String.IsNullOrEmpty(_targetfile)) bundlepath = _targetfile;
			bool debuggerOn = Program.IsDebug;
			string platform_dir = BuildEnv.GetVariable("runtimeLocation");
			StringBuilder stdString = new StringBuilder();

			// build the local project directory
			string norm_dir = BuildEnv.GetVariable("outputFolder");
			string yyc_coredir = Path.Combine(platform_dir, "YYC");

			// Compile leaves <project>.win, plus <project>.yydebug, in the output folder for the
			// steps below.
			Compile("", _final);

			// copy over the .win and project data folders and run the asset compiler
			string win_filename = Path.Combine(norm_dir, project_name + ".win");
			// Renames the compiled data to game.win. File.Copy without overwrite requires that
			// game.win does not exist yet.
			File.Copy(win_filename, Path.Combine(norm_dir, "game.win"));
			File.Delete(win_filename);

			win_filename = Path.Combine(norm_dir, project_name + ".win");
			// Debug builds copy the .yydebug to game.yydebug. If tempFolderUnmapped is defined,
			// the original is moved there instead and m_yydebugFile points to it. Non-debug builds
			// delete the .yydebug.
			if (debuggerOn)
			{
				win_filename = Path.ChangeExtension(win_filename, ".yydebug");
				m_yydebugFile = Path.Combine(norm_dir, "game.yydebug");
				File.Copy(win_filename, m_yydebugFile);

				if (BuildEnv.HasVariable("tempFolderUnmapped"))
				{
					m_yydebugFile = Path.Combine(BuildEnv.GetVariable("tempFolderUnmapped"), "game.yydebug");
					File.Delete(m_yydebugFile);
					File.Move(win_filename, m_yydebugFile);
				}
			}
			else
			{
				win_filename = Path.ChangeExtension(win_filename, ".yydebug");
				File.Delete(win_filename);
			}

			// projectdata is emptied and refilled from the whole output folder. It becomes each
			// package's Assets folder.
			string sourceproj_dir = Path.Combine(norm_dir, "projectdata");
			Utils.CleanDirectory(sourceproj_dir);
			Utils.ForceDirectories(sourceproj_dir);
			Utils.CopyDirectory(normal_path, sourceproj_dir, sourceproj_dir);

			// copy over images
			File.Copy(GetPathFromPlatformOptions("option_windowsuap_logo"), Path.Combine(sourceproj_dir, "Logo.scale-100.png"), true);
			File.Copy(GetPathFromPlatformOptions("option_windowsuap_wide_logo"), Path.Combine(sourceproj_dir, "WideLogo.scale-100.png"), true);
			File.Copy(GetPathFromPlatformOptions("option_windowsuap_store_logo"), Path.Combine(sourceproj_dir, "StoreLogo.scale-100.png"), true);
			File.Copy(GetPathFromPlatformOptions("option_windowsuap_small_logo"), Path.Combine(sourceproj_dir, "SmallLogo.scale-100.png"), true);
			File.Copy(GetPathFromPlatformOptions("option_windowsuap_large_logo"), Path.Combine(sourceproj_dir, "LargeLogo.scale-100.png"), true);
			File.Copy(GetPathFromPlatformOptions("option_windowsuap_smallish_logo"), Path.Combine(sourceproj_dir, "SmallishLogo.scale-100.png"), true);
			File.Copy(GetPathFromPlatformOptions("option_windowsuap_splash_png"), Path.Combine(sourceproj_dir, "SplashScreen.scale-100.png"), true);

			List<string> architectures = new List<string>();

			// Non-final builds package only the device architecture. Final builds take every
			// PackageOptions key that starts with "Package_", for example "Package_arm" gives
			// "arm". The values of those keys are not read.
			if (!_final)
			{
				architectures.Add(m_arch);
			}
			else
			{
				String prefix = "Package_";
				int len = prefix.Length;
				foreach (KeyValuePair<string, object> option in PackageOptions)
				{
					if (option.Key.StartsWith(prefix))
					{
						architectures.Add(option.Key.Substring(len));
					}
				}
			}

			string certificate_path = GetPathFromPlatformOptions("option_windowsuap_certificate_location");

			string make_appx_cmd = Path.Combine(Pref_WinUAPToolsLocation, "makeappx.exe");
			string sign_tool_cmd = Path.Combine(Pref_WinUAPToolsLocation, "signtool.exe");

			// create a folder to copy the package data into
			string package_data_folder = Path.Combine(norm_dir, "packagedata");
			Utils.CleanDirectory(package_data_folder);
			Utils.ForceDirectories(package_data_folder);

			// create a folder to put the intermediate packages into
			string package_folder = Path.Combine(norm_dir, "packages");
			Utils.CleanDirectory(package_folder);
			Utils.ForceDirectories(package_folder);

			foreach (string architecture in architectures)
			{
				string platform_name = "package_" + architecture;

				// package for each architecture
				string package_data = Path.Combine(package_data_folder, platform_name);
				Utils.CleanDirectory(package_data);
				Utils.ForceDirectories(package_data);

				Utils.ForceDirectories(Path.Combine(package_data, "Assets"));

				// m_arch is set here because the manifest and GetPackageFullName read it. After
				// the loop it holds the last architecture in the list.
				string appx_platform = m_arch = architecture;

				// find the location of the and build the version to be copied over
				string manifest_template_folder = Path.Combine(BuildEnv.MacroExpand("${project_cache_directory_name}", null), project_name, BuildEnv.GetVariable("config"));

				// For YYC, runs the environment script once to read its banner. If the banner
				// names the 2017 release, PlatformToolset v141 is forced. The script, a drive
				// change, a cd and msbuild then run in one cmd session, so msbuild inherits the
				// script's environment.
				if (Program.Runtime == "YYC")
				{
					// evaluate what target we have been asked for
					string vscrtPath = BuildEnv.GetPlatformSetting("machine.Platform Settings.Windows UWP.win_uwp_visual_studio_path", "");
					string pathSubstitutePlatformToolset = string.Empty;

					stdString.Clear();
					Command.ExecuteCommandSyncGetOutput(cmd_path, " /c \"\"" + vscrtPath + "\"", stdString);
					int testPos = stdString.ToString().IndexOf("Visual Studio 2017");
					if (testPos >= 0) pathSubstitutePlatformToolset = " /p:PlatformToolset=v141";

					// %NUMBER_OF_PROCESSORS% is expanded by cmd, so msbuild runs one node per
					// logical processor.
					string vscrt_params = "/m:%NUMBER_OF_PROCESSORS% \"" + Utils.MakeValidName(project_name) + ".sln\"" + pathSubstitutePlatformToolset + " /p:Configuration=Release /p:Platform=\"" + appx_platform + "\" /t:build /verbosity:normal";
					string vscrt_dir = Path.Combine(manifest_template_folder, "Scripts", MachineTypeName(), "WinUAPSolution");
					// The first two characters, for example "D:", switch cmd's current drive. cd
					// alone does not change drive.
					string drive_bit = manifest_template_folder.Substring(0, 2);
					Command.ExecuteCommandSync(cmd_path, " /c \"\"" + vscrtPath + "\" && " + drive_bit + " && cd \"" + vscrt_dir + "\" && msbuild " + vscrt_params + "\"", true);
				}

				// The runtime binaries for this runtime and architecture, including the manifest
				// template, are copied into the package folder first. Later steps overwrite or
				// remove single files in it.
				string lib_dir;
				if (Program.Runtime == "YYC")
					lib_dir = Path.Combine(platform_dir, "YYC", "WindowsUAP", "exe", appx_platform);
				else
					lib_dir = Path.Combine(platform_dir, "WindowsUAP", appx_platform);

				Utils.CopyDirectory(lib_dir, package_data, "");

				// copy the data assets in - these are this specific appx's version
				Utils.CopyDirectory(sourceproj_dir, Path.Combine(package_data, "Assets"), package_data);

				// remove the inapp purchase simulator
				if (!PlatformOptionsContainsTrue("option_in_app_purchase_sandbox_mode"))
				{
					File.Delete(Path.Combine(package_data, "CurrentAppSimulatorLib.dll"));
				}

				// remove files that are not used by non-xbox projects to make the output smaller (hidden option)
				if (!PlatformOptionsContainsTrue("option_windowsuap_xbox_live"))
				{
					File.Delete(Path.Combine(package_data, "cpprest140_uwp_2_9.dll"));
					File.Delete(Path.Combine(package_data, "Microsoft.Xbox.Services.dll"));
					File.Delete(Path.Combine(package_data, "Microsoft.Xbox.Services.winmd"));
				}

				string vscrt_lib_dir = "";
				string vscrt_data_dir = "";

				// Picks the YYC runtime folder and the msbuild output folder by architecture
				// prefix. x86 maps to Win32 and arm to ARM, and anything else is treated as x64.
				if (Program.Runtime == "YYC")
				{
					if (appx_platform.StartsWith("x86"))
					{
						vscrt_lib_dir = Path.Combine(yyc_coredir, "WindowsUAP", "exe", "x86");
						vscrt_data_dir = Path.Combine(manifest_template_folder, "Scripts", MachineTypeName(), "WinUAPSolution", "Win32", "Release", Utils.MakeValidName(project_name));
					}
					else if (appx_platform.StartsWith("arm"))
					{
						vscrt_lib_dir = Path.Combine(yyc_coredir, "WindowsUAP", "exe", "arm");
						vscrt_data_dir = Path.Combine(manifest_template_folder, "Scripts", MachineTypeName(), "WinUAPSolution", "ARM", "Release", Utils.MakeValidName(project_name));
					}
					else
					{
						vscrt_lib_dir = Path.Combine(yyc_coredir, "WindowsUAP", "exe", "x64");
						vscrt_data_dir = Path.Combine(manifest_template_folder, "Scripts", MachineTypeName(), "WinUAPSolution", "x64", "Release", Utils.MakeValidName(project_name));
					}

					// copy in the project specific CPP code
					File.Copy(Path.Combine(vscrt_data_dir, Utils.MakeValidName(project_name) + ".dll"), Path.Combine(package_data, "game.dll"), true);
					File.Copy(Path.Combine(vscrt_lib_dir, "WinUAPRunner.exe"), Path.Combine(package_data, "WinUAPRunner.exe"), true);
					File.Copy(Path.Combine(vscrt_lib_dir, "WinUAPRunner.winmd"), Path.Combine(package_data, "WinUAPRunner.winmd"), true);

					if (PlatformOptionsContainsTrue("option_windowsuap_xbox_live"))
					{
						File.Copy(Path.Combine(vscrt_lib_dir, "cpprest140_uwp_2_9.dll"), Path.Combine(package_data, "cpprest140_uwp_2_9.dll"), true);
						File.Copy(Path.Combine(vscrt_lib_dir, "Microsoft.Xbox.Services.dll"), Path.Combine(package_data, "Microsoft.Xbox.Services.dll"), true);
						File.Copy(Path.Combine(vscrt_lib_dir, "Microsoft.Xbox.Services.winmd"), Path.Combine(package_data, "Microsoft.Xbox.Services.winmd"), true);
					}


					// sign the game dll

					string sign_command_line = String.Format("/c \"\"{0}\" sign /a /v /fd SHA256 /f \"{1}\" \"{2}\"\"", sign_tool_cmd, certificate_path, Path.Combine(package_data, "game.dll"));
					if (Command.ExecuteCommandSync(cmd_path, sign_command_line) != 0)
					{
						Console.WriteLine("Signing Failed: ensure publisher name in Game Options - Windows UWP matches your certificate");
						Program.Exit(1);
					}
				}

				// now build the manifest for this specific project
				string display_name = PlatformOptions["option_windowsuap_display_name"] as string;
				// Built after all files are copied, because the template being expanded is the
				// AppxManifest.xml now in the package folder.
				BuildWindowsUAPManifest(package_name, display_name, Path.Combine(package_data, "AppxManifest.xml"));

				// build the Xbox services config file
				XboxLiveConfig(package_data);

				// run the makepri command to write the resources file...
				string prifile = Path.Combine(platform_dir, "WindowsUAP", "bin", "priconfig.xml");
				// makepri indexes the package folder with the runtime's priconfig.xml and the new
				// manifest, and writes resources.pri into the folder before packing.
				Command.ExecuteCommandSync(Path.Combine(Pref_WinUAPToolsLocation, "makepri.exe"), "new /pr \"" + package_data + "\" /cf \"" + prifile + "\"  /mn \"" + Path.Combine(package_data, "AppxManifest.xml") + "\" /of \"" + Path.Combine(package_data, "resources.pri") + "\" /o ");

				// finally package the appx
				string architecture_appx = Path.Combine(package_folder, platform_name + ".appx");
				// Each architecture writes package_<arch>.appx into the shared packages folder,
				// which the bundle step packs as a whole.
				if (File.Exists(architecture_appx))
					File.Delete(architecture_appx);

				Command.ExecuteCommandSync(cmd_path, String.Format("/c \"\"{0}\" pack /v /l /o /d \"{1}\" /p \"{2}\"\"", make_appx_cmd, package_data, architecture_appx), true);

				// and sign it
				string package_sign_command_line = String.Format("/c \"\"{0}\" sign /a /v /fd SHA256 /f \"{1}\" \"{2}\"\"", sign_tool_cmd, certificate_path, architecture_appx);
				// The appx is signed with the same certificate as game.dll. Failure exits with
				// code 1 and no bundle is made.
				if (Command.ExecuteCommandSync(cmd_path, package_sign_command_line) != 0)
				{
					Console.WriteLine("Signing Failed: ensure publisher name in Game Options - Windows UWP matches your certificate");
					Program.Exit(1);
				}
			}

			//create the bundle
			if (File.Exists(bundlepath))
				File.Delete(bundlepath);

			Command.ExecuteCommandSync(cmd_path, String.Format("/c \"\"{0}\" bundle /bv " + GetVersionString() + " /v /o /d \"{1}\" /p \"{2}\"\"", make_appx_cmd, package_folder, bundlepath), true);

			// and sign it
			string bundle_sign_command_line = String.Format("/c \"\"{0}\" sign /a /v /fd SHA256 /f \"{1}\" \"{2}\"\"", sign_tool_cmd, certificate_path, bundlepath);
			if (Command.ExecuteCommandSync(cmd_path, bundle_sign_command_line) != 0)
			{
				Console.WriteLine("Signing Failed: ensure publisher name in Game Options - Windows UWP matches your certificate");
				Program.Exit(1);
			}

			// and install
			// note: if we are doing a local build don't bother, not used by BOTox and will just slow down the build process
			// local builds are all local -> local and thus fall foul of trying to install the appx whilst running from it
			// this is doubly true when building directly from the IDE
			if (!_final)
			{
				Utils.CopyDirectory(Path.Combine(platform_dir, "WindowsUAP", "bin", "Add-AppDevPackage.resources"), Path.Combine(Path.GetDirectoryName(bundlepath), "Add-AppDevPackage.resources"), "");

				// copy in the certificate that we used
				File.Copy(Path.Combine(platform_dir, "WindowsUAP", "WinUAPRunner_Temp.cer"), Path.Combine(Path.GetDirectoryName(bundlepath), "WinUAPRunner_Temp.cer"), true);

				string certificate_file = Path.Combine(Path.GetDirectoryName(bundlepath), "WinUAPRunner_Temp.cer");

				string fullname = GetPackageFullName(package_name);
				Console.WriteLine("Package full name is : {0}", fullname);

				// install it to whatever was selected
				if (!_final || GetNativeCpuType() == m_device_arch)
					return DoInstall(fullname, bundlepath, certificate_file);
			}

			return null;
		}

		/// <summary>
		/// Sequential with 1-byte packing, with LPWStr strings, for marshalling by reference to
		/// PackageFullNameFromId.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct PACKAGE_ID
		{
			public uint reserved;
			public uint processorArchitecture;
			/// <summary>
			/// The four version parts are packed into 16 bits each, major highest.
			/// </summary>
			public ulong Version;

			[MarshalAs(UnmanagedType.LPWStr)]
			public string name;

			[MarshalAs(UnmanagedType.LPWStr)]
			public string publisher;

			[MarshalAs(UnmanagedType.LPWStr)]
			public string resourceId;

			[MarshalAs(UnmanagedType.LPWStr)]
			public string publisherId;
		};

		/// <summary>
		/// Writes the package full name for an id into the buffer. The length is passed in and out,
		/// and 0 means success.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		static extern int PackageFullNameFromId(ref PACKAGE_ID packageId, ref uint packageFullNameLength,
			System.Text.StringBuilder packageFullName);

		/// <summary>
		/// Gets the package full name given information about it
		/// </summary>
		/// <param name="package_name">The package Name</param>
		/// <returns>The full name the package would have</returns>
		string GetPackageFullName(string package_name)
		{
			// Builds a package id from the name, the certificate publisher, the packed version and
			// m_arch, then asks the system for its full name. Any non-zero result gives "".
			PACKAGE_ID packageId = new PACKAGE_ID();

			packageId.name = package_name;   // APP_NAME
			packageId.publisher = ExtractPfxPublisherName();  // CERT_PUB;
			YYDictionary<string, object> packageVersion = VersionNumUtil.GetVersionDictionary(PlatformOptions["option_windowsuap_version"] as string);
			long MAJ = long.Parse(packageVersion["major"] as string);
			long MIN = long.Parse(packageVersion["minor"] as string);
			long BUILD = long.Parse(packageVersion["build"] as string);
			long REV = long.Parse(packageVersion["revision"] as string);

			packageId.Version = (ulong)((MAJ << 48) | (MIN << 32) | (BUILD << 16) | (REV));

			// Reads m_arch as it stands. In Run this is the device architecture, and after
			// packaging it is the last architecture built.
			packageId.processorArchitecture = m_archLookup[m_arch];

			System.Text.StringBuilder packageFullName = new StringBuilder(255);
			// The 255-character capacity is passed as the buffer length. A full name longer than
			// that makes the call fail, which returns "".
			uint capacity = (uint)packageFullName.Capacity;

			int result = PackageFullNameFromId(ref packageId, ref capacity, packageFullName);
			if (result == 0)
			{
				return (packageFullName.ToString());
			}

			return "";
		}

		/// <summary>
		/// Asks the device for its installed apps and keys each package by PackageFullName. The
		/// list is taken from "InstalledPackages", or else from the first entry of the reply. A
		/// later duplicate name replaces an earlier one.
		/// </summary>
		YYDictionary<string, YYDictionary<string, object>> ListApps()
		{
			YYDictionary<string, object> info = DpDeployJson("list-apps");
			List<object> list_apps = null;

			// info is used without a null check, so a reply that is not JSON raises here.
			if (info.ContainsKey("InstalledPackages"))
				list_apps = info["InstalledPackages"] as List<object>;
			else
				list_apps = info.First().Value as List<object>;

			YYDictionary<string, YYDictionary<string, object>> packageDict = new YYDictionary<string, YYDictionary<string, object>>();
			foreach (YYDictionary<string, object> package in list_apps)
			{
				string packageName = package["PackageFullName"] as string;
				packageDict[packageName] = package;
			}

			return packageDict;
		}

		/// <summary>
		/// Returns the package info if the app is installed, null otherwise
		/// </summary>
		/// <param name="packageFullName"></param>
		/// <returns></returns>
		YYDictionary<string, object> IsInstalled(string packageFullName)
		{
			// Each check fetches the whole app list from the device again.
			YYDictionary<string, YYDictionary<string, object>> packageDict = ListApps();

			if (packageDict.ContainsKey(packageFullName))
				return packageDict[packageFullName];

			return null;
		}

		/// <summary>
		/// Uninstall (if already present) and install the package
		/// </summary>
		/// <param name="packageFullName">The full name of the package</param>
		/// <returns>The info of the installed package</returns>
		YYDictionary<string, object> DoInstall(string packageFullName, string appx_path, string certificate_path)
		{
			// Uninstalls the package if present and waits for it to disappear, checking every
			// second and throwing after about 10 checks. It then installs the bundle with the
			// certificate and polls every second for up to 180 seconds before throwing.
			YYDictionary<string, object> package_data = IsInstalled(packageFullName);
			if (package_data != null)
			{
				DpDeploy("uninstall \"" + packageFullName + "\"");

				package_data = IsInstalled(packageFullName);

				// Example: count starts at 10 and drops once per one-second sleep. If the package
				// is still listed when it reaches 0, the exception is raised.
				int count = 10;
				while (package_data != null)
				{
					Thread.Sleep(1000);
					--count;
					package_data = IsInstalled(packageFullName);

					// if it takes 10 seconds to uninstall something has gone wrong
					if (count <= 0)
						throw (new System.Exception("unable to uninstall existing app from device"));
				}
			}

			string result = DpDeploy(String.Format("install \"{0}\" \"{1}\"", appx_path, certificate_path));
			Console.Out.WriteLine(result);

			// wait for install to complete
			bool waitForInstall = false;
			// After 180 one-second sleeps with the package still missing, the install counts as
			// failed.
			int installWaitCount = 180;
			package_data = IsInstalled(packageFullName);
			while (package_data == null)
			{
				Thread.Sleep(1000);
				--installWaitCount;

				if (waitForInstall || installWaitCount <= 0)
				{
					throw (new System.Exception("unable to install app on device"));
				}

				package_data = IsInstalled(packageFullName);
			}

			return package_data;
		}


		/// <summary>
		/// Keeps only characters found in the allowed set, in their original order. For example,
		/// "My Game!" becomes "MyGame".
		/// </summary>
		string StrKeepChars(string s, string chars)
		{
			string kept = "";
			foreach (var c in s)
			{
				if (chars.Contains(c))
					kept += c;
			}
			return kept;
		}

		private void LaunchWindowsUniversalAppWithConsoleOutput(YYDictionary<string, object> packageInfo)
		{
			// Starts the app by its relative id and full name. The output is not checked.
			DpDeploy(String.Format("start {0} {1}", packageInfo["PackageRelativeId"], packageInfo["PackageFullName"]));
		}

		private void LaunchWindowsUniversalApp(YYDictionary<string, object> packageInfo)
		{
			// requires an identifier...
			DpDeploy(String.Format("start {0} {1}", packageInfo["PackageRelativeId"], packageInfo["PackageFullName"]));
		}

		/// <summary>
		/// Strips any port from m_hostname in the same way as IsHostLocal and returns the first
		/// resolved address as text, or "" when none resolve. DNS errors are not caught here.
		/// </summary>
		string GetHostAddressIP()
		{
			// this should probably be in the machine file...
			// remove any port information... (possibly need to be in XB's url...)
			int colonLocation = m_hostname.IndexOf(':');
			int firstPortColonLocation = -1;
			if (colonLocation < (m_hostname.Length) && m_hostname[colonLocation + 1] == '/')
				firstPortColonLocation = m_hostname.IndexOf(':', colonLocation + 1);
			if (firstPortColonLocation == -1)
				firstPortColonLocation = colonLocation;

			string host_without_port;
			if (firstPortColonLocation != -1)
				host_without_port = m_hostname.Substring(0, firstPortColonLocation);
			else host_without_port = String.Copy(m_hostname);

			IPAddress[] address_list = Dns.GetHostAddresses(host_without_port);
			if (address_list.Length > 0)
			{
				// return first address as string
				return address_list[0].ToString();
			}

			return "";
		}


		/// <summary>
		/// Debug the project we have specified
		/// We will debug the current config
		/// </summary>
		public override void Run()
		{
			// Sanitizes the package name, stops any running copy, builds and installs a non-final
			// bundle, then starts it, or in debug builds first attaches the IDE debugger and
			// delivers the debug file.
			string sPackageName = PlatformOptions["option_windowsuap_package_name"] as string;
			// validate sPackageName contains only letters, numbers, dots and hyphens.
			sPackageName = StrKeepChars(sPackageName, "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijlkmnopqrstuvwxyz0123456789-.");
			Console.Out.WriteLine("pkgname is " + sPackageName);
			// Computed before the build, while m_arch still holds the device architecture.
			string fullname = GetPackageFullName(sPackageName);

			Console.WriteLine("Package full name is : {0}", fullname);
			// kill the current process if it is running - note: dpdeploy seems to deadlock if the process is not running
			DpDeploy("stop " + fullname);

			// A non-final build returns the installed package info, or null if nothing was
			// installed.
			YYDictionary<string, object> packageInfo = BuildWindowsUAPProject(sPackageName, null, false);

			Console.WriteLine("Igor complete.");

			if (packageInfo != null)
			{
				if (!Program.IsDebug)
				{
					LaunchWindowsUniversalAppWithConsoleOutput(packageInfo);
				}
				else
				{
					// start up the debugger here
					Utils.LaunchIDEDebugger(GetHostAddressIP(), m_yydebugFile, false);

					if (m_ishostlocal)
					{
						// PackageRelativeId ends in "!App"; dropping those 4 characters gives the
						// package folder name under LocalAppData\Packages. For example,
						// "Game_abc!App" becomes "Game_abc".
						string nameofpkg = packageInfo["PackageRelativeId"].ToString();
						if (nameofpkg.EndsWith("!App"))
							nameofpkg = nameofpkg.Remove(nameofpkg.Length - 4);
						Program.MoveFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", nameofpkg, "TempState"), m_yydebugFile, true);
					}
					else
					{
						Program.MoveFile(GetHostAddressIP(), m_yydebugFile, false);
					}
					// run the application
					LaunchWindowsUniversalApp(packageInfo);
				}
			}
			else
			{
				Console.Out.WriteLine("Package did not install correctly, cannot launch it.");
			}
		}

		/// <summary>
		/// Package special platform function for ARM packages
		/// </summary>
		public void PackageArm()
		{
			// Index 2 selects arm in GetNativeCpuType. Packaging then proceeds as in Package.
			PlatformOptions["option_windowsuap_native_cpu"] = 2;
			Package();
		}
		/// <summary>
		/// Package special platform function for ARM packages for the store
		/// </summary>
		public void PackageArmStore()
		{
			// Same as PackageArm, but also sets the targetStore build variable before packaging.
			PlatformOptions["option_windowsuap_native_cpu"] = 2;
			BuildEnv.SetVariable("targetStore", "true");
			Package();
		}

		/// <summary>
		/// Package special platform function for X86 packages
		/// </summary>
		public void PackageX86()
		{
			// Index 0 selects x86 in GetNativeCpuType.
			PlatformOptions["option_windowsuap_native_cpu"] = 0;
			Package();
		}

		/// <summary>
		/// Package special platform function for X86 packages for the store
		/// </summary>
		public void PackageX86Store()
		{
			// x86 variant that also sets targetStore to "true" before packaging.
			PlatformOptions["option_windowsuap_native_cpu"] = 0;
			BuildEnv.SetVariable("targetStore", "true");
			Package();
		}

		/// <summary>
		/// Package special platform function for X64 packages
		/// </summary>
		public void PackageX64()
		{
			// Index 1 selects x64 in GetNativeCpuType.
			PlatformOptions["option_windowsuap_native_cpu"] = 1;
			Package();
		}

		/// <summary>
		/// Package special platform function for X64 packages for the store
		/// </summary>
		public void PackageX64Store()
		{
			// x64 variant that also sets targetStore to "true" before packaging.
			PlatformOptions["option_windowsuap_native_cpu"] = 1;
			BuildEnv.SetVariable("targetStore", "true");
			Package();
		}

		/// <summary>
		/// Package up the game as specified
		/// </summary>
		public override void Package()
		{
			string we_specified_the_executable_name = BuildEnv.GetVariable("targetFile");
			if (Path.GetExtension(we_specified_the_executable_name) != "appxbundle")
			{
				we_specified_the_executable_name = Path.ChangeExtension(we_specified_the_executable_name, "appxbundle");
			}

			string folder_name = Path.Combine(Path.GetDirectoryName(we_specified_the_executable_name), Path.GetFileNameWithoutExtension(we_specified_the_executable_name));
			folder_name += "_" + GetVersionString();

			// An existing versioned folder is emptied, so only this build's files end up in the
			// manifest below.
			if (Directory.Exists(folder_name))
			{
				Utils.CleanDirectory(folder_name);
			}
			Utils.ForceDirectories(folder_name);

			string target_file = Path.Combine(folder_name, Path.GetFileName(we_specified_the_executable_name));

			// build it						
			YYDictionary<string, object> packageInfo = BuildWindowsUAPProject(PlatformOptions["option_windowsuap_package_name"] as string, target_file, true);

			// for BOTOX we must expand these to the correct file names
			if (PackageOptions.ContainsKey("Store"))
			{
				Program.AddExpandFile(target_file, Path.ChangeExtension(target_file, "appxupload"),
										  Path.GetFileName(target_file));
				Program.Manifest.Add(Path.ChangeExtension(target_file, "appxupload"));
			}

			// Every file directly inside the versioned folder is added to the output manifest.
			// Subfolders are not scanned.
			DirectoryInfo dirinfo = new DirectoryInfo(folder_name);
			foreach (FileInfo file_to_add in dirinfo.GetFiles())
			{
				Program.Manifest.Add(file_to_add.FullName);
			}

			Console.WriteLine("Igor complete.");

			if (packageInfo != null)
			{
				LaunchWindowsUniversalApp(packageInfo);
			}
		}

		#region BuildOptions

		/// <summary>
		/// Builds the asset compiler arguments: shared options, machine and target, config, output
		/// folder, options.ini, base project and finally the quoted project path. YYC adds the llvm
		/// source folder, and other runtimes add /cvm. For example, config Default gives
		/// /cfg="Default".
		/// </summary>
		public static string GetBuildOptions(string active_config, string runtime)
		{
			string config = String.Format("/cfg=\"{0}\"", active_config);

			string runtimeString = "winUAP";
			if (runtime == "YYC")
			{
				runtimeString = "llvm-winUAP";
			}

			// The target mask is taken from TargetMask["winuwp"], and the machine name depends on
			// the runtime, just as in MachineTypeName.
			string machine = String.Format("/m={1} /tgt={0}", Targets.TargetMask["winuwp"], runtimeString);

			if (runtime == "YYC")
				machine += string.Format(" /llvmSource=\"{0}/yyc/\" ", BuildEnv.variables["runtimeLocation"]);

			string show = "True";
			string baseProjectPath = Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "BaseProject", "BaseProject.yyp");
			string outputFolderPath = BuildEnv.GetVariable("outputFolder");

			// The options.ini named here is the same path that IniFile writes and Compile passes.
			string options = Program.CommonBuildOptions + " " + machine + " " + "/nodnd " + config + " /o=\"" + outputFolderPath + "\" /sh=" + show + " ";
			options += "/optionsini=\"" + Path.Combine(outputFolderPath, "options.ini") + "\" ";

			if (runtime != "YYC")
				options += " /cvm ";

			options += "/baseproject=\"" + baseProjectPath + "\" ";

			options += "\"" + BuildEnv.GetVariable("projectPath") + "\"";

			return options;
		}

		#endregion
	}
}
