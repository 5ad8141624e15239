using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Igor
{
	/// <summary>
	/// Shared Android and Amazon Fire state and steps: the platform options, the SDK paths, the
	/// device adb talks to, options.ini, and the Gradle build of the VM APK. Options, paths and the
	/// device are loaded when first needed, so Stop and Compile work without the set-up calls.
	/// </summary>
	static class AndroidUtils
	{
		/// <summary>
		/// ABIs selected in the platform options; the value goes to the asset compiler as /arch=.
		/// </summary>
		[Flags]
		public enum Architecture
		{
			None = 0,
			ARM7 = 1,
			ARM64 = 2,
			X86_64 = 4,
		}

		/// <summary>
		/// Log tags of the runner, added after the user's logcat filter.
		/// </summary>
		public static string androidlogcat = "yoyo:V AndroidRuntime:E";

		/// <summary>
		/// Set by Package: the VM APK is then a release build signed with the keystore.
		/// </summary>
		public static bool IsPackageBuild = false;

		/// <summary>
		/// Preference and runner folder names of each option target.
		/// </summary>
		private static readonly YYDictionary<string, string[]> s_targetNames = new YYDictionary<string, string[]>
		{
			{ Modules.kAndroid, new[] { "Android", "android" } },
			{ Modules.kAmazonFire, new[] { "Amazon Fire", "AmazonFire" } },
		};

		private static string s_target = Modules.kAndroid;
		private static YYDictionary<string, object> s_platformOptions;
		private static YYDictionary<string, string> s_androidPaths;
		private static string s_adbPath;
		private static string s_targetDevice;

		/// <summary>
		/// The platform options with the main options under them.
		/// </summary>
		public static YYDictionary<string, object> PlatformOptions
		{
			get
			{
				if (s_platformOptions == null)
				{
					SetAndroidPlatformOptions(BuildEnv.GetVariable("platformConfig"), BuildEnv.GetVariable("mainConfig"), s_target);
				}
				return s_platformOptions;
			}
		}

		/// <summary>
		/// jdk_location, sdk_location and ndk_location from the machine settings.
		/// </summary>
		public static YYDictionary<string, string> AndroidPaths
		{
			get
			{
				if (s_androidPaths == null)
				{
					SetAndroidPaths(s_targetNames[s_target][0]);
				}
				return s_androidPaths;
			}
		}

		public static string adb_path
		{
			get
			{
				if (s_adbPath == null)
				{
					SetAndroidPaths(s_targetNames[s_target][0]);
				}
				return s_adbPath;
			}
		}

		/// <summary>
		/// The adb serial: address:port of the target's device settings (connected first), or else
		/// the first device adb lists; "" when there is none.
		/// </summary>
		public static string TargetDevice
		{
			get
			{
				if (s_targetDevice == null)
				{
					YYDictionary<string, object> device = BuildEnv.GetDevice(s_target, false);
					if (device.ContainsKey("address"))
					{
						s_targetDevice = device["address"] + ":" + device["port"];
						Command.ExecuteCommandSync(adb_path, "connect " + s_targetDevice, false);
					}
					else
					{
						s_targetDevice = ConnectedDevices().FirstOrDefault() ?? "";
					}
				}
				return s_targetDevice;
			}
		}

		public static void SetAndroidPlatformOptions(string _platformConfig, string _mainConfig, string _target)
		{
			s_target = _target;
			s_platformOptions = new YYDictionary<string, object>();
			foreach (string config in new[] { _mainConfig, _platformConfig })
			{
				foreach (var pair in BuildEnv.GetJsonOptions(config))
				{
					s_platformOptions[pair.Key] = pair.Value;
				}
			}
		}

		public static void SetAndroidPaths(string _preferenceTarget)
		{
			s_androidPaths = new YYDictionary<string, string>();
			foreach (string name in new[] { "jdk_location", "sdk_location", "ndk_location" })
			{
				s_androidPaths[name] = BuildEnv.GetPlatformSetting("machine.Platform Settings." + _preferenceTarget + ".Paths." + name, "");
			}
			s_adbPath = Path.Combine(s_androidPaths["sdk_location"], "platform-tools", OperatingSystem.IsWindows() ? "adb.exe" : "adb");
		}

		/// <summary>
		/// The device is chosen again when next used, for the target named by then.
		/// </summary>
		public static void SetAndroidTargetDevice()
		{
			s_targetDevice = null;
		}

		/// <summary>
		/// The option option_&lt;target&gt;_&lt;name&gt; as text with macros expanded; "" when absent.
		/// </summary>
		private static string Option(string _target, string _name)
		{
			s_target = _target;
			object value;
			return PlatformOptions.TryGetValue("option_" + _target + "_" + _name, out value) ? BuildEnv.MacroExpand(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)) : "";
		}

		private static bool Flag(string _target, string _name)
		{
			return Option(_target, _name).ToLower() == "true";
		}

		private static string Keystore(string _target, string _name)
		{
			return BuildEnv.GetPlatformSetting("machine.Platform Settings." + s_targetNames[_target][0] + ".Keystore." + _name, "");
		}

		/// <summary>
		/// The [Android] section: one name="value" line per option_&lt;target&gt;_ option.
		/// </summary>
		public static List<string> SetCommonOptions(string _target)
		{
			string prefix = "option_" + _target + "_";
			List<string> lines = new List<string> { "[Android]" };
			foreach (string key in PlatformOptions.Keys.Where(k => k.StartsWith(prefix)).ToList())
			{
				lines.Add(key.Substring(prefix.Length) + "=\"" + Option(_target, key.Substring(prefix.Length)) + "\"");
			}
			return lines;
		}

		public static Architecture GetTargetArchitectures(string _target)
		{
			Architecture arch = Architecture.None;
			if (Flag(_target, "arch_armv7")) arch |= Architecture.ARM7;
			if (Flag(_target, "arch_arm64")) arch |= Architecture.ARM64;
			if (Flag(_target, "arch_x86_64")) arch |= Architecture.X86_64;
			return arch;
		}

		/// <summary>
		/// domain.company.product of the package options.
		/// </summary>
		public static string GetPackageName(string _target)
		{
			return Option(_target, "package_domain") + "." + Option(_target, "package_company") + "." + Option(_target, "package_product");
		}

		public static string GetPackageVersion()
		{
			return Option(s_target, "version");
		}

		public static bool APKExpansion(string _target)
		{
			return Flag(_target, "use_apk_expansion");
		}

		public static bool DynamicAssetDelivery(string _target)
		{
			return Flag(_target, "use_dynamic_asset_delivery");
		}

		public static string GetKeystorePassword(string _target)
		{
			return Keystore(_target, "password");
		}

		public static string GetKeystoreAliasPassword(string _target)
		{
			return Keystore(_target, "alias_password");
		}

		/// <summary>
		/// Template values of the Gradle project; a new dictionary each call.
		/// </summary>
		public static YYDictionary<string, string> CreateAndroidEnvironment(string _target)
		{
			return new YYDictionary<string, string>
			{
				{ "YYAndroidPackageName", GetPackageName(_target) },
				{ "YYAndroidDisplayName", Option(_target, "display_name") },
				{ "YYAndroidVersionName", Option(_target, "version") },
			};
		}

		/// <summary>
		/// The Gradle module folder: &lt;cache&gt;/&lt;runner folder&gt;/&lt;config&gt;/&lt;package&gt;.
		/// </summary>
		private static string ModuleDir(string _target)
		{
			return Path.Combine(BuildEnv.MacroExpand("${project_cache_directory_name}", null), s_targetNames[_target][1], BuildEnv.GetVariable("config"), GetPackageName(_target));
		}

		/// <summary>
		/// Copies each extension's AndroidSource/Java folder into the package's Java folder,
		/// expanding the template values in it.
		/// </summary>
		public static void HandleExtensions(YYDictionary<string, string> _env, string _target, string _domain, string _company, string _product)
		{
			foreach (GMExtension ext in Program.GameOptions.Extensions)
			{
				string source = Path.Combine(ext.ExtensionDir, "AndroidSource", "Java");
				if (Directory.Exists(source))
				{
					Utils.CopyDirectoryExpand(source, Path.Combine(ModuleDir(_target), "src", "main", "java", _domain, _company, _product), _env);
				}
			}
		}

		/// <summary>
		/// Copies the splash screen option's image into the assets folder as splash.png.
		/// </summary>
		public static void DoSplashScreen(string _assetsDir, string _target)
		{
			Directory.CreateDirectory(_assetsDir);
			string splash = Option(_target, "splash_screen");
			if (File.Exists(splash))
			{
				File.Copy(splash, Path.Combine(_assetsDir, "splash.png"), true);
			}
		}

		/// <summary>
		/// Writes the icon option's image as the launcher icon of each density.
		/// </summary>
		public static void DoIcons(string _resDir, string _target)
		{
			string icon = Option(_target, "icon");
			foreach (string density in new[] { "mdpi", "hdpi", "xhdpi", "xxhdpi", "xxxhdpi" })
			{
				Directory.CreateDirectory(Path.Combine(_resDir, "mipmap-" + density));
				if (File.Exists(icon))
				{
					File.Copy(icon, Path.Combine(_resDir, "mipmap-" + density, "ic_launcher.png"), true);
				}
			}
		}

		/// <summary>
		/// The VM build: expands the runner's Gradle templates with the keystore and ABI splits,
		/// puts the game data (the run zip, or the exe output with options.ini) and the splash and
		/// icons of the output folder in, runs Gradle (a debug APK unless IsPackageBuild, a
		/// release bundle for .aab) and copies the result to _apkPath.
		/// </summary>
		public static void CreateAPK(YYDictionary<string, string> _env, string _apkPath, bool _exe, string _target, BaseTargetBuilder _builder)
		{
			string module = ModuleDir(_target);
			string buildPath = Path.GetDirectoryName(module);
			string runPath = Path.Combine(BuildEnv.GetVariable("runtimeLocation"), s_targetNames[_target][1], "runner");
			string outDir = BuildEnv.GetVariable("outputFolder");
			string main = Path.Combine(module, "src", "main");
			bool bundle = Path.GetExtension(_apkPath) == ".aab";
			string type = bundle || IsPackageBuild ? "release" : "debug";

			HandleExtensions(_env, _target, Option(_target, "package_domain"), Option(_target, "package_company"), Option(_target, "package_product"));
			_env["YYDynamicAssetDeliveryPacks"] = "";
			_env["YYAndroidKeyStoreFile"] = Keystore(_target, "filename").Replace('\\', '/');
			_env["YYAndroidKeyStoreFilePassword"] = GetKeystorePassword(_target);
			_env["YYAndroidKeyAlias"] = Keystore(_target, "alias");
			_env["YYAndroidKeyPassword"] = GetKeystoreAliasPassword(_target);
			Architecture arch = GetTargetArchitectures(_target);
			var abis = new[] { (Architecture.ARM7, "armeabi-v7a"), (Architecture.ARM64, "arm64-v8a"), (Architecture.X86_64, "x86_64") }.ToLookup(a => (arch & a.Item1) != 0, a => a.Item2);
			_env["YYAndroidSplits"] = arch == Architecture.None ? "" : "splits {\n  abi {\n    enable true\n    reset()\n    include \"" + string.Join("\", \"", abis[true]) + "\"\n    universalApk true\n  }\n}";

			Utils.CopyDirectoryExpand(Path.Combine(runPath, "RootFiles"), buildPath, _env);
			Utils.CleanDirectory(Path.Combine(main, "assets"));
			Utils.CopyDirectoryExpand(Path.Combine(runPath, "ProjectFiles"), module, _env);
			Utils.CopyDirectoryExpand(Path.Combine(runPath, "gradle"), Path.Combine(module, "gradle"), _env);
			foreach (string abi in abis[false])
			{
				Utils.CleanDirectory(Path.Combine(main, "jniLibs", abi));
			}
			Utils.CopyDirectory(Path.Combine(outDir, "assets"), Path.Combine(main, "assets"));
			Utils.CopyDirectory(Path.Combine(outDir, "res"), Path.Combine(main, "res"));
			if (_exe)
			{
				File.Copy(Path.Combine(outDir, BuildEnv.Macros["project_name"] + ".droid"), Path.Combine(main, "assets", "game.droid"), true);
				File.Copy(Path.Combine(outDir, "options.ini"), Path.Combine(main, "assets", "options.ini"), true);
			}
			else
			{
				Utils.ExtractZipFile(Path.Combine(outDir, "GameAssetsDROID.zip"), main);
			}

			BuildEnv.SetEnvironmentVariables(new YYDictionary<string, string>
			{
				{ "JAVA_HOME", AndroidPaths["jdk_location"] },
				{ "ANDROID_HOME", AndroidPaths["sdk_location"] },
				{ "ANDROID_NDK_HOME", AndroidPaths["ndk_location"] },
			});
			_builder.PreGradleStep();
			Command.ExecuteCommandSync(GradleWrapper(module), " build " + (bundle ? "bundleRelease" : type == "release" ? "assembleRelease" : "assembleDebug"), true, buildPath);

			string pkg = GetPackageName(_target);
			File.Copy(bundle ? Path.Combine(module, "build", "outputs", "bundle", "release", pkg + "-release.aab") : Path.Combine(module, "build", "outputs", "apk", type, pkg + "-universal-" + type + ".apk"), _apkPath, true);
			StopGradle(module);
		}

		private static string GradleWrapper(string _moduleDir)
		{
			return Path.Combine(_moduleDir, "gradle", Program.s_runningOnLinux || Program.s_runningOnMac ? "gradlew" : "gradlew.bat");
		}

		/// <summary>
		/// Stops the Gradle daemon of the module's wrapper, so it locks no files.
		/// </summary>
		public static void StopGradle(string _moduleDir)
		{
			if (File.Exists(GradleWrapper(_moduleDir)))
			{
				Command.ExecuteCommandSync(GradleWrapper(_moduleDir), " --stop ", false);
			}
		}

		/// <summary>
		/// The serials adb lists in the "device" state.
		/// </summary>
		private static List<string> ConnectedDevices()
		{
			StringBuilder sb = new StringBuilder();
			Command.ExecuteCommandSyncGetOutput(adb_path, "devices", sb, false, false);
			return sb.ToString().Split('\n').Select(l => l.Trim().Split('\t')).Where(c => c.Length == 2 && c[1] == "device").Select(c => c[0]).ToList();
		}

		public static bool IsAndroidDeviceConnected()
		{
			return TargetDevice != "" && ConnectedDevices().Contains(TargetDevice);
		}

		/// <summary>
		/// Installs the APK on the target device, replacing an installed one; a full install
		/// uninstalls the package first.
		/// </summary>
		public static void InstallAPKOnDevice(string _apkPath, string _packageName, string _activityName, bool _fullInstall)
		{
			if (_fullInstall)
			{
				Command.ExecuteCommandSync(adb_path, "-s \"" + TargetDevice + "\" uninstall " + _packageName, false);
			}
			Command.ExecuteCommandSync(adb_path, "-s \"" + TargetDevice + "\" install -r \"" + _apkPath + "\"", true);
		}

		/// <summary>
		/// The device's Wi-Fi address, for the IDE debugger; "" when it has none.
		/// </summary>
		public static string DeviceGetIpAddress()
		{
			StringBuilder sb = new StringBuilder();
			Command.ExecuteCommandSyncGetOutput(adb_path, "-s \"" + TargetDevice + "\" shell ip -f inet addr show wlan0", sb, false);
			Match match = Regex.Match(sb.ToString(), @"inet (\d+\.\d+\.\d+\.\d+)");
			return match.Success ? match.Groups[1].Value : "";
		}

		/// <summary>
		/// Stops the adb server, so none outlives the build.
		/// </summary>
		public static void StopADB()
		{
			Command.ExecuteCommandSync(adb_path, "kill-server", false);
		}
	}
}
