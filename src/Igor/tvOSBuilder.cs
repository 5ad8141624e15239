/*
 * Builds, packages, runs and cleans a tvOS target. The asset compiler runs locally, and Xcode
 * tools run on a Mac through the shared SSH.s_putty connection, which is LocalSSH when already on
 * a Mac without full credentials. The constructor resolves the Mac credentials from the tvos
 * device settings, falling back to the linked mac host. It then connects, creates the remote
 * output folder and compares the target device's OS with the installed tvOS SDK. Compile and
 * Package both write options.ini through IniFile before invoking the asset compiler. Run hands the
 * output to MacUtils.tvosSendAndRunXCode. DetectDevices and DetectSimulators turn xcrun output
 * into JSON device lists in the compile output file.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Security.Cryptography;

using Microsoft.Win32;

using Newtonsoft.Json;

#endregion

namespace Igor
{
    /// <summary>
    /// Target builder for tvOS. Every instance reassigns the static SSH.s_putty and
    /// MacUtils.hostname in its constructor, so the connection state is process-wide rather than
    /// per instance.
    /// </summary>
    internal class tvOSBuilder : BaseTargetBuilder
    {
        /// <summary>
        /// SSH login for the Mac. It is empty when neither the tvos device nor its linked mac host
        /// supplies one.
        /// </summary>
        private string username;
        /// <summary>
        /// Mac host to connect to. An empty value on a Mac selects LocalSSH instead of a real SSH
        /// session.
        /// </summary>
        private string hostname;
        /// <summary>
        /// Plain-text Mac password, replaced by the decrypted encrypted_password when one exists.
        /// The YYC archive paths also use it to unlock the keychain before xcodebuild.
        /// </summary>
        private string password;
        /// <summary>
        /// Optional device IP from the tvos settings. Run passes it to tvosSendAndRunXCode only in
        /// debug builds; otherwise it passes null.
        /// </summary>
        private string m_deviceIP;
        /// <summary>
        /// Machine-wide suppress_build setting. When true, the Xcode steps only open the project or
        /// workspace instead of building and archiving it.
        /// </summary>
        private bool m_suppressBuild;
        /// <summary>
        /// Remote output root plus TVOS_OUTPUT_MONIKER. It is set in the constructor only when
        /// platformConfig exists, and otherwise stays null.
        /// </summary>
        private string remote_install_path;

        /// <summary>
        /// The YYC runtime maps to llvm-tvos and any other runtime maps to tvos.
        /// GettvOSBuildOptions repeats the same mapping for its machine argument.
        /// </summary>
        public override string MachineTypeName()
        {
            string machineName = "tvos";
            if (Program.Runtime == "YYC")
                machineName = "llvm-tvos";
            return machineName;
        }

        /// <summary>
        /// Tri-state cache: null until IsUsingCocoaPods first runs, then fixed for the rest of the
        /// process. Extension changes after the first call are therefore not seen.
        /// </summary>
        private static bool? isUsingCocoaPodsCached = default(bool?);

        // Returns true if we detect this project as using cocoapods via inclusion of known definitions
        private static bool IsUsingCocoaPods()
        {
            if (isUsingCocoaPodsCached != null)
                return (bool)isUsingCocoaPodsCached;
            // The cache is set to false before scanning. With no extensions, or none carrying the
            // tag, the cached answer stays false.
            isUsingCocoaPodsCached = false;
            foreach (GMExtension myExt in Program.GameOptions.Extensions)
            {
                // Each extension's descriptor is read as JSON from <ExtensionDir>/<Name>.yy.
                string path = Path.Combine(myExt.ExtensionDir, myExt.Name + ".yy");
                YYDictionary<string, object> info = BuildEnv.GetJsonOptions(path);
                // A missing or non-string tvoscodeinjection value becomes the empty string, which
                // can never contain the tag. The first extension containing the tag ends the scan.
                string tvOSCode = (info.GetValueOrDefault("tvoscodeinjection", "") as string) ?? "";
                if (tvOSCode.Contains("<YYTvosCocoaPods>"))
                {
                    isUsingCocoaPodsCached = true;
                    break;
                }
            }
            return (bool)isUsingCocoaPodsCached;
        }

        // Quotes a value for safe use as a single shell argument
        private static string ShellQuote(string value)
        {
            // Wraps the value in single quotes and rewrites each embedded quote as '\'' (close,
            // escaped quote, reopen). For example, it's becomes 'it'\''s', and null becomes ''.
            return "'" + (value ?? "").Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Folder appended under the configured output directory: GM_TVOS/ plus the macro-expanded
        /// project name, with spaces and parentheses turned into underscores. For example, "My Game
        /// (1)" gives GM_TVOS/My_Game__1_.
        /// </summary>
        public static string TVOS_OUTPUT_MONIKER
        {
            get
            {
                string project_name = BuildEnv.MacroExpand("${project_name}");
                project_name = project_name.Replace(" ", "_").Replace("(", "_").Replace(")", "_");
                return "GM_TVOS/" + project_name;
            }
        }


        /// <summary>
        /// Order matters here: credentials are resolved first, then the SSH connection is opened.
        /// Only then can the remote folder be created and the device and SDK versions queried,
        /// since those steps run commands through that connection.
        /// </summary>
        public tvOSBuilder()
        {
            // Build types beginning with detect, in any case, are device-detection runs. Only
            // these, and only when not on a Mac, fall back to the mac device settings if no tvos
            // device is configured.
            bool isDetection = Program.BuildType.ToLower().StartsWith("detect");
            YYDictionary<string, object> targetOptions = BuildEnv.GetDevice("tvos", isDetection);
            if ((targetOptions == null || targetOptions.Count == 0) && isDetection && !Program.s_runningOnMac)
            {
                targetOptions = BuildEnv.GetDevice("mac", false);
            }
            // Boolean.Parse throws if the setting is not "True" or "False"; a missing one is False.
            m_suppressBuild = Boolean.Parse(BuildEnv.GetPlatformSetting("machine.Platform Settings.tvOS.suppress_build", "False"));

            // Each connection field defaults to empty when its key is absent. A present but
            // non-string value becomes null through the as cast.
            if (targetOptions != null && targetOptions.ContainsKey("hostname"))
                hostname = targetOptions["hostname"] as string;
            else
                hostname = "";

            if (targetOptions != null && targetOptions.ContainsKey("username"))
                username = targetOptions["username"] as string;
            else
                username = "";

            if (targetOptions != null && targetOptions.ContainsKey("password"))
                password = targetOptions["password"] as string;
            else
                password = "";

            if (targetOptions != null && targetOptions.ContainsKey("deviceIP"))
                m_deviceIP = targetOptions["deviceIP"] as string;
            else
                m_deviceIP = string.Empty;

            // Have to descramble the SSH passwords from local devices ini file.
            if (targetOptions != null && targetOptions.ContainsKey("encrypted_password"))
                password = Utils.Decrypt(targetOptions["encrypted_password"] as string, BuildEnv.License["email"]);

            // When not running on a Mac, a missing hostname, username or password pulls all of
            // them from the mac host named by the device's hostmac entry. There, an encrypted
            // password is preferred over a plain one. If that host is not listed, the credentials
            // are left as they were.
            if (!Program.s_runningOnMac && targetOptions != null)
            {
                //
                // If we don't have parameters for xcode server connection grab them from the Mac host we are cocoapods connected to
                //
                if (hostname == "" || username == "" || password == "")
                {
                    YYDictionary<string, object> macHosts = BuildEnv.Devices["mac"] as YYDictionary<string, object>;
                    if (macHosts.ContainsKey(targetOptions["hostmac"] as string))
                    {
                        YYDictionary<string, object> macHostSettings = macHosts[targetOptions["hostmac"] as string] as YYDictionary<string, object>;
                        hostname = macHostSettings["hostname"] as string;
                        username = macHostSettings["username"] as string;
                        if (macHostSettings.ContainsKey("encrypted_password"))
                            password = Utils.Decrypt(macHostSettings["encrypted_password"] as string, BuildEnv.License["email"]);
                        else if (macHostSettings.ContainsKey("password"))
                            password = macHostSettings["password"] as string;
                    }
                }
            }

            // On a Mac with any credential missing, commands run locally through LocalSSH. In
            // every other case, including a Mac with full credentials, RealSSH is used.
            if (Program.s_runningOnMac && (hostname == "" || username == "" || password == ""))
                SSH.s_putty = new LocalSSH();
            else
                SSH.s_putty = new RealSSH();

            // The host is stored on MacUtils before Connect, so later MacUtils commands target the
            // same machine as SSH.s_putty.
            MacUtils.hostname = hostname;

            SSH.s_putty.Connect(username, hostname, password);

            // Without platformConfig, construction stops here. remote_install_path stays null, and
            // no folder or device checks are made.
            if (!BuildEnv.HasVariable("platformConfig"))
                return;

            YYDictionary<string, object> PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
            // Example: an option of ~/out dir, with homedir /Users/dev, gives /Users/dev/out_dir.
            // Spaces are replaced before ~/ is expanded, so spaces inside the home directory
            // survive. No macro expansion is applied on this path.
            remote_install_path = (PlatformOptions["option_tvos_output_dir"] as string)
                .Replace(" ", "_")
                .Replace("~/", SSH.s_putty.homedir + "/")
                .Replace("(", "_")
                .Replace(")", "_");
            remote_install_path = remote_install_path + "/" + TVOS_OUTPUT_MONIKER;
            // mkdir -p creates every missing level and succeeds if the folder already exists. This
            // lets repeated builds reuse it.
            MacUtils.RunCommandOnMac(BuildEnv.GetVariable("runtimeLocation"), "mkdir -p " + remote_install_path, true);

            // Without a targetDevice, the device-version and SDK comparison below is skipped.
            if (!BuildEnv.HasVariable("targetDevice"))
                return;

            Version deviceOSVersion = null;
            var device = BuildEnv.GetVariable("targetDevice");

            // For build without physical device, skip device detection and version checking
            if (device == "00000000-0000000000000000")
            {
                // This identifier is the build-only entry that DetectDevices always appends, so
                // choosing that entry reaches this early return.
                System.Console.WriteLine("Using fake device for build without physical device - skipping version check");
                return;
            }

            // xcdevice list prints a JSON array, and stderr is merged into it. Output that is not
            // valid JSON makes deserialisation throw, and the catch below only logs it.
            var devices = MacUtils.RunCommandOnMac(BuildEnv.GetVariable("runtimeLocation"), "xcrun xcdevice list 2>&1", false);
            try
            {
                var deviceList = JsonConvert.DeserializeObject<List<YYDictionary<string, object>>>(devices);
                foreach (var dev in deviceList)
                {
                    // Only the entry whose identifier equals targetDevice is used. Its
                    // operatingSystemVersion is cut at the first space, so "17.2 (abc)" parses as
                    // 17.2. A missing or unparsable version leaves deviceOSVersion null.
                    if (dev.ContainsKey("identifier") && (dev["identifier"] as string) == device)
                    {
                        if (!dev.ContainsKey("operatingSystemVersion"))
                            break;
                        var osVersion = (dev["operatingSystemVersion"] as string);
                        var index = osVersion.IndexOf(' ');
                        if (!Version.TryParse((index > 0) ? osVersion.Substring(0, index) : osVersion, out deviceOSVersion))
                            break;
                        Console.WriteLine("Device is on os {0}", deviceOSVersion.ToString());
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to parse device information: {ex.Message}");
            }

            // If the device was not found, Xcode is opened on the Mac and the list is fetched and
            // parsed once more with the same rules. A second miss produces only a warning, not an
            // error.
            if (deviceOSVersion == null)
            {
                Console.WriteLine("Can't find device, launching Xcode");
                MacUtils.RunCommandOnMac(BuildEnv.GetVariable("runtimeLocation"), "open -a Xcode", true);
                devices = MacUtils.RunCommandOnMac(BuildEnv.GetVariable("runtimeLocation"), "xcrun xcdevice list 2>&1", false);
                try
                {
                    var deviceList = JsonConvert.DeserializeObject<List<YYDictionary<string, object>>>(devices);
                    foreach (var dev in deviceList)
                    {
                        if (dev.ContainsKey("identifier") && (dev["identifier"] as string) == device)
                        {
                            if (!dev.ContainsKey("operatingSystemVersion"))
                                break;
                            var osVersion = (dev["operatingSystemVersion"] as string);
                            var index = osVersion.IndexOf(' ');
                            if (!Version.TryParse((index > 0) ? osVersion.Substring(0, index) : osVersion, out deviceOSVersion))
                                break;
                            Console.WriteLine("Device is on os {0}", deviceOSVersion.ToString());
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to parse device information after launching Xcode: {ex.Message}");
                }

                if (deviceOSVersion == null)
                    Console.WriteLine("Warning: Still can't find device, please check it is connected to {0}", hostname);
            }

            // The pipeline keeps the line after the tvOS SDKs heading and takes its second
            // space-separated field. Output that does not parse as a Version is ignored, which
            // also skips the comparison below.
            string sdkOutput = MacUtils.RunCommandOnMac(BuildEnv.GetVariable("runtimeLocation"), "xcodebuild -showsdks | grep tvOS.SDKs -A1 | tail -n1 | cut -d' ' -f2", true);
            Version sdkVersion = null;
            if (Version.TryParse(sdkOutput, out sdkVersion))
                Console.WriteLine("tvOS SDK is {0}", sdkVersion);

            // Only major numbers are compared. A device on 18.1 with SDK 17.5 throws, while a
            // device on 17.6 with SDK 17.0 passes. Both versions must be known for the check to
            // run.
            if (deviceOSVersion != null && sdkVersion != null && deviceOSVersion.Major > sdkVersion.Major)
            {
                // Throw an error that the IDE can handle
                throw new Exception(Program.IDEErrorString + "Xcode install supports tvOS SDK " + sdkVersion.ToString() + " but this device is on " + deviceOSVersion.ToString());
            }
        }


        /// <summary>
        /// Writes a [tvOS] section to &lt;outputFolder&gt;/options.ini from the platformConfig
        /// JSON. Compile and Package pass this path to the asset compiler through /optionsini, so
        /// it must run before the compiler in both.
        /// </summary>
        public void IniFile()
        {
            StringBuilder sb = new StringBuilder();
            System.Console.WriteLine("PlatformOptions");
            YYDictionary<string, object> PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
            sb.AppendLine("[tvOS]");
            sb.AppendLine("AppId=" + PlatformOptions["option_tvos_bundle_name"]?.ToString());
            sb.AppendLine("Debug=" + (Program.IsDebug ? "True" : "False"));
            sb.AppendLine("DisplayName=\"" + BuildEnv.MacroExpand(PlatformOptions["option_tvos_display_name"] as string) + "\"");
            // VersionNumUtil splits the version option into the major, minor and build parts
            // written below.
            var versionDictionary = VersionNumUtil.GetVersionDictionary(PlatformOptions["option_tvos_version"] as string);

            sb.AppendLine("MajorVersion=\"" + versionDictionary["major"]?.ToString() + "\"");
            sb.AppendLine("MinorVersion=\"" + versionDictionary["minor"]?.ToString() + "\"");
            sb.AppendLine("BuildVersion=\"" + versionDictionary["build"]?.ToString() + "\"");
            // The build number must be stored as a JSON integer. The unboxing cast to Int64 throws
            // for any other type, including a string.
            sb.AppendLine("BuildNumber=\"" + ((System.Int64)PlatformOptions["option_tvos_build_number"]).ToString() + "\"");
            sb.AppendLine("Icon_400=\"" + BuildEnv.MacroExpand(PlatformOptions["option_tvos_icon_400"] as string) + "\"");
            sb.AppendLine("Icon_400_2x=\"" + BuildEnv.MacroExpand(PlatformOptions["option_tvos_icon_400_2x"] as string) + "\"");
            sb.AppendLine("Icon_1280=\"" + BuildEnv.MacroExpand(PlatformOptions["option_tvos_icon_1280"] as string) + "\"");

            sb.AppendLine("TopShelf=\"" + BuildEnv.MacroExpand(PlatformOptions["option_tvos_topshelf"] as string) + "\"");
            sb.AppendLine("TopShelf_2x=\"" + BuildEnv.MacroExpand(PlatformOptions["option_tvos_topshelf_2x"] as string) + "\"");

            sb.AppendLine("TopShelf_Wide=\"" + BuildEnv.MacroExpand(PlatformOptions["option_tvos_topshelf_wide"] as string) + "\"");
            sb.AppendLine("TopShelf_Wide_2x=\"" + BuildEnv.MacroExpand(PlatformOptions["option_tvos_topshelf_wide_2x"] as string) + "\"");

            sb.AppendLine("Splash=\"" + BuildEnv.MacroExpand(PlatformOptions["option_tvos_splashscreen"] as string) + "\"");
            sb.AppendLine("Splash_2x=\"" + BuildEnv.MacroExpand(PlatformOptions["option_tvos_splashscreen_2x"] as string) + "\"");
            // Convert.ToString accepts any boxed number here, and a null value becomes an empty
            // SplashTime.
            sb.AppendLine("SplashTime=\"" + System.Convert.ToString(PlatformOptions["option_tvos_splash_time"]) + "\"");

            // EnableAppleSignIn is written only when the option exists. True writes -1 and false
            // writes an empty value.
            if (PlatformOptions.ContainsKey("option_tvos_apple_sign_in"))
                sb.AppendLine("EnableAppleSignIn=" + (((bool)PlatformOptions["option_tvos_apple_sign_in"]) ? "-1" : "")); // Xcode uses -1 for boolean true

            // Use default Apple team if none set for this game
            string teamId = (PlatformOptions["option_tvos_team_id"] as string);
            // A team id that is null, empty or whitespace falls back to the machine-wide
            // default_team_id setting.
            if (String.IsNullOrWhiteSpace(teamId))
                teamId = BuildEnv.GetPlatformSetting("machine.Platform Settings.tvOS.default_team_id");
            sb.AppendLine("TeamIdentifier=\"" + teamId + "\"");

            // If cocoapods is used then the executable is placed within a folder buried in the pods folder
            sb.AppendLine("CocoapodsEnabled=" + (IsUsingCocoaPods() ? "True" : "False"));
            // A missing broadcast option means off. A present value must be a bool, or the cast
            // throws.
            bool useBroadcast = PlatformOptions.ContainsKey("option_tvos_enable_broadcast") ? (bool)PlatformOptions["option_tvos_enable_broadcast"] : false;
            sb.AppendLine("BroadcastEnabled=" + (useBroadcast ? "True" : "False"));

            // Minimum OS version
            string minVersion = "";
            // The MinVersion line is always written. It stays empty unless a non-empty string
            // option is set, and any macros in it are expanded.
            if (PlatformOptions.ContainsKey("option_tvos_min_version") && !String.IsNullOrEmpty(PlatformOptions["option_tvos_min_version"] as string))
            {
                minVersion = PlatformOptions["option_tvos_min_version"] as string;
            }
            sb.AppendLine("MinVersion=" + BuildEnv.MacroExpand(minVersion));

            // Extension specific plist stuff, like remote notifications and entitlements
            var additions = new List<string>();
            // Extensions add their own raw lines, which are appended one per line after the
            // built-in keys.
            Program.GameOptions.ProcessExtensionOptions(ref additions);
            foreach (var add in additions)
            {
                sb.AppendLine(add);
            }

            String iniFile = Path.Combine(BuildEnv.GetVariable("outputFolder"), "options.ini");

            // Any previous options.ini is removed, and the output folder is created if missing, so
            // the file holds only this run's settings.
            if (File.Exists(iniFile))
            {
                File.Delete(iniFile);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(iniFile));
            File.WriteAllText(iniFile, sb.ToString());
        }

        /// <summary>
        /// Runs only when both hostname and username are set. It deletes the macro-expanded remote
        /// output folder, then uninstalls the bundle id from the first available physical Apple TV.
        /// If none is found or the list cannot be parsed, it uninstalls from the booted simulator
        /// instead.
        /// </summary>
        private void tvosClean(string workingFolder, YYDictionary<string, object> PlatformOptions)
        {
            if (!String.IsNullOrEmpty(hostname) && !String.IsNullOrEmpty(username))
            {
                string outputpath = PlatformOptions["option_tvos_output_dir"] as string;
                string tvos_bundle_name = PlatformOptions["option_tvos_bundle_name"] as string;
                outputpath = outputpath + "/" + TVOS_OUTPUT_MONIKER;
                string remote_install_platform_path = BuildEnv.MacroExpand(outputpath);
                MacUtils.RunCommandOnMac(workingFolder, "rm -rf " + Utils.BashEscapeString(remote_install_platform_path), true);
                var deviceOutput = MacUtils.RunCommandOnMac(workingFolder, "xcrun xcdevice list 2>&1", false);
                var physicalTvOSDeviceConnected = false;
                string deviceIdentifier = null;
                try
                {
                    var deviceList = JsonConvert.DeserializeObject<List<YYDictionary<string, object>>>(deviceOutput);
                    foreach (var dev in deviceList)
                    {
                        // A device qualifies only when simulator is false, available is true and
                        // platform is the appletvos platform. Any missing key disqualifies it.
                        bool isSimulator = dev.ContainsKey("simulator") && (bool)dev["simulator"];
                        bool isAvailable = dev.ContainsKey("available") && (bool)dev["available"];
                        bool isTvOSDevice = dev.ContainsKey("platform") && dev["platform"] as string == "com.apple.platform.appletvos";
                        
                        if (!isSimulator && isAvailable && isTvOSDevice)
                        {
                            physicalTvOSDeviceConnected = true;
                            deviceIdentifier = dev.ContainsKey("identifier") ? dev["identifier"] as string : null;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to parse device list: {ex.Message}");
                }
                
                // A physical device found without an identifier falls through to the simulator
                // uninstall. Both uninstall commands run with the flag that the other remote calls
                // in this class set to false.
                if (physicalTvOSDeviceConnected && !string.IsNullOrEmpty(deviceIdentifier))
                    MacUtils.RunCommandOnMac(workingFolder, "xcrun devicectl device uninstall app --device " + deviceIdentifier + " " + Utils.BashEscapeString(tvos_bundle_name), false);
                else
                    MacUtils.RunCommandOnMac(workingFolder, "xcrun simctl uninstall booted " + Utils.BashEscapeString(tvos_bundle_name), false);
            }
        }
        /// <summary>
        /// Order: pre-clean hook, then the base class clears the local output folder, then the
        /// remote folder and installed app are removed, then the post-clean hook runs.
        /// </summary>
        public override void Clean()
        {
            PreCleanStep();
            base.Clean();   // clean outputfolder

            YYDictionary<string, object> PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
            tvosClean(BuildEnv.GetVariable("runtimeLocation"), PlatformOptions);
            PostCleanStep();
        }

        /// <summary>
        /// YYC run path. It passes no remote IP and an empty debug file, unlike the VM path in Run,
        /// then runs the post-run hook.
        /// </summary>
        private void RunYYC()
        {
            YYDictionary<string, object> targetOptions = BuildEnv.GetDevice("tvos", false);
            YYDictionary<string, object> PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));

            // Users request we use per application prompt for each signing rather than store as well
            string certName = "Apple Development";

            string full_src_path = Path.Combine(BuildEnv.GetVariable("outputFolder"), Utils.MakeValidNameNoSquareBrackets(BuildEnv.Macros["project_name"] as string));
            // An explicit targetDevice build variable wins over the device stored in the tvos
            // settings.
            string device = BuildEnv.HasVariable("targetDevice") ? BuildEnv.GetVariable("targetDevice") : targetOptions["device"] as string;
            MacUtils.tvosSendAndRunXCode(
                BuildEnv.GetVariable("runtimeLocation"),
                full_src_path,
                null,
                false,
                certName,
                "tvOS",
                device,
                BuildEnv.GetVariable("lastTargetDevice"),
                m_suppressBuild,
                Utils.MakeValidNameNoSquareBrackets(BuildEnv.Macros["project_name"] as string),
                PlatformOptions,
                "",
                remote_install_path,
                IsUsingCocoaPods()
            );

            PostRunStep();
            System.Console.Out.WriteLine("-----------------------------------------------------------");
        }

        /// <summary>
        /// Computes the remote project root and hands it, with the sanitised project name, to
        /// Program.HandleTvOSExtensions. The root is macro-expanded, spaces become underscores, and
        /// ~/ becomes the SSH home directory.
        /// </summary>
        public void HandleExtensions()
        {
            // Setup source path
            String outputPath = BuildEnv.MacroExpand((BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"))["option_tvos_output_dir"] as string) + "/" + TVOS_OUTPUT_MONIKER);
            outputPath = outputPath.Replace(" ", "_").Replace("~/", SSH.s_putty.homedir + "/");
            string tvos_project_name = Utils.MakeValidNameNoSquareBrackets(BuildEnv.Macros["project_name"] as string);
            Program.HandleTvOSExtensions(outputPath, tvos_project_name);
        }

        /// <summary>
        /// Writes options.ini, runs a minimal remote clean of remote_install_path, then runs the
        /// asset compiler between the pre- and post-build hooks. It finishes by scanning the
        /// functions the game uses.
        /// </summary>
        public override void Compile()
        {
            this.IniFile();
            YYDictionary<string, object> targetOptions = BuildEnv.GetDevice("tvos", false);
            YYDictionary<string, object> PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));

            MacUtils.tvosMinimalClean(
                BuildEnv.GetVariable("runtimeLocation"),
                PlatformOptions,
                remote_install_path
            );

            // Path.Combine with one argument returns it unchanged. Only YYC switches /llvmSource
            // to the yyc subfolder.
            string runtimeFolder = Path.Combine(BuildEnv.GetVariable("runtimeLocation"));
            if (Program.Runtime == "YYC")
                runtimeFolder = Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "yyc");

            string iniFile = Path.Combine(BuildEnv.GetVariable("outputFolder"), "options.ini");
            // The Mac home directory, such as /Users/dev, is read from the Mac's shell and passed
            // as /MacHomeDir.
            string home = MacUtils.RunCommandOnMac(BuildEnv.GetVariable("runtimeLocation"), "echo ~", true);

            string compilerArgs = BuildEnv.GetVariable("assetCompiler");
            // Debug builds add /dbgp with the debugger port, and YYDebug adds /debug. Package adds
            // neither.
            if (Program.IsDebug)
                compilerArgs += " /dbgp=" + BuildEnv.GetVariable("debuggerPort");
            if (Program.YYDebug)
                compilerArgs += " /debug";
            compilerArgs += " /MacHomeDir=\"" + home + "\" /llvmSource=\"" + runtimeFolder + "\" /optionsini=\"" + iniFile + "\"";
            // Build-type arguments are requested with false here, while Package passes true.
            compilerArgs += BuildEnv.GetBuildTypeCommandline(false);

            PreBuildStep();

            Program.ExecuteAssetCompiler(compilerArgs);

            PostBuildStep();

            // functionsUsed.txt in the project cache directory must exist, or ReadAllLines throws.
            // GettvOSBuildOptions points the compiler's /fU output at this same path.
            CheckGMLFunctions(Path.Combine(BuildEnv.Macros["project_cache_directory_name"] as string, "functionsUsed.txt"));
        }

        public override void Run()
        {
            YYDictionary<string, object> targetOptions = BuildEnv.GetDevice("tvos", false);
            YYDictionary<string, object> PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));

            // A rerun skips the pre-run hook, compilation and extension handling, and reuses the
            // previous output.
            if (!Program.IsRerun)
            {
                PreRunStep();
                Compile();
                HandleExtensions();
            }

            // YYC returns through RunYYC and never reaches the zip and debug-file handling below.
            if (Program.Runtime == "YYC")
            {
                RunYYC();
                return;
            }

            String runtimeLocation = BuildEnv.GetVariable("runtimeLocation");
            String outputFolder = BuildEnv.GetVariable("outputFolder");

            String projectZip = Path.Combine(outputFolder, BuildEnv.Macros["project_name"] + ".zip");
            // The YYDebug file is extracted from <outputFolder>/<project_name>.zip, which the
            // compile step is expected to have produced.
            String YYDebugFile = Utils.ExtractYYDebugFile(projectZip);

            // Users request we use per application prompt for each signing rather than store as well
            string certName = "Apple Development";

            string full_src_path = Path.Combine(BuildEnv.GetVariable("outputFolder"), Utils.MakeValidNameNoSquareBrackets(BuildEnv.Macros["project_name"] as string));

            string remote_ip = null;
            // The device IP is forwarded only for debug builds with a non-empty deviceIP;
            // otherwise null is passed.
            if (Program.IsDebug && !String.IsNullOrEmpty(m_deviceIP))
                remote_ip = m_deviceIP;

            string device = BuildEnv.HasVariable("targetDevice") ? BuildEnv.GetVariable("targetDevice") : targetOptions["device"] as string;
            MacUtils.tvosSendAndRunXCode(
                runtimeLocation,
                full_src_path,
                remote_ip,
                false,
                certName,
                "tvOS",
                device,
                BuildEnv.GetVariable("lastTargetDevice"),
                m_suppressBuild,
                Utils.MakeValidNameNoSquareBrackets(BuildEnv.Macros["project_name"] as string),
                PlatformOptions,
                YYDebugFile,
                remote_install_path,
                IsUsingCocoaPods()
            );

            PostRunStep();
        }

        /// <summary>
        /// Prints one NSUserDefaults warning the first time any listed name appears. Prefixes such
        /// as file_ or ini_ match, so file_text_open counts, while zip_unzip and http_get_file must
        /// match exactly. The loop stops after the first hit.
        /// </summary>
        private static void CheckGMLFunctions(string _usedFunctionsFile)
        {
            foreach (var str in File.ReadAllLines(_usedFunctionsFile).ToList())
            {
                // Function used that displays a dialog 
                if (str.StartsWith("file_")
                || str.StartsWith("ini_")
                || str.StartsWith("buffer_save")
                || str.StartsWith("screen_save")
                || str.StartsWith("surface_save")
                || str.StartsWith("d3d_model_save")
                || str.StartsWith("ds_map_secure_save")
                || str.StartsWith("gif_save")
                || str.StartsWith("sprite_save")
                || str.StartsWith("background_save")
                || str == "zip_unzip"
                || str == "http_get_file"
                )
                {
                    Console.WriteLine("NSUserDefaults warning.");
                    break;
                }
            }
        }

        /// <summary>
        /// Stages the generated YYC Xcode project on the Mac and, unless CocoaPods is in use, opens
        /// it and builds or archives it. Files are copied into a &lt;project&gt;FromPC staging
        /// folder and RemoteBuildStep runs there. rsync then copies into the real &lt;project&gt;
        /// folder.
        /// </summary>
        private void CreateTvOSExecutableYYC()
        {
            string remote_output_dir = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"))["option_tvos_output_dir"] as string;
            remote_output_dir = remote_output_dir + "/" + TVOS_OUTPUT_MONIKER;
            remote_output_dir = BuildEnv.MacroExpand(remote_output_dir);
            // Macro expansion happens before ~/ is replaced with the SSH home directory, so a
            // macro that expands to ~/ is also resolved.
            string expandedOutputPath = remote_output_dir.Replace("~/", SSH.s_putty.homedir + "/");

            string tvos_project_name = Utils.MakeValidNameNoSquareBrackets(BuildEnv.Macros["project_name"] as string);

            StringBuilder sb = new StringBuilder();

            string full_src_path = Path.Combine(BuildEnv.GetVariable("outputFolder"), Utils.MakeValidNameNoSquareBrackets(BuildEnv.Macros["project_name"] as string));

            // xcode-select -p prints the developer folder inside Xcode's bundle, and sed trims it
            // back to the .app. For example, /Applications/Xcode.app/Contents/Developer becomes
            // /Applications/Xcode.app. Empty output means open is called without -a.
            string developerPath = MacUtils.RunCommandOnMac(BuildEnv.GetVariable("runtimeLocation"), "xcode-select -p | sed 's/.app.*/.app/'", true);
            // Any running Xcode is asked to quit before the project folders are created and
            // overwritten.
            SSH.s_putty.plink("osascript -e 'tell app \"Xcode\" to quit'", true);
            SSH.s_putty.plink("mkdir -p \"" + Utils.BashEscapeString(expandedOutputPath) + "\"", true);
            SSH.s_putty.plink("mkdir -p \"" + Utils.BashEscapeString(expandedOutputPath) + "/" + tvos_project_name + "\"", true);
            SSH.s_putty.plink("mkdir -p \"" + Utils.BashEscapeString(expandedOutputPath) + "/" + tvos_project_name + "FromPC\"", true);

            // Xcode is np-complete when mixing signing technologies.
            // We configure the project to manual signing at pack time so we don't get the warning constantly at build time
            // But now we have to make sure we select the right certificate at build time

            bool isCocoaPods = IsUsingCocoaPods();

            // Users request we use per application prompt for each signing rather than store as well
            string certName = "Apple Development";

            sb.Clear();
            // The xcconfig is written into the local project folder so it travels with the copy.
            // xcodebuild later reads it from the remote project folder through -xcconfig.
            sb.AppendLine("CODE_SIGN_IDENTITY=" + certName);
            if (!isCocoaPods) /// cocoapods overrides this and sets their own build dir
                sb.AppendLine("CONFIGURATION_BUILD_DIR=" + remote_output_dir);
            Directory.CreateDirectory(full_src_path);
            File.WriteAllText(Path.Combine(full_src_path, "__yy_certificate.xcconfig"), sb.ToString());

            // Trailing slashes on both paths copy the folder's contents into the staging folder
            // rather than nesting it.
            SSH.s_putty.pscp(full_src_path + "/", expandedOutputPath + "/" + tvos_project_name + "FromPC/", true);
            RemoteBuildStep(expandedOutputPath + "/" + tvos_project_name + "FromPC/");

            // rsync -c compares by checksum, -r recurses and -l keeps symlinks as links. Files
            // whose contents already match are not rewritten.
            SSH.s_putty.plink("rsync -c -r -l " + Utils.BashEscapeString(expandedOutputPath) + "/" + tvos_project_name + "FromPC/ " + Utils.BashEscapeString(expandedOutputPath) + "/" + tvos_project_name, true);

            // cocoapods prefers xcworkspace
            if (isCocoaPods == false)
            {
                // Open in Xcode then build (with -suppress_build) or build (and execute Organizer.)
                if (developerPath.Length < 1)
                {
                    // open returns immediately, so the loop polls every 2 seconds until a
                    // directory matching xc*data exists inside the .xcodeproj.
                    SSH.s_putty.plink("cd " + Utils.BashEscapeString(expandedOutputPath) + "/" + tvos_project_name + "; open " + tvos_project_name + ".xcodeproj; while [ ! -d  " + Utils.BashEscapeString(expandedOutputPath) + "/" + tvos_project_name + "/" + tvos_project_name + ".xcodeproj/xc*data ]; do sleep 2; done;", true);
                }
                else
                {
                    SSH.s_putty.plink("cd " + Utils.BashEscapeString(expandedOutputPath) + "/" + tvos_project_name + "; open -a \"" + developerPath + "\" " + tvos_project_name + ".xcodeproj; while [ ! -d  " + Utils.BashEscapeString(expandedOutputPath) + "/" + tvos_project_name + "/" + tvos_project_name + ".xcodeproj/xc*data ]; do sleep 2; done;", true);
                }
                // With suppress_build, the project is only opened again and nothing is built.
                if (m_suppressBuild)
                {
                    // Open in Xcode then build
                    SSH.s_putty.plink("cd " + Utils.BashEscapeString(expandedOutputPath) + "/" + tvos_project_name + "; open " + tvos_project_name + ".xcodeproj; ", true);
                }
                else
                {
                    // Open in Xcode then build (and execute Organizer.)
                    StreamReader stdout = null;
                    ISSHAsyncResult asyncResult;
                    // Unlocks the default keychain with the Mac password, quoted by ShellQuote,
                    // then archives the scheme named after the project for the appletvos SDK. The
                    // output is streamed through XCodeOutputReader to the console as it arrives.
                    asyncResult = SSH.s_putty.plink_run_async("cd " + Utils.BashEscapeString(expandedOutputPath) + "/" + tvos_project_name + "; security unlock-keychain -p " + ShellQuote(password) + ";"
                        + "xcodebuild -allowProvisioningUpdates -allowProvisioningDeviceRegistration -sdk appletvos -xcconfig \"" + Utils.BashEscapeString(expandedOutputPath) + "/" + tvos_project_name + "/__yy_certificate.xcconfig\" -scheme " + tvos_project_name + " archive ; ", out stdout);

                    var reader = new XCodeOutputReader(stdout, asyncResult);
                    reader.Process(Console.Out);
                    sb.Clear();

                    // Lists matching archives newest first, because ls -t sorts by modification
                    // time. The first line, with any \r removed, is taken as the archive to open.
                    SSH.s_putty.plink_get_output("find ~/Library/Developer/Xcode/Archives -name '" + tvos_project_name + "*.xcarchive' -print0 | xargs -0 ls -d -t", sb, true);
                    string allarchives = sb.ToString().Trim();
                    if (allarchives.Length == 0)
                    {
                        // An empty find result means no archive exists for this project name, so
                        // this step stops with an exception.
                        throw new Exception("could not find archive");
                    }
                    string archivepath = allarchives.Split('\n')[0];
                    archivepath = archivepath.Replace("\r", "");
                    System.Console.WriteLine("Found archive " + archivepath);

                    if (developerPath.Length < 1)
                    {
                        SSH.s_putty.plink("cd " + Utils.BashEscapeString(expandedOutputPath) + "/" + tvos_project_name + "; open \"" + archivepath + "\"; ", true);
                    }
                    else
                    {
                        SSH.s_putty.plink("cd " + Utils.BashEscapeString(expandedOutputPath) + "/" + tvos_project_name + "; open -a \"" + developerPath + "\" \"" + archivepath + "\"; ", true);
                    }

                    Console.Out.WriteLine("Package now open in Xcode Organizer on Mac.");
                }
            }
        }


        /// <summary>
        /// Package() now only makes the ipa file and executable files (executable_datafile.a and executable_veneer.a)
        /// auto run is handled by Run()
        /// xcworkspace is auto-launched at end of Package()
        /// </summary>
        public override void Package()
        {
            // Order: options.ini, then the asset compiler with packaging build-type arguments
            // between build hooks, then extensions. Next, the YYC or MacUtils executable step runs
            // between package hooks. The workspace is opened last, only for CocoaPods.
            this.IniFile();

            String home = MacUtils.RunCommandOnMac(BuildEnv.GetVariable("runtimeLocation"), "echo ~", true);

            string runtimeFolder = Path.Combine(BuildEnv.GetVariable("runtimeLocation"));
            if (Program.Runtime == "YYC")
                runtimeFolder = Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "yyc");

            String iniFile = Path.Combine(BuildEnv.GetVariable("outputFolder"), "options.ini");

            System.Console.WriteLine("PlatformOptions");
            YYDictionary<string, object> PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));

            // Users request we use per application prompt for each signing rather than store as well
            string certName = "Apple Development";

            string full_src_path = Path.Combine(BuildEnv.GetVariable("outputFolder"), Utils.MakeValidNameNoSquareBrackets(BuildEnv.Macros["project_name"] as string));

            home = MacUtils.RunCommandOnMac(BuildEnv.GetVariable("runtimeLocation"), "echo ~", true);

            PreBuildStep();

            // Unlike Compile, no debugger or /debug flags are added, and build-type arguments are
            // requested with true.
            Program.ExecuteAssetCompiler(BuildEnv.GetVariable("assetCompiler") + " /MacHomeDir=\"" + home + "\" /llvmSource=\"" + runtimeFolder + "\" /optionsini=\"" + iniFile + "\"" + BuildEnv.GetBuildTypeCommandline(true));

            PostBuildStep();
            HandleExtensions();

            bool isCocoaPods = IsUsingCocoaPods();

            PrePackageStep();

            if (Program.Runtime == "YYC")
            {
                CreateTvOSExecutableYYC();
            }
            else
            {
                MacUtils.CreatetvOSExecutable(
                    BuildEnv.GetVariable("runtimeLocation"),
                    full_src_path,
                    PlatformOptions,
                    BuildEnv.Macros["project_name"] as string,
                    m_suppressBuild,
                    certName,
                    isCocoaPods
                );
            }

            PostPackageStep();

            // The && short-circuits, so pod install is attempted only when CocoaPods is detected.
            // The workspace is opened only if MacUtils.PodInstall reports success.
            if (isCocoaPods && MacUtils.PodInstall(PlatformOptions, BuildEnv.Macros["project_name"] as string, "option_tvos_output_dir", TVOS_OUTPUT_MONIKER))
            {
                if (Program.Runtime == "YYC")
                {
                    this.LaunchXcWorkspaceYYC();
                }
                else
                {
                    this.LaunchXcWorkspace(full_src_path, m_suppressBuild, PlatformOptions);
                }
            }
        }

        /// <summary>
        /// Opens in Xcode and optionally build
        /// This is because when running headless we need to set a build path that avoids xcworkspace needed with cocoapods, and causes us problems with icons and the launch .storyboard
        /// </summary>
        public void LaunchXcWorkspace(string _workingFolder, bool _suppressBuild, YYDictionary<string, object> _platformOptions)
        {
            // Get path to Xcode
            string developerPath = MacUtils.RunCommandOnMac(_workingFolder, "xcode-select -p | sed 's/.app.*/.app/'", true);

            // Open in Xcode then build (with -suppress_build) or build (and execute Organizer.)
            string tvos_output_dir = MacUtils.tvosGetOutputDir(_platformOptions).Replace("~/", SSH.s_putty.homedir + "/");

            // Opens the .xcworkspace in <output dir>/<s_ProjectName> and waits until xc*data
            // appears inside the matching .xcodeproj. With no Xcode path from xcode-select, open
            // picks the default application.
            if (developerPath.Length < 1)
            {
                MacUtils.RunCommandOnMac(_workingFolder, "cd " + Utils.BashEscapeString(tvos_output_dir + "/" + MacUtils.s_ProjectName) + "/; open " + MacUtils.s_ProjectName +
                    ".xcworkspace; while [ ! -d  " + Utils.BashEscapeString(tvos_output_dir + "/" + MacUtils.s_ProjectName) + "/" + MacUtils.s_ProjectName + ".xcodeproj/xc*data ]; do " +
                    "sleep 2; done;", true);
            }
            else
            {
                MacUtils.RunCommandOnMac(_workingFolder, "cd " + Utils.BashEscapeString(tvos_output_dir + "/" + MacUtils.s_ProjectName) + "/; open -a '" + developerPath + "' " + MacUtils.s_ProjectName +
                    ".xcworkspace; while [ ! -d  " + Utils.BashEscapeString(tvos_output_dir + "/" + MacUtils.s_ProjectName) + "/" + MacUtils.s_ProjectName + ".xcodeproj/xc*data ]; do " +
                    "sleep 2; done;", true);
            }

            // With suppress_build, the method ends after opening the workspace.
            if (!_suppressBuild)
            {
                // Open in Xcode then build (and execute Organizer.)

                // we use the current selected keychain (we need to unlock if we are working in background over remote ssh)
                YYDictionary<string, Object> targetOptions = BuildEnv.GetDevice("tvos", false);
                // The password starts as the tvos device's plain password. It is overridden by
                // decrypting encrypted_password from MacUtils.s_pubTargetOptions when present, and
                // a blank result skips the keychain unlock.
                String macPassword = targetOptions.ContainsKey("password") ? targetOptions["password"] as string : "";
                if (MacUtils.s_pubTargetOptions != null && MacUtils.s_pubTargetOptions.ContainsKey("encrypted_password"))
                    macPassword = Utils.Decrypt(MacUtils.s_pubTargetOptions["encrypted_password"] as string, BuildEnv.License["email"]);

                StreamReader stdout = null;
                ISSHAsyncResult asyncResult;
                // Archives through the workspace rather than the project, using the
                // __yy_certificate.xcconfig in the project folder and the scheme named
                // s_ProjectName.
                asyncResult = SSH.s_putty.plink_run_async("cd " + Utils.BashEscapeString(tvos_output_dir + "/" + MacUtils.s_ProjectName) + "/; " +
                    (String.IsNullOrWhiteSpace(macPassword) ? "" : ("security unlock-keychain -p " + ShellQuote(macPassword) + ";")) +
                    "xcodebuild -allowProvisioningUpdates -allowProvisioningDeviceRegistration -workspace " + Utils.BashEscapeString(tvos_output_dir + "/" + MacUtils.s_ProjectName + "/" + MacUtils.s_ProjectName + ".xcworkspace") + " -sdk appletvos -allowProvisioningUpdates -xcconfig \"" + Utils.BashEscapeString(tvos_output_dir + "/" + MacUtils.s_ProjectName) + "/__yy_certificate.xcconfig\" -scheme " + MacUtils.s_ProjectName + " archive ; ", out stdout);

                var reader = new XCodeOutputReader(stdout, asyncResult);
                reader.Process(Console.Out);
                StringBuilder sb = new StringBuilder();
                sb.Clear();

                // Finds the newest archive whose name starts with s_ProjectName, using the same
                // newest-first selection as CreateTvOSExecutableYYC.
                SSH.s_putty.plink_get_output("find ~/Library/Developer/Xcode/Archives -name '" + MacUtils.s_ProjectName + "*.xcarchive' -print0 | xargs -0 ls -d -t", sb, true);
                string allarchives = sb.ToString().Trim();
                if (allarchives.Length == 0)
                {
                    throw new Exception("could not find archive");
                }
                string archivepath = allarchives.Split('\n')[0];
                archivepath = archivepath.Replace("\r", "");
                System.Console.WriteLine("Found archive " + archivepath);

                if (developerPath.Length < 1)
                {
                    MacUtils.RunCommandOnMac(_workingFolder, "cd " + Utils.BashEscapeString(tvos_output_dir) + "/" + MacUtils.s_ProjectName + "; open '" + archivepath + "'; ", true);
                }
                else
                {
                    MacUtils.RunCommandOnMac(_workingFolder, "cd " + Utils.BashEscapeString(tvos_output_dir) + "/" + MacUtils.s_ProjectName + "; open -a '" + developerPath + "' '" + archivepath + "'; ", true);
                }

                Console.Out.WriteLine("Package now open in Xcode Organizer on Mac.");
            }
        }

        /// <summary>
        /// Opens in Xcode.
        /// On a separate build environment (i.e. buildserver), optionally Builds and then opens in Organizer.
        /// </summary>
        public void LaunchXcWorkspaceYYC()
        {
            // The same remote project path is computed as in CreateTvOSExecutableYYC, from the
            // output option plus TVOS_OUTPUT_MONIKER.
            string remote_output_dir = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"))["option_tvos_output_dir"] as string;
            remote_output_dir = remote_output_dir + "/" + TVOS_OUTPUT_MONIKER;
            // Macro-expanded before "~/" is replaced, as in CreateTvOSExecutableYYC.
            string expandedOutputPath = BuildEnv.MacroExpand(remote_output_dir).Replace("~/", SSH.s_putty.homedir + "/");

            string tvos_project_name = Utils.MakeValidNameNoSquareBrackets(BuildEnv.Macros["project_name"] as string);

            StringBuilder sb = new StringBuilder();

            // Get path to Xcode
            string developerPath = MacUtils.RunCommandOnMac(BuildEnv.GetVariable("runtimeLocation"), "xcode-select -p | sed 's/.app.*/.app/'", true);

            // Open in Xcode then build (and execute Organizer.)

            if (m_suppressBuild)
            {
                // With suppress_build, the workspace is only opened, using the default application
                // rather than the xcode-select path.
                SSH.s_putty.plink("cd " + Utils.BashEscapeString(expandedOutputPath) + "/" + tvos_project_name + "; open " + tvos_project_name + ".xcworkspace; ", true);
            }
            else
            {
                StreamReader stdout = null;
                ISSHAsyncResult asyncResult;
                // Unlike LaunchXcWorkspace, the keychain unlock always runs, using the password
                // resolved in the constructor, even when it is empty.
                asyncResult = SSH.s_putty.plink_run_async("cd " + Utils.BashEscapeString(expandedOutputPath) + "/" + tvos_project_name + "; "
                    + "security unlock-keychain -p " + ShellQuote(password) + "; "
                    + "xcodebuild -allowProvisioningUpdates -allowProvisioningDeviceRegistration -workspace " + Utils.BashEscapeString(expandedOutputPath + "/" + tvos_project_name + "/" + tvos_project_name + ".xcworkspace") + " -sdk appletvos"
                    + " -xcconfig \"" + Utils.BashEscapeString(expandedOutputPath) + "/" + tvos_project_name + "/__yy_certificate.xcconfig\" -scheme " + tvos_project_name + " archive ; ", out stdout);

                var reader = new XCodeOutputReader(stdout, asyncResult);
                reader.Process(Console.Out);
                sb.Clear();

                // The archive search and open steps mirror LaunchXcWorkspace, keyed on the
                // sanitised project name.
                SSH.s_putty.plink_get_output("find ~/Library/Developer/Xcode/Archives -name '" + tvos_project_name + "*.xcarchive' -print0 | xargs -0 ls -d -t", sb, true);
                string allarchives = sb.ToString().Trim();
                if (allarchives.Length == 0)
                {
                    throw new Exception("could not find archive");
                }
                string archivepath = allarchives.Split('\n')[0];
                archivepath = archivepath.Replace("\r", "");
                System.Console.WriteLine("Found archive " + archivepath);

                if (developerPath.Length < 1)
                {
                    SSH.s_putty.plink("cd " + Utils.BashEscapeString(expandedOutputPath) + "/" + tvos_project_name + "; open \"" + archivepath + "\"; ", true);
                }
                else
                {
                    SSH.s_putty.plink("cd " + Utils.BashEscapeString(expandedOutputPath) + "/" + tvos_project_name + "; open -a \"" + developerPath + "\" \"" + archivepath + "\"; ", true);
                }

                Console.Out.WriteLine("Package now open in Xcode Organizer on Mac.");
            }
        }

        /// <summary>
        /// Builds the asset compiler argument string in this order: common options, machine and
        /// target mask, runtime flag, /nodnd, config, functions-used file, /v, /hprt, output
        /// folder, /sh, options.ini and, for non-YYC, /cvm. The base project and the quoted project
        /// path come last.
        /// </summary>
        public static string GettvOSBuildOptions(string active_config, string runtime)
        {
            string cfg = String.Format("/cfg=\"{0}\"", active_config);
            // Output to Targets.cs contains the most up-to-date list of accepted build targets.
            string machineName = "tvos";
            if (runtime == "YYC")
                machineName = "llvm-tvos";
            string target = String.Format("/m={1} /tgt={0}", Targets.TargetMask["tvos"], machineName);
            if (runtime == "YYC")
            {
                // YYC points /llvmSource at <runtimeLocation>/yyc/, read directly from
                // BuildEnv.variables; the VM runtime adds /studio instead.
                target += String.Format(" /llvmSource=\"{0}/yyc/\" ", BuildEnv.variables["runtimeLocation"]);
            }
            else
            {
                target += String.Format(" /studio ");
            }

            string gmlusedfunctionFile = Path.Combine(BuildEnv.Macros["project_cache_directory_name"] as string, "functionsUsed.txt");
            string sh = "True";


            string baseProject = Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "BaseProject", "BaseProject.yyp");

            String outputPath = BuildEnv.GetVariable("outputFolder");
            // The options.ini path given here is the same <outputFolder>/options.ini that IniFile
            // writes.
            string arg = Program.CommonBuildOptions + " " + target + " /nodnd " + cfg + " /fU=\"" + gmlusedfunctionFile + "\" /v /hprt=51269 /o=\"" + outputPath + "\" /sh=" + sh + " /optionsini=\"" + Path.Combine(outputPath, "options.ini") + "\" ";

            if (runtime != "YYC")
            {
                arg += " /cvm ";
            }

            arg += "/baseproject=\"" + baseProject + "\" \"" + BuildEnv.GetVariable("projectPath") + "\"";

            return arg;
        }

        /// <summary>
        /// Writes {"devices":[...]} to the compile output file. It lists every non-simulator Apple
        /// TV reported by xcdevice, then one build-only entry. Entries go one per line, each after
        /// the first prefixed by a comma.
        /// </summary>
        public void DetectDevices()
        {
            List<YYDictionary<string, object>> list = new List<YYDictionary<string, object>>();

            StringBuilder xcrun_output = new StringBuilder();
            SSH.s_putty.plink_get_output("xcrun xcdevice list 2>&1", xcrun_output, true);
            var deviceOutput = xcrun_output.ToString().Trim();
            // Empty xcdevice output, or output that fails to parse, returns before the file is
            // opened, so no device list is written.
            if (string.IsNullOrEmpty(deviceOutput))
            {
                System.Console.WriteLine("xcrun xcdevice list failed to detect any devices");
                return;
            }

            System.Console.WriteLine("xcrun xcdevice list detected devices");
            
            List<YYDictionary<string, object>> devices;
            try
            {
                devices = JsonConvert.DeserializeObject<List<YYDictionary<string, object>>>(deviceOutput);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Failed to parse xcrun xcdevice list output: {ex.Message}");
                System.Console.WriteLine($"Output was: {deviceOutput}");
                return;
            }

            using (FileStream fs = new FileStream(BuildEnv.HasVariable("compile_output_file_name") ? BuildEnv.GetVariable("compile_output_file_name") : "", FileMode.Create))
            {
                StreamWriter w = new StreamWriter(fs);

                w.WriteLine("{ \"devices\" : [");
                bool isFirst = true;
                
                // Output detected physical devices
                foreach (var device in devices)
                {
                    bool isSimulator = device.ContainsKey("simulator") && (bool)device["simulator"];
                    // An entry without a platform key is treated as an Apple TV. Only
                    // simulator=true or another platform excludes it, and unavailable devices are
                    // kept with a disconnected status.
                    bool isTvOSDevice = !device.ContainsKey("platform") || device["platform"] as string == "com.apple.platform.appletvos";
                    
                    if (isSimulator || !isTvOSDevice)
                        continue;

                    var entry = new YYDictionary<string, object>();
                    var name = device.ContainsKey("name") ? device["name"] as string : "";
                    var model = device.ContainsKey("modelName") ? device["modelName"] : "";
                    var osVersion = device.ContainsKey("operatingSystemVersion") ? device["operatingSystemVersion"] as string : "";
                    var identifier = device.ContainsKey("identifier") ? device["identifier"] as string : "";
                    var modelCode = device.ContainsKey("modelCode") ? device["modelCode"] as string : "";
                    bool isAvailable = device.ContainsKey("available") && (bool)device["available"];

                    // Remove any additional version info from os version
                    string osVersionClean = osVersion;
                    // The version is cut at the first space, so "17.2 (abc)" gives version 17.2
                    // and a display name such as "Den (17.2)".
                    var spaceIndex = osVersion.IndexOf(' ');
                    if (spaceIndex > 0)
                        osVersionClean = osVersion.Substring(0, spaceIndex);

                    entry["productType"] = modelCode;
                    entry["displayname"] = name + " (" + osVersionClean + ")";
                    entry["version"] = osVersionClean;
                    entry["device"] = identifier;
                    entry["type"] = "platformdevice_type_device";
                    entry["status"] = isAvailable ? "platformdevice_status_connected" : "platformdevice_status_disconnected";

                    list.Add(entry);

                    // Every value is converted with ToString, so the JSON entries hold only
                    // strings.
                    string s = Newtonsoft.Json.JsonConvert.SerializeObject(entry.ToDictionary(item => item.Key.ToString(), item => item.Value.ToString()));
                    w.WriteLine(string.Format("{0} {1}", (isFirst ? "" : ","), s));
                    isFirst = false;
                }

                // Always add build-only option for build without physical device
                var buildOnlyEntry = new YYDictionary<string, object>();
                // This entry's identifier is the one the constructor recognises as a build without
                // a device, skipping the version checks.
                buildOnlyEntry["productType"] = "AppleTV";
                buildOnlyEntry["displayname"] = "My Device (Build Without Device)";
                buildOnlyEntry["version"] = "0.0.0";
                buildOnlyEntry["device"] = "00000000-0000000000000000";
                buildOnlyEntry["type"] = "platformdevice_type_device";
                buildOnlyEntry["status"] = "platformdevice_status_connected";

                string buildOnlyJson = Newtonsoft.Json.JsonConvert.SerializeObject(buildOnlyEntry.ToDictionary(item => item.Key.ToString(), item => item.Value.ToString()));
                // isFirst decides the leading comma. When no devices were found, this is the only
                // entry and has none.
                w.WriteLine(string.Format("{0} {1}", (isFirst ? "" : ","), buildOnlyJson));

                w.WriteLine("] }");

                // Closing the writer flushes its buffer before the FileStream is disposed.
                w.Close();
            }
        }

        /// <summary>
        /// States for the heading-driven parse of xcrun simctl list output.
        /// </summary>
        enum DetectParseMode
        {
            PARSE_SUPPORTED_DEVICES,
            PARSE_SUPPORTED_RUNTIME,
            PARSE_AVAILABLE_DEVICES,
            PARSE_UNKNOWN,
        }

        /// <summary>
        /// Splits a line such as "Apple TV 4K (3rd generation) (X) (Shutdown)" into name, UDID and
        /// status. Because displayName is greedy and the pattern is anchored at the end, only the
        /// last two parenthesised groups become UDID and status.
        /// </summary>
        static readonly Regex DeviceInformationPattern = new Regex(@"(?<displayName>.*) \((?<UDID>.*)\) \((?<status>.*)\)$", RegexOptions.Compiled);


        // Try and enumerate the available sims  
        public static void DetectSimulators()
        {
            // Parses xcrun simctl list section by section and writes every tvOS simulator line
            // that matches DeviceInformationPattern to the compile output file as
            // {"simulators":[...]}. The raw output is echoed to the console first.
            StringBuilder simctl_output = new StringBuilder();
            SSH.s_putty.plink_get_output("xcrun simctl list", simctl_output, true);

            string output = simctl_output.ToString();
            System.Console.Write(output);

            string[] sims = output.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

            List<string> supported_devices = new List<string>();
            List<string> supported_os = new List<string>();
            YYDictionary<string, List<string>> available_sims = new YYDictionary<string, List<string>>();

            // Parsing starts in device mode, so lines before any heading are treated as simulator
            // lines.
            DetectParseMode parse_mode = DetectParseMode.PARSE_AVAILABLE_DEVICES;
            string current_key = "";

            foreach (string sim in sims)
            {
                if ("== Device Types ==" == sim)
                {
                    parse_mode = DetectParseMode.PARSE_SUPPORTED_DEVICES;
                    continue;
                }
                if ("== Runtimes ==" == sim)
                {
                    parse_mode = DetectParseMode.PARSE_SUPPORTED_RUNTIME;
                    continue;
                }
                if ("== Devices ==" == sim)
                {
                    parse_mode = DetectParseMode.PARSE_AVAILABLE_DEVICES;
                    continue;
                }
                // Any other == heading switches to unknown mode, and its lines are ignored until a
                // known heading appears.
                if (sim.StartsWith("=="))
                {
                    parse_mode = DetectParseMode.PARSE_UNKNOWN;
                    continue;
                }

                switch (parse_mode)
                {
                    case DetectParseMode.PARSE_UNKNOWN:
                        break;
                    case DetectParseMode.PARSE_AVAILABLE_DEVICES:
                        {
                            if (sim.StartsWith("--"))
                            {
                                // A group header such as "-- tvOS 17.2 --" sets current_key to
                                // "tvOS 17.2", which groups the device lines that follow.
                                current_key = sim;
                                current_key = current_key.Replace("--", "");
                                current_key = current_key.Trim();
                                continue;
                            }
                            // Lines are kept only under groups starting with tvOS and only if they
                            // do not mention unavailable. They are stored untrimmed and trimmed
                            // when matched later.
                            if (sim.Trim().Contains("unavailable") || !current_key.StartsWith("tvOS"))
                            {
                                continue; // filter out junk and other platforms' simulators
                            }
                            if (!available_sims.ContainsKey(current_key))
                            {
                                available_sims[current_key] = new List<string>();
                            }
                            available_sims[current_key].Add(sim);
                            break;
                        }
                    case DetectParseMode.PARSE_SUPPORTED_DEVICES:
                        {
                            supported_devices.Add(sim);
                            break;
                        }
                    case DetectParseMode.PARSE_SUPPORTED_RUNTIME:
                        {
                            supported_os.Add(sim);
                            break;
                        }
                }
            }

            // The output file is opened with FileMode.Create, which replaces any earlier list in
            // full.
            using (FileStream fs = new FileStream(BuildEnv.GetVariable("compile_output_file_name"), FileMode.Create))
            {
                StreamWriter w = new StreamWriter(fs);

                w.WriteLine("{ \"simulators\" : [");
                bool isFirst = true;

                foreach (var item in available_sims)
                {
                    foreach (string deviceLine in item.Value)
                    {
                        string os = item.Key;

                        var entry = new YYDictionary<string, object>();

                        Match match = DeviceInformationPattern.Match(deviceLine.Trim());

                        // Some xcrun lines are not recognized, skip them
                        if ( !match.Success ) continue; 

                        string displayName = match.Groups["displayName"].Value.Trim();
                        string UDID = match.Groups["UDID"].Value;
                        string status = match.Groups["status"].Value;

                        entry["displayname"] = displayName;
                        // productType and version both take the runtime group name, for example
                        // "tvOS 17.2".
                        entry["productType"] = item.Key;
                        entry["version"] = os;
                        entry["device"] = UDID;
                        entry["type"] = "platformdevice_type_simulator";

                        // Only Shutdown is mapped to a named status; Booted or any other status
                        // becomes unknown.
                        switch (status)
                        {
                            case "Shutdown":
                                entry["status"] = "platformdevice_status_shutdown";
                                break;
                            default:
                                entry["status"] = "platformdevice_status_unknown";
                                break;
                        }

                        string s = Newtonsoft.Json.JsonConvert.SerializeObject(entry.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value.ToString()));
                        w.WriteLine(string.Format("{0} {1}", (isFirst ? "" : ","), s));
                        isFirst = false;
                    }
                }

                w.WriteLine("] }");

                w.Close();
            }
        }

        public void LaunchSimulator()
        {
            YYDictionary<string, Object> targetOptions = BuildEnv.GetDevice("tvos", false);
            // Opens the Simulator app on the Mac, passing the device from the tvos settings as
            // CurrentDeviceUDID.
            SSH.s_putty.plink(string.Format("open -a Simulator --args -CurrentDeviceUDID {0}", targetOptions["device"]), true);
        }

        public override bool RequiresLocalSettings()
        {
            // Always false for this target.
            return false;
        }
    }
}
