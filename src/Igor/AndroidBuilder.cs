/*
 * Drives Android builds: it writes options.ini, runs the asset compiler, and then either packs the
 * output into an APK through AndroidUtils (VM runtime) or fills a Gradle project from the runner
 * templates and runs the Gradle wrapper (YYC runtime). Run and Package load platform options and
 * Android paths before any build step. Deploy and CreateTargetExe both call Compile first and work
 * on the files it leaves in the output folder. After install, AndroidRun_Command launches the app
 * over adb and streams its log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;


namespace Igor
{
	class AndroidBuilder : BaseTargetBuilder
	{
		/// <summary>
		/// Three spellings of the target: mPreferenceTarget builds machine platform-setting keys,
		/// mOptionTarget builds "option_android_..." keys and is passed to AndroidUtils, and
		/// mRunnerTarget names the runner and cache subfolders.
		/// </summary>
		protected static String mPreferenceTarget = "Android";
		protected static String mOptionTarget = "android";
		protected static String mRunnerTarget = "android";

		/// <summary>
		/// Picks the asset platform name from the runtime: "llvm-android" for YYC, otherwise
		/// "android". GetBuildOptions repeats this choice from its runtime argument.
		/// </summary>
		public override string MachineTypeName()
		{
			string assetPlatform = "android";
			if (Program.Runtime == "YYC")
			{
				assetPlatform = "llvm-android";
			}
			return assetPlatform;
		}

		/// <summary>
		/// Writes the option list to options.ini in the output folder, then runs the asset compiler
		/// between the user pre-build and post-build hooks. _exe goes to
		/// BuildEnv.GetBuildTypeCommandline to pick the build-type switch.
		/// </summary>
		public virtual void Compile(bool _exe)
		{
			Console.WriteLine("OptionsIni");
			string optionFile = Path.Combine(BuildEnv.GetVariable("outputFolder"), "options.ini");
			// Any options.ini from an earlier run is removed before the platform options are
			// gathered.
			if (File.Exists(optionFile))
			{
				File.Delete(optionFile);
			}

			Console.WriteLine("PlatformOptions");
			List<string> options = AndroidUtils.SetCommonOptions(mOptionTarget);

			if (File.Exists(optionFile))
			{
				File.Delete(optionFile);
			}

			// The output folder may not exist yet. Extension options are merged into the list
			// before it is written, one entry per line.
			Directory.CreateDirectory(Path.GetDirectoryName(optionFile));
			Program.GameOptions.ProcessExtensionOptions(ref options);
			File.WriteAllLines(optionFile, options);

			string AssetCompilerCommand = BuildEnv.GetVariable("assetCompiler");
			// The architecture flags are passed as their integer value, so a combination of
			// several architectures becomes one number.
			AssetCompilerCommand += " /arch=" + (int)AndroidUtils.GetTargetArchitectures(mOptionTarget);
			if (Program.IsDebug)
			{
				AssetCompilerCommand += " /dbgp=" + BuildEnv.GetVariable("debuggerPort");
			}

			if (Program.YYDebug)
			{
				AssetCompilerCommand += " /debug";
			}

			AssetCompilerCommand += BuildEnv.GetBuildTypeCommandline(_exe);

			PreBuildStep();
			Program.ExecuteAssetCompiler(AssetCompilerCommand);
			PostBuildStep();
		}

		/// <summary>
		/// Reads the Packaging full_install platform setting. An empty or non-boolean value leaves
		/// TryParse's false, so a plain install is the default.
		/// </summary>
		bool APKFullInstall
		{
			get
			{
				bool fullInstall = false;
				bool.TryParse(BuildEnv.GetPlatformSetting("machine.Platform Settings." + mPreferenceTarget + ".Packaging.full_install", ""), out fullInstall);
				return fullInstall;
			}
		}

		/// <summary>
		/// VM-runtime deploy: compiles, renames the compiler's &lt;project_name&gt;.zip to
		/// GameAssetsDROID.zip, builds an APK in the project cache directory and installs it on the
		/// connected device.
		/// </summary>
		public virtual void Deploy(bool _exe)
		{
			Compile(_exe);

			// File.Move fails if the destination exists, so an old GameAssetsDROID.zip is deleted
			// first.
			if (File.Exists(Path.Combine(BuildEnv.GetVariable("outputFolder"), "GameAssetsDROID.zip")))
			{
				File.Delete(Path.Combine(BuildEnv.GetVariable("outputFolder"), "GameAssetsDROID.zip"));
			}
			File.Move(Path.Combine(BuildEnv.GetVariable("outputFolder"), BuildEnv.Macros["project_name"]?.ToString() + ".zip"), Path.Combine(BuildEnv.GetVariable("outputFolder"), "GameAssetsDROID.zip"));

			string version = "v" + AndroidUtils.GetPackageVersion();

			string sAPKFileName = "";

			// With no device attached, Program.Exit(-1) is called instead of naming the APK.
			if (AndroidUtils.IsAndroidDeviceConnected())
			{
				AndroidUtils.Architecture arch = AndroidUtils.GetTargetArchitectures(mOptionTarget);

				// The file name lists each selected ABI followed by an underscore; with ARM7 and
				// ARM64 it becomes <project_name>_armeabi-v7a_arm64-v8a_v<package version>.apk.
				string arch_string = "";
				if (0 != (arch & AndroidUtils.Architecture.ARM7))
				{
					arch_string += "armeabi-v7a_";
				}
				if (0 != (arch & AndroidUtils.Architecture.ARM64))
				{
					arch_string += "arm64-v8a_";
				}
				if (0 != (arch & AndroidUtils.Architecture.X86_64))
				{
					arch_string += "x86_64_";
				}

				sAPKFileName = Path.Combine(BuildEnv.MacroExpand("${project_cache_directory_name}", null), BuildEnv.Macros["project_name"]?.ToString() + "_" + arch_string + version + ".apk");
			}
			else
			{
				Program.Exit(-1);
			}

			// The assets folder is emptied and recreated so splash images from an earlier deploy
			// are not carried into this APK.
			Utils.CleanDirectory(Path.Combine(BuildEnv.GetVariable("outputFolder"), "assets"));
			Directory.CreateDirectory(Path.Combine(BuildEnv.GetVariable("outputFolder"), "assets"));

			Console.WriteLine("DoSplash");
			AndroidUtils.DoSplashScreen(Path.Combine(BuildEnv.GetVariable("outputFolder"), "assets"), mOptionTarget);
			Console.WriteLine("DoIcon");
			AndroidUtils.DoIcons(Path.Combine(BuildEnv.GetVariable("outputFolder"), "res"), mOptionTarget);

			YYDictionary<string, string> env = AndroidUtils.CreateAndroidEnvironment(mOptionTarget);

			// Any earlier APK of the same name is removed before CreateAPK writes it.
			if (File.Exists(sAPKFileName))
			{
				File.Delete(sAPKFileName);
			}
			AndroidUtils.CreateAPK(env, sAPKFileName, _exe, mOptionTarget, this);

			// RunnerActivity is the launch activity, the same one AndroidRun_Command starts.
			AndroidUtils.InstallAPKOnDevice(sAPKFileName, AndroidUtils.GetPackageName(mOptionTarget), "RunnerActivity", APKFullInstall);
			Console.WriteLine("Igor complete.");
		}

		/// <summary>
		/// YYC build through Gradle: compiles, expands the runner's RootFiles, ProjectFiles and
		/// gradle templates into &lt;cache&gt;/android/&lt;config&gt; with the env values, places
		/// the game data, runs the Gradle wrapper and copies the APK or bundle to the target path.
		/// Returns the .apk target path.
		/// </summary>
		private string CreateTargetExe()
		{
			string projectName = BuildEnv.Macros["project_name"] as string;
			string sTargetFile = BuildEnv.GetVariable("targetFile");
			// Without a targetFile the compiler's output name is used. Both are forced to .apk,
			// and the .exe of the same name is deleted later.
			if (String.IsNullOrEmpty(sTargetFile))
			{
				sTargetFile = BuildEnv.GetVariable("compile_output_file_name");
			}
			sTargetFile = Path.ChangeExtension(sTargetFile, ".apk");
			string sExeFile = Path.ChangeExtension(sTargetFile, ".exe");
			// runPath is <runtimeLocation>/android/runner, the source of every template folder
			// used below.
			string runPath = Path.Combine(BuildEnv.GetVariable("runtimeLocation"), mRunnerTarget, "runner");
			bool bUseExpansion = AndroidUtils.APKExpansion(mOptionTarget);
			bool bUseDynamicAssetDelivery = AndroidUtils.DynamicAssetDelivery(mOptionTarget);

			Compile(true);

			// The compiler's game data is <project_name>.droid in the output folder.
			string sGameZip = Path.Combine(BuildEnv.GetVariable("outputFolder"), projectName + ".droid");

			string sBuildPath = Path.Combine(BuildEnv.MacroExpand("${project_cache_directory_name}", null), mRunnerTarget, BuildEnv.GetVariable("config"));
			string androidBuildPath = sBuildPath;

			string package_name = AndroidUtils.GetPackageName(mOptionTarget);
			bool lintOK = true;
			// Lint runs unless option_android_lint is present and parses as false; Boolean.Parse
			// throws on any text other than true or false.
			if (AndroidUtils.PlatformOptions.ContainsKey("option_" + mOptionTarget + "_lint"))
			{
				lintOK = Boolean.Parse(AndroidUtils.PlatformOptions["option_" + mOptionTarget + "_lint"].ToString());
			}

			YYDictionary<string, string> env = AndroidUtils.CreateAndroidEnvironment(mOptionTarget);

			// add extension values
			string extensionPackageDomainValue = AndroidUtils.PlatformOptions["option_" + mOptionTarget + "_package_domain"] as string;
			string extensionPackageCompanyValue = AndroidUtils.PlatformOptions["option_" + mOptionTarget + "_package_company"] as string;
			string extensionPackageProductValue = AndroidUtils.PlatformOptions["option_" + mOptionTarget + "_package_product"] as string;
			AndroidUtils.HandleExtensions(env, mOptionTarget, extensionPackageDomainValue, extensionPackageCompanyValue, extensionPackageProductValue);

			// YYDynamicAssetDeliveryPacks is added in both branches, as an empty string when asset
			// delivery is off. The assetPacks line names the DynamicAssetDeliveryFiles module
			// written further down.
			if (bUseDynamicAssetDelivery)
			{
				env.Add("YYDynamicAssetDeliveryPacks", "assetPacks = [\":DynamicAssetDeliveryFiles\"]\n");
			}
			else
			{
				env.Add("YYDynamicAssetDeliveryPacks", "");
			}

			string keyStorePath = BuildEnv.GetPlatformSetting("machine.Platform Settings." + mPreferenceTarget + ".Keystore.filename", "");
			// Backslashes become forward slashes before the path is expanded into the Gradle
			// files.
			keyStorePath = keyStorePath.Replace('\\', '/');
			env.Add("YYAndroidKeyStoreFile", keyStorePath);
			env.Add("YYAndroidKeyStoreFilePassword", AndroidUtils.GetKeystorePassword(mOptionTarget));

			env.Add("YYAndroidKeyAlias", BuildEnv.GetPlatformSetting("machine.Platform Settings." + mPreferenceTarget + ".Keystore.alias", ""));
			env.Add("YYAndroidKeyPassword", AndroidUtils.GetKeystoreAliasPassword(mOptionTarget));

			// YYAndroidSplits holds the ABI splits block. With ARM7 and ARM64, sSPLITS builds ",
			// "armeabi-v7a" , "arm64-v8a" " and Substring(2) drops the leading comma and space.
			AndroidUtils.Architecture architecture = AndroidUtils.GetTargetArchitectures(mOptionTarget);
			if (architecture == AndroidUtils.Architecture.None)
			{
				env.Add("YYAndroidSplits", "");
			}
			else
			{
				string sSPLITS = "";

				if ((architecture & AndroidUtils.Architecture.ARM7) != 0)
				{
					sSPLITS += ", \"armeabi-v7a\" ";
				}
				if ((architecture & AndroidUtils.Architecture.X86_64) != 0)
				{
					sSPLITS += ", \"x86_64\" ";
				}
				if ((architecture & AndroidUtils.Architecture.ARM64) != 0)
				{
					sSPLITS += ", \"arm64-v8a\" ";
				}
				sSPLITS = sSPLITS.Substring(2);
				// .aab targets get the splits block without an include list, while APK targets
				// limit it to the chosen ABIs. Both request a universal APK, the file the copy
				// step at the end reads.
				if (Path.GetExtension(BuildEnv.GetVariable("targetFile")) == ".aab")
				{
					env.Add("YYAndroidSplits", "splits{ \r\n  abi {\r\n     enable true\r\n     reset()\r\n     universalApk true\r\n   }\r\n }");
				}
				else
				{
					env.Add("YYAndroidSplits", "splits{ \r\n  abi {\r\n     enable true\r\n     reset()\r\n     include " + sSPLITS + "\r\n     universalApk true\r\n   }\r\n }");
				}
			}
			// With lint off, a lintOptions block is appended to the splits text so it expands in
			// the same place. The entry is removed and added again to replace its value.
			if (!lintOK)
			{
				string current = env["YYAndroidSplits"];
				current += "\r\nlintOptions {\r\ncheckReleaseBuilds false\r\nabortOnError false\r\n}\r\n";
				env.Remove("YYAndroidSplits");
				env.Add("YYAndroidSplits", current);
			}

			// RootFiles go to the build root. ProjectFiles go to a subfolder named after the
			// package, whose src/main/assets is emptied first.
			Utils.CopyDirectoryExpand(Path.Combine(runPath, "RootFiles"), androidBuildPath, env);
			androidBuildPath = Path.Combine(androidBuildPath, package_name);
			Utils.CleanDirectory(Path.Combine(androidBuildPath, "src/main/assets"));
			Utils.CopyDirectoryExpand(Path.Combine(runPath, "ProjectFiles"), androidBuildPath, env);

			// ABI library folders copied from the templates are emptied for every architecture
			// that was not selected.
			if (0 == (architecture & AndroidUtils.Architecture.ARM7))
				Utils.CleanDirectory(Path.Combine(androidBuildPath, "src/main/jniLibs/armeabi-v7a"));
			if (0 == (architecture & AndroidUtils.Architecture.X86_64))
				Utils.CleanDirectory(Path.Combine(androidBuildPath, "src/main/jniLibs/x86_64"));
			if (0 == (architecture & AndroidUtils.Architecture.ARM64))
				Utils.CleanDirectory(Path.Combine(androidBuildPath, "src/main/jniLibs/arm64-v8a"));

			string assetPath = null;
			string expandedPath = null;

			// Game data goes one of three ways: into a separate install-time asset pack module
			// beside the app module, straight into src/main/assets, or, for APK expansion, into a
			// staging folder that later becomes a zip.
			if (bUseDynamicAssetDelivery)
			{
				Utils.CleanDirectory(Path.Combine(androidBuildPath, "..", "DynamicAssetDeliveryFiles"));
				Utils.CleanDirectory(Path.Combine(androidBuildPath, "src/main/assets"));
				Directory.CreateDirectory(Path.Combine(androidBuildPath, "..", "DynamicAssetDeliveryFiles", "src/main/assets"));
				File.Copy(sGameZip, Path.Combine(androidBuildPath, "..", "DynamicAssetDeliveryFiles", "src/main/assets", "game.droid"), true);

				// Writes the asset pack module's build.gradle; its packName matches the assetPacks
				// entry set in env above.
				StreamWriter daFile = File.CreateText(Path.Combine(androidBuildPath, "..", "DynamicAssetDeliveryFiles", "build.gradle"));
				daFile.WriteLine("apply plugin: 'com.android.asset-pack'");
				daFile.WriteLine("assetPack {");
				daFile.WriteLine("      packName = \"DynamicAssetDeliveryFiles\" // Directory name for the asset pack");
				daFile.WriteLine("      dynamicDelivery {");
				daFile.WriteLine("          deliveryType = \"install-time\"");
				daFile.WriteLine("      }\n}\n  ");
				daFile.Close();
			}
			else if (!bUseExpansion)
			{
				Directory.CreateDirectory(Path.Combine(androidBuildPath, "src/main/assets"));
				File.Copy(sGameZip, Path.Combine(androidBuildPath, "src/main/assets", "game.droid"), true);
			}
			else
			{
				// We will create an extra zip and copy it to the build location, abuse the existing CopyDir util to keep zip structure
				assetPath = BuildEnv.GetVariable("outputFolder") + "_assets";
				// The staging folder sits next to the output folder with an _assets suffix. The
				// game data is moved, not copied, into its assets subfolder.
				Utils.CleanDirectory(assetPath);
				Utils.ForceDirectories(assetPath);

				expandedPath = Path.Combine(assetPath, "assets");
				Utils.ForceDirectories(expandedPath);
				File.Move(sGameZip, Path.Combine(expandedPath, "game.droid"));
			}

			// Native libraries produced by the compiler go to jniLibs before the lib folder is
			// emptied below.
			if (Directory.Exists(Path.Combine(BuildEnv.GetVariable("outputFolder"), "lib")))
			{
				Utils.CopyDirectory(Path.Combine(BuildEnv.GetVariable("outputFolder"), "lib"), Path.Combine(androidBuildPath, "src/main/jniLibs"), "");
			}

			Console.WriteLine("DoSplash");
			AndroidUtils.DoSplashScreen(Path.Combine(androidBuildPath, "src/main/assets"), mOptionTarget);
			Console.WriteLine("DoIcon");
			AndroidUtils.DoIcons(Path.Combine(androidBuildPath, "src/main/res"), mOptionTarget);

			// The game data, texture PNGs, the .exe and lib are removed from the output folder so
			// the copy below does not take them in again as assets.
			File.Delete(sGameZip);

			Utils.DeleteFiles(BuildEnv.GetVariable("outputFolder"), "texture_*.png");

			File.Delete(sExeFile);
			Utils.CleanDirectory(Path.Combine(BuildEnv.GetVariable("outputFolder"), "lib"));

			// The remaining output files go to the same place as the game data, with spaces in
			// their names turned into underscores.
			if (bUseDynamicAssetDelivery)
			{
				Utils.CopyDirectorySpaceToUnderbar(BuildEnv.GetVariable("outputFolder"), Path.Combine(androidBuildPath, "..", "DynamicAssetDeliveryFiles", "src/main/assets"), "");
			}
			else if (!bUseExpansion)
			{
				Utils.CopyDirectorySpaceToUnderbar(BuildEnv.GetVariable("outputFolder"), Path.Combine(androidBuildPath, "src/main/assets"), "");
			}
			else
			{
				Utils.CopyDirectorySpaceToUnderbar(BuildEnv.GetVariable("outputFolder"), expandedPath, "");
				// For expansion the zip sits beside the target as <target name>-assets.zip.
				string expansionFile = Path.Combine(Path.GetDirectoryName(sTargetFile), Path.GetFileNameWithoutExtension(sTargetFile)) + "-assets.zip";
				File.Delete(expansionFile);
				Utils.MakeZipFile(assetPath, expansionFile, ".ogg");
			}

			// The JDK, SDK and NDK locations from AndroidPaths are exported as environment
			// variables before Gradle runs.
			YYDictionary<string, string> gradleEnv = new YYDictionary<string, string>
			{
				{ "JAVA_HOME", AndroidUtils.AndroidPaths["jdk_location"] as string },
				{ "ANDROID_HOME", AndroidUtils.AndroidPaths["sdk_location"] as string },
				{ "ANDROID_NDK_HOME", AndroidUtils.AndroidPaths["ndk_location"] as string }
			};
			BuildEnv.SetEnvironmentVariables(gradleEnv);

			// Copy gradle stuff to temp directory to avoid lock issues in the build and RootFiles
			Utils.CopyDirectoryExpand(Path.Combine(runPath, "gradle"), Path.Combine(androidBuildPath, "gradle"), env);

			string params_string = "";
			string output_file = BuildEnv.GetVariable("targetFile");

			// Task choice: .aab targets always run bundleRelease, other targets run assembleDebug
			// or assembleRelease by the debug flag. A debug APK with lint off runs "build
			// assembleDebug  -x lint ".
			bool build_bundle = false;
			if (Path.GetExtension(output_file) == ".aab")
			{
				params_string = " bundleRelease ";
				build_bundle = true;
			}
			else if (!Program.IsDebug)
			{
				params_string = " assembleRelease ";
			}
			else
			{
				params_string = " assembleDebug ";
			}

			if (lintOK)
			{
				params_string += " lint ";
			}
			else
			{
				params_string += " -x lint ";
			}

			// The Unix wrapper script is used on Linux and macOS, the batch file elsewhere.
			string gradle_tool_filename = Program.s_runningOnLinux || Program.s_runningOnMac ? "gradlew" : "gradlew.bat";

			PreGradleStep();

			// The wrapper sits under the package folder but runs in the build root, where
			// RootFiles were expanded.
			Command.ExecuteCommandSync(Path.Combine(androidBuildPath, "gradle", gradle_tool_filename), " build " + params_string, true, sBuildPath);

			//move the result
			if (build_bundle)
			{
				// The old bundle is deleted first. Both release bundle names are tried; if neither
				// exists, a message is printed and no bundle is left at the target.
				File.Delete(output_file);
				if (File.Exists(Path.Combine(androidBuildPath, "build", "outputs", "bundle", "release", package_name + "-release.aab")))
				{
					File.Copy(Path.Combine(androidBuildPath, "build", "outputs", "bundle", "release", package_name + "-release.aab"), output_file);
				}
                else if (File.Exists(Path.Combine(androidBuildPath, "build", "outputs", "bundle", "release", package_name + ".aab")))
                {
                    File.Copy(Path.Combine(androidBuildPath, "build", "outputs", "bundle", "release", package_name + ".aab"), output_file);
                }
				else
				{
					var failedPath = Path.Combine(androidBuildPath, "build", "outputs", "bundle", "release");
					Console.WriteLine("Igor unable to find generated bundle file at {0}.", failedPath);
				}
			}
			else
			{
				// The universal APK is taken, for a release build
				// <package>/build/outputs/apk/release/<package>-universal-release.apk.
				File.Delete(sTargetFile);
				File.Copy(Path.Combine(androidBuildPath, "build", "outputs", "apk", Program.IsDebug ? "debug" : "release", package_name+"-universal-"+(Program.IsDebug ? "debug" : "release")+".apk"), sTargetFile);
			}

			// Gradle is stopped after the build, as Clean also does before deleting the folders.
			AndroidUtils.StopGradle(androidBuildPath);

			Console.WriteLine("Igor complete.");
			return sTargetFile;

		}

		/// <summary>
		/// Launches RunnerActivity over adb on AndroidUtils.TargetDevice and streams its log,
		/// filtered to the tags from option_android_logcat plus AndroidUtils.androidlogcat.
		/// </summary>
		public void AndroidRun_Command()
		{
			string packageName = AndroidUtils.GetPackageName(mOptionTarget);
			string activityName = "RunnerActivity";

			// Newlines become spaces and runs of spaces collapse: "A:V\n B:V" gives "A:V  B:V",
			// then "A:V B:V".
			string logcatString = (AndroidUtils.PlatformOptions["option_" + mOptionTarget + "_logcat"] as string) + " " + AndroidUtils.androidlogcat;
			logcatString = logcatString.Replace("\n", " ");

			while (logcatString.Contains("  "))
				logcatString = logcatString.Replace("  ", " ");

			// The log is cleared before launch so a failure dump shows only this launch. am start
			// -W waits for the launch to finish.
			Command.ExecuteCommandSync(AndroidUtils.adb_path, "-s \"" + AndroidUtils.TargetDevice + "\" logcat -c", false);
			Command.ExecuteCommandSync(AndroidUtils.adb_path, "-s \"" + AndroidUtils.TargetDevice + "\" shell am start -W -a android.intent.action.MAIN -n " + packageName + "/." + activityName, true);

			// Check for app running on target head
			if (!ProcessIsRunningOnTarget(packageName))
			{
				//Get debug info in case of failures
				Command.ExecuteCommandSync(AndroidUtils.adb_path, "-s \"" + AndroidUtils.TargetDevice + "\" logcat -d " + logcatString + " *:S", true);
				Console.WriteLine("Failed to launch package on target device");
				Program.Exit(1);
			}

			// Without -d, logcat keeps streaming instead of dumping and returning. *:S silences
			// every tag not named in the filter.
			Command.ExecuteCommandSync(AndroidUtils.adb_path, "-s \"" + AndroidUtils.TargetDevice + "\" logcat " + logcatString + " *:S", true);
		}

		/// <summary>
		/// Looks for the package in adb shell ps output. A line counts only if it splits into
		/// exactly nine space- or tab-separated columns, and its ninth column must equal
		/// processName exactly. Lines with any other column count are skipped.
		/// </summary>
		private bool ProcessIsRunningOnTarget(string processName)
		{
			StringBuilder sb = new StringBuilder();
			Command.ExecuteCommandSyncGetOutput(AndroidUtils.adb_path, "-s \"" + AndroidUtils.TargetDevice + "\" shell ps", sb, false);
			string cresult = sb.ToString();

			List<string> processInfoList = cresult.Split(new char[] { '\r', '\n' }).Where(x => !String.IsNullOrWhiteSpace(x)).ToList();
			foreach (string processInfo in processInfoList)
			{
				List<string> columns = processInfo.Split(new char[] { ' ', '\t' }).Where(x => !String.IsNullOrWhiteSpace(x)).ToList();
				if (columns.Count() == 9)
				{
					if (columns[8] == processName)
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Stops the Gradle daemon through the cached wrapper, if one is there, before base.Clean
		/// deletes the cache. PreCleanStep and PostCleanStep are called here and again inside
		/// base.Clean, but their static counters let each hook run only once.
		/// </summary>
		public override void Clean()
		{
			PreCleanStep();
			string gradle_tool_filename = Program.s_runningOnLinux || Program.s_runningOnMac ? "gradlew" : "gradlew.bat";

			string tempDir = Path.Combine(BuildEnv.MacroExpand("${project_cache_directory_name}", null), mRunnerTarget, BuildEnv.GetVariable("config"), AndroidUtils.GetPackageName(mOptionTarget));

			if (File.Exists(Path.Combine(tempDir, "gradle", gradle_tool_filename)))
			{
				//end gradle to release file block
				Command.ExecuteCommandSync(Path.Combine(tempDir, "gradle", gradle_tool_filename), " --stop ", false);
				// A short pause after --stop before the folders are deleted.
				System.Threading.Thread.Sleep(100);
			}

			base.Clean();
			PostCleanStep();
		}

		/// <summary>
		/// The parameterless Compile produces a non-exe build through Compile(false).
		/// </summary>
		public override void Compile()
		{
			Compile(false);
		}

		/// <summary>
		/// Loads platform options and Android paths, then takes one of three paths. A rerun only
		/// relaunches. YYC builds with Gradle, installs and launches. VM deploys, extracts
		/// game.yydebug, attaches the IDE debugger in debug builds, then launches.
		/// </summary>
		public override void Run()
		{
			PreRunStep();

			Console.WriteLine("PlatformOptions");
			AndroidUtils.SetAndroidPlatformOptions(BuildEnv.GetVariable("platformConfig"), BuildEnv.GetVariable("mainConfig"), mOptionTarget);
			AndroidUtils.SetAndroidPaths(mPreferenceTarget);

			if (Program.IsRerun)
			{
				Console.WriteLine("Igor complete.");
				// Non deploy path
				AndroidRun_Command();
				return;
			}

			if (Program.Runtime == "YYC")
			{
				string output_filename = CreateTargetExe();
				PostRunStep();
				AndroidUtils.InstallAPKOnDevice(output_filename, AndroidUtils.GetPackageName(mOptionTarget), "RunnerActivity", APKFullInstall);
				// Now run via adb
				AndroidRun_Command();
			}
			else
			{
				Deploy(false);

				// game.yydebug is extracted from the deployed asset zip into the output folder,
				// where the debug branch reads it.
				Utils.ExtractYYDebugFile(Path.Combine(BuildEnv.GetVariable("outputFolder"), "GameAssetsDROID.zip"));

				if (Program.IsDebug)
				{
					string yyDebugFile = Path.Combine(BuildEnv.GetVariable("outputFolder"), "game.yydebug");
					Utils.LaunchIDEDebugger(AndroidUtils.DeviceGetIpAddress(), yyDebugFile, false);
				}

				PostRunStep();

				AndroidRun_Command();
			}
		}

		/// <summary>
		/// Builds the distributable at targetFile: YYC through CreateTargetExe, VM through
		/// CreateAPK, whose file is also added to Program.Manifest. With package_launch true, a
		/// device attached and a non-.aab target, it is installed and launched. adb is stopped at
		/// the end either way.
		/// </summary>
		public override void Package()
		{
			Console.WriteLine("PlatformOptions");
			AndroidUtils.SetAndroidPlatformOptions(BuildEnv.GetVariable("platformConfig"), BuildEnv.GetVariable("mainConfig"), mOptionTarget);
			AndroidUtils.SetAndroidPaths(mPreferenceTarget);
			AndroidUtils.IsPackageBuild = true;

			string sAPKFileName = BuildEnv.GetVariable("targetFile");

			PrePackageStep();

			if (Program.Runtime == "YYC")
			{
				CreateTargetExe();
			}
			else
			{
				Compile(true);

				YYDictionary<string, string> env = AndroidUtils.CreateAndroidEnvironment(mOptionTarget);

				Utils.CleanDirectory(Path.Combine(BuildEnv.GetVariable("outputFolder"), "assets"));
				Directory.CreateDirectory(Path.Combine(BuildEnv.GetVariable("outputFolder"), "assets"));

				if (File.Exists(sAPKFileName))
				{
					File.Delete(sAPKFileName);
				}

				Console.WriteLine("DoSplash");
				AndroidUtils.DoSplashScreen(Path.Combine(BuildEnv.GetVariable("outputFolder"), "assets"), mOptionTarget);
				Console.WriteLine("DoIcon");
				AndroidUtils.DoIcons(Path.Combine(BuildEnv.GetVariable("outputFolder"), "res"), mOptionTarget);

				AndroidUtils.CreateAPK(env, sAPKFileName, true, mOptionTarget, this);
				Program.Manifest.Add(sAPKFileName);
			}

			PostPackageStep();

			// Boolean.Parse throws if package_launch holds anything other than true or false.
			if (BuildEnv.HasVariable("package_launch") && Boolean.Parse(BuildEnv.GetVariable("package_launch")) && AndroidUtils.IsAndroidDeviceConnected() && Path.GetExtension(sAPKFileName)!=".aab")
			{
				AndroidUtils.InstallAPKOnDevice(sAPKFileName, AndroidUtils.GetPackageName(mOptionTarget), "RunnerActivity", APKFullInstall);
				Console.WriteLine("Igor complete.");
				AndroidRun_Command();
			}

			AndroidUtils.StopADB();
		}

		/// <summary>
		/// Picks the target device, force-stops the package, then stops adb.
		/// </summary>
		public override void Stop()
		{
			AndroidUtils.SetAndroidTargetDevice();

			string packageName = AndroidUtils.GetPackageName(mOptionTarget);

			Command.ExecuteCommandSync(AndroidUtils.adb_path, "-s \"" + AndroidUtils.TargetDevice + "\" shell am force-stop " + packageName, true);

			AndroidUtils.StopADB();

			Console.WriteLine("Igor complete.");
		}

		/// <summary>
		/// Assembles asset compiler arguments from the config name and runtime. VM gives /m=android
		/// plus /studio and /cvm. YYC gives /m=llvm-android and a /llvmSource pointing at
		/// &lt;runtimeLocation&gt;/yyc/. The quoted project path is always the last argument.
		/// </summary>
		public static string GetBuildOptions(string active_config, string runtime)
		{
			string cfg = string.Format("/cfg=\"{0}\"", active_config);

			string machineTypeName = "android";
			if (runtime == "YYC")
			{
				machineTypeName = "llvm-android";
			}
			string targ = string.Format("/m={1} /tgt={0}", Targets.TargetMask["android"], machineTypeName);
			if (runtime == "YYC")
			{
				targ += string.Format(" /llvmSource=\"{0}/yyc/\" ", BuildEnv.variables["runtimeLocation"]);
			}
			else
			{
				targ += " /studio ";
			}

			string funcs_file = Path.Combine(BuildEnv.Macros["project_cache_directory_name"] as string, "functionsUsed.txt");
			string bp_file = Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "BaseProject", "BaseProject.yyp");
			string outFolder = BuildEnv.GetVariable("outputFolder");
			string opt_params = Program.CommonBuildOptions + " "+targ+" /nodnd " + cfg + " /fU=\"" + funcs_file + "\" /o=\"" + outFolder + "\" /optionsini=\"" + Path.Combine(outFolder, "options.ini") + "\" ";

			if (runtime != "YYC")
			{
				opt_params += " /cvm ";
			}
			opt_params += "/baseproject=\"" + bp_file + "\" \"" + BuildEnv.GetVariable("projectPath") + "\"";
			return opt_params;
		}

	/// <summary>
	/// Android reports that it needs local settings.
	/// </summary>
	public override bool RequiresLocalSettings ()
	{
		return true;
	}
	}
}
