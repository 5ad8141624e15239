/*
 * Builds, runs, packages and cleans the iOS target by driving a Mac over the SSH layer and by
 * running the asset compiler locally. The constructor resolves the Mac's hostname, username and
 * password from the iOS device record, falling back to a linked Mac record, then picks and
 * connects SSH.s_putty and prepares the remote install folder. Compile and Package first write
 * options.ini through IniFile, then pass its path, the runtime source folder and the Mac home
 * directory to the asset compiler. Run then hands the output to MacUtils for Xcode, and Package
 * archives it with xcodebuild and opens the newest archive. DetectDevices and DetectSimulators
 * parse xcrun output into a JSON device list; every method relies on the SSH.s_putty set up in the
 * constructor.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Linq;
using Renci.SshNet;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Igor
{
    /// <summary>
    /// iOS target builder. The credential fields, m_suppressBuild and remote_install_path are set
    /// once in the constructor and read by the later build steps. The Compile, Run, Package and
    /// Clean overrides run the base class's Pre and Post steps around the iOS-specific work.
    /// </summary>
    class iOSBuilder : BaseTargetBuilder
    {

        // Domain name or IP address of OS X computer, must have remote login enabled
        private string username;
        private string hostname;
        /// <summary>
        /// Taken from the device's plain "password" entry, then replaced by the decrypted
        /// "encrypted_password" when that is present. It can also come from the linked Mac record.
        /// The YYC archive paths pass it to "security unlock-keychain".
        /// </summary>
        private string password;
        /// <summary>
        /// Device IP from the device record; Run forwards it to iosSendAndRunXCode only in debug
        /// builds.
        /// </summary>
        private string m_deviceIP;
        /// <summary>
        /// When true, the constructor neither creates the remote folder nor checks versions,
        /// Compile skips iosMinimalClean, and the archive paths only open the project in Xcode.
        /// </summary>
        private bool m_suppressBuild;
        /// <summary>
        /// Absolute remote folder for this project; it stays null when there is no platformConfig
        /// or when the build is suppressed, and it is passed on as such to the MacUtils calls.
        /// </summary>
        private string remote_install_path;
        /// <summary>
        /// Static, so it is shared by all instances and filled at most once per process; null means
        /// the extensions have not been scanned yet.
        /// </summary>
        private static bool? isUsingCocoaPodsCached = null;

        /// <summary>
        /// Maps the runtime to the machine type: "YYC" gives "llvm-ios" and anything else gives
        /// "ios", the same mapping GetiOSBuildOptions uses for /m=.
        /// </summary>
        public override string MachineTypeName()
        {
            string machineType = "ios";
            if (Program.Runtime == "YYC")
            {
                machineType = "llvm-ios";
            }
            return machineType;
        }

        /// <summary>
        /// Reports whether any extension's iOS code injection contains the CocoaPods marker; the
        /// result is cached in isUsingCocoaPodsCached after the first call.
        /// </summary>
        static private bool IsUsingCocoaPods()
        {
            if (isUsingCocoaPodsCached != null)
            {
                return isUsingCocoaPodsCached.Value;
            }
            // The cache is set to false before scanning, so a project with no extensions, or none
            // containing the marker, caches false.
            isUsingCocoaPodsCached = false;
            foreach(var e in Program.GameOptions.Extensions)
            {
                // Each extension's options are read from its "<Name>.yy" file inside its extension
                // folder.
                var extJson = BuildEnv.GetJsonOptions(Path.Combine(e.ExtensionDir, e.Name + ".yy"));
                // A missing or non-string value becomes "", so Contains never sees null.
                var extPlistCodeInjection = extJson.GetValueOrDefault("ioscodeinjection", "") as string ?? "";
                if(extPlistCodeInjection.Contains("<YYIosCocoaPods>"))
                {
                    isUsingCocoaPodsCached = true;
                    break;
                }
            }
            return isUsingCocoaPodsCached.Value;
        }

        // single-quote a value so the shell takes it as one literal argument
        private static string ShellQuote(string value)
        {
            // Each embedded single quote closes the quote, adds an escaped quote and reopens it.
            // For example ab'c becomes 'ab'\''c', and null becomes ''.
            return "'" + (value ?? "").Replace("'", "'\\''") + "'";
        }

        // unique path moniker passed to remote machine
        // used to have unique builds for different apps
        // using same username / device
        public static string IOS_PATH_MONIKER
        {
            get {
                // Spaces and parentheses are turned into underscores, so "My Game (1)" gives
                // "GM_IOS/My_Game__1_". The value is recomputed from the project_name macro on
                // every read.
                string onlyChars = BuildEnv.MacroExpand("${project_name}", null).Replace(" ", "_").Replace("(", "_").Replace(")", "_");
                return "GM_IOS/"+ onlyChars;
            }
        }

        // RemotePath => on Remote Host, receives build at location
        public iOSBuilder()
        {
            // For a detect build the iOS record is read with the detect flag set. If that comes
            // back empty and this is not a Mac, the Mac record is tried instead; for any other
            // build type only the iOS record is read.
            YYDictionary<string, object> device;
            //  detect 
            if (Program.BuildType.ToLower().StartsWith("detect"))
            {
                device = BuildEnv.GetDevice("ios", true);
                if (device == null || (device.Count == 0))
                {
                    // add backup try detect on mac targets
                    if (!Program.s_runningOnMac)
                    {
                        device = BuildEnv.GetDevice("mac", false);
                    }
                }
            }
            else
            {
                device = BuildEnv.GetDevice("ios", false);
            }
            // An unset setting comes back as the default False.
            m_suppressBuild = bool.Parse(BuildEnv.GetPlatformSetting("machine.Platform Settings.iOS.suppress_build", "False"));

            // Each credential defaults to "" when the record or key is missing. A non-string value
            // turns into null through the "as" cast.
            if (device != null && device.ContainsKey("hostname"))
            {
                hostname = device["hostname"] as string;
            }
            else
            {
                hostname = "";
            }
            if (device != null && device.ContainsKey("username"))
            {
                username = device["username"] as string;
            }
            else
            {
                username = "";
            }
            if (device != null && device.ContainsKey("password"))
            {
                password = device["password"] as string;
            }
            else
            {
                password = "";
            }
            if (device != null && device.ContainsKey("deviceIP"))
            {
                m_deviceIP = device["deviceIP"] as string;
            }
            else
            {
                m_deviceIP = String.Empty;
            }

            // An encrypted password overrides any plain one; it is decrypted with the license's
            // email entry.
            if (device != null && device.ContainsKey("encrypted_password"))
            {
                password = Utils.Decrypt(device["encrypted_password"] as string, BuildEnv.License["email"]);
            }

            // Off a Mac, if any of hostname, username or password is still empty and the device
            // names a "hostmac", all three are taken from that entry in the "mac" devices. The
            // password found there is then written back into the device record.
            if (!Program.s_runningOnMac && device != null)
            {
                if (hostname == "" || username == "" || password == "")
                {
                    if (device.ContainsKey("hostmac"))
                    {
                        YYDictionary<string, object> macdevice = BuildEnv.Devices["mac"] as YYDictionary<string, object>;
                        if (macdevice.ContainsKey(device["hostmac"] as string))
                        {
                            YYDictionary<string, object> mac = macdevice[device["hostmac"] as string] as YYDictionary<string, object>;
                            hostname = mac["hostname"] as string;
                            username = mac["username"] as string;
                            // The Mac record's encrypted password takes priority over its plain
                            // one. If it has neither, the password resolved from the iOS record is
                            // kept.
                            if (mac.ContainsKey("encrypted_password"))
                            {
                                password = Utils.Decrypt(mac["encrypted_password"] as string, BuildEnv.License["email"]);
                            }
                            else if (mac.ContainsKey("password"))
                            {
                                password = mac["password"] as string;
                            }
                            device["password"] = password;
                        }
                    }
                }
            }

            // LocalSSH is chosen only when running on a Mac without a full set of credentials;
            // every other case uses RealSSH.
            if (Program.s_runningOnMac && ((hostname == "" || username == "" || password == "")))
            {
                SSH.s_putty = new LocalSSH();
            }
            else
            {
                SSH.s_putty = new RealSSH();
            }
            // MacUtils keeps its own copy of the host name, so it must be set here before any
            // RunCommandOnMac call.
            MacUtils.hostname = hostname;
            // Off a Mac with no hostname, Connect is skipped.
            if (!String.IsNullOrEmpty(hostname) || Program.s_runningOnMac)
            {
                SSH.s_putty.Connect(username, hostname, password);
            }
            // find install directory

            if (BuildEnv.HasVariable("platformConfig"))
            {
                if (!m_suppressBuild)
                {
                    YYDictionary<string, object> options = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
                    // The output directory option has spaces and parentheses replaced and a
                    // leading "~/" expanded with the connected session's homedir. For example
                    // "~/My Builds" with homedir /Users/a becomes /Users/a/My_Builds, and
                    // IOS_PATH_MONIKER is appended next.
                    remote_install_path = (options["option_ios_output_dir"] as string).Replace(" ", "_").Replace("~/", SSH.s_putty.homedir + "/").Replace("(", "_").Replace(")", "_");
                    remote_install_path = remote_install_path + "/" + IOS_PATH_MONIKER;

                    // "mkdir -p" creates missing parents and succeeds if the folder already
                    // exists, so repeated builds can run it.
                    MacUtils.RunCommandOnMac(BuildEnv.GetVariable("runtimeLocation"), "mkdir -p " + remote_install_path, true);
                    
                    // Verify device iOS version
                    if (BuildEnv.HasVariable("targetDevice"))
                    {
                        // The device and SDK versions are compared only when a specific target
                        // device was chosen.
                        CheckTargetVersion(remote_install_path);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the target device's OS version from "xcrun xcdevice list" JSON, retrying once
        /// after opening Xcode. It then compares the version with the newest iOS SDK reported by
        /// xcodebuild and throws when the device's major version is higher.
        /// </summary>
        void CheckTargetVersion(string Pref_MacInstallDir)
        {
            Version device_version = null, xcode_sdk_version=null;

            string targetDevice = BuildEnv.GetVariable("targetDevice");

            // Skip version check for fake device used for build without physical device
            if (targetDevice == "00000000-0000000000000000")
            {
                Console.WriteLine("Using fake device for build without physical device - skipping version check");
                return;
            }

            // Stderr is merged into the output, so extra text can make the JSON parse fail; the
            // catch below only logs it, and the lookup is treated as not found.
            string result = MacUtils.RunCommandOnMac(BuildEnv.GetVariable("runtimeLocation"), "xcrun xcdevice list  2>&1", false);

            try
            {
                List<YYDictionary<string, object>> devices = JsonConvert.DeserializeObject<List<YYDictionary<string, object>>>(result);
                foreach (YYDictionary<string, object> d in devices) {
                    // Only the first entry whose identifier matches is examined; the loop breaks
                    // after it whether or not a version was found.
                    if (d.ContainsKey("identifier") && (d["identifier"] as string) == targetDevice)
                    {
                        if (d.ContainsKey("operatingSystemVersion"))
                        {
                            // version string format is like '16.4 (extra text after version)'
                            string osVersion = d["operatingSystemVersion"] as string;
                            int startOfExtraText = osVersion.IndexOf(' ');
                            // "16.4 (extra)" is cut to "16.4" before parsing; a string with no
                            // space is parsed whole. On a parse failure device_version stays null,
                            // which sends the code into the retry below.
                            if (!Version.TryParse(startOfExtraText > 0 ? osVersion.Substring(0, startOfExtraText) : osVersion, out device_version))
                            {
                                break;
                            }
                            Console.WriteLine("Device is on os {0}", device_version.ToString());
                        }
                        break;
                    }
                }
            } catch (Exception e)
            {
                Console.WriteLine("Failed to parse device information: " + e.Message);
            }

            // device_version is still null when the device was missing, had no version, or the
            // output did not parse.
            if (device_version == null)
            {
                // Try to launch Xcode and then see if the device is found. Sometimes the simulator relies on
                // Xcode being running as a sort of background service.
                Console.WriteLine("Can't find device, launching Xcode");

                // Xcode is opened before the device list is queried again.
                MacUtils.RunCommandOnMac(BuildEnv.GetVariable("runtimeLocation"), "open -a Xcode", true);

                // Second lookup, same matching and parsing as the first; failing it only prints a
                // warning, and the SDK check below then cannot fire.
                result = MacUtils.RunCommandOnMac(BuildEnv.GetVariable("runtimeLocation"), "xcrun xcdevice list 2>&1", false);
                try
                {
                    List<YYDictionary<string, object>> devices = JsonConvert.DeserializeObject<List<YYDictionary<string, object>>>(result);
                    foreach (YYDictionary<string, object> d in devices)
                    {
                        if (d.ContainsKey("identifier") && (d["identifier"] as string) == targetDevice)
                        {
                            if (d.ContainsKey("operatingSystemVersion"))
                            {
                                // version string format is like '16.4 (extra text after version)'
                                string osVersion = d["operatingSystemVersion"] as string;
                                int startOfExtraText = osVersion.IndexOf(' ');
                                if (!Version.TryParse(startOfExtraText > 0 ? osVersion.Substring(0, startOfExtraText) : osVersion, out device_version))
                                {
                                    break;
                                }
                                Console.WriteLine("Device is on os {0}", device_version.ToString());
                            }
                            break;
                        }
                    }
                } catch (Exception e)
                {
                    Console.WriteLine("Failed to parse device information after launching Xcode: " + e.Message);
                }

                if (device_version == null)
                {
                    Console.WriteLine("Warning: Still can't find device, please check it is connected to {0}", hostname);
                }
            }

            // grep prints the line matching "iOS.SDKs" plus the line after it, tail keeps the last
            // of those, and cut takes its second space-separated field. If that does not parse as
            // a Version, xcode_sdk_version stays null and no comparison is made.
            result = MacUtils.RunCommandOnMac(BuildEnv.GetVariable("runtimeLocation"), "xcodebuild -showsdks | grep iOS.SDKs -A1 | tail -n1 | cut -d' ' -f2", true);
            if (Version.TryParse(result, out xcode_sdk_version))
            { 
                Console.WriteLine("iOS SDK is {0}", xcode_sdk_version); 
            }

            // Only major versions are compared: a 17.2 device with a 16.4 SDK throws, while 16.5
            // against 16.4 passes.
            if (device_version != null && xcode_sdk_version != null && device_version.Major > xcode_sdk_version.Major)
            {   // not checking minor as this is more likely festure to change
                throw new Exception(Program.IDEErrorString + "Xcode install supports iOS SDK " + xcode_sdk_version?.ToString() + " but this device is on " + device_version?.ToString());
            }

            return;
        }

        /// <summary>
        /// Deletes the project's remote output folder and uninstalls the app by bundle name. It
        /// does nothing unless both hostname and username are known.
        /// </summary>
        void iosClean(string workingFolder, YYDictionary<string, object> PlatformOptions)
        {

            if (!String.IsNullOrEmpty(hostname) && !String.IsNullOrEmpty(username))
            {
                string Pref_MacInstallDir = PlatformOptions["option_ios_output_dir"] as string;
                string bundleName = PlatformOptions["option_ios_bundle_name"] as string;
                // Here the folder is the raw option value plus the moniker, with no "~/" expansion
                // or character replacement.
                Pref_MacInstallDir = Pref_MacInstallDir + "/" + IOS_PATH_MONIKER;
                MacUtils.RunCommandOnMac(workingFolder, "rm -rf " + Utils.BashEscapeString(Pref_MacInstallDir), true);

                // Uninstall app using Xcode 15.x syntax (chained xcdevice list and devicectl uninstall because the device list needs looking up per invocation) or using the older one-liner.
                string result = MacUtils.RunCommandOnMac(workingFolder, "xcrun xcdevice list  2>&1", false);
                bool physicalDeviceConnected = false;
                string physicalDeviceId = null;
                try
                {
                    // The first entry that is not a simulator, is available and is on the iphoneos
                    // platform is picked. A key holding a non-bool value throws on the cast, which
                    // the catch turns into a log line and no physical device.
                    List<YYDictionary<string, object>> devices = JsonConvert.DeserializeObject<List<YYDictionary<string, object>>>(result);
                    foreach (YYDictionary<string, object> d in devices) {
                        bool isSimulator = d.ContainsKey("simulator") && (bool)d["simulator"];
                        bool isAvailable = d.ContainsKey("available") && (bool)d["available"];
                        bool isPhysicalDevice = d.ContainsKey("platform") && d["platform"] as string == "com.apple.platform.iphoneos";
                        if (!isSimulator && isAvailable && isPhysicalDevice)
                        {
                            physicalDeviceConnected = true;
                            physicalDeviceId = d.ContainsKey("identifier") ? d["identifier"] as string : null;
                            break;
                        }
                    }
                } catch (Exception e)
                {
                    Console.WriteLine("Failed to parse device list: " + e.Message);
                }
                // devicectl needs the identifier of the physical device; with no such device, or
                // no identifier, the uninstall goes to whichever simulator is booted.
                if (physicalDeviceConnected && !String.IsNullOrEmpty(physicalDeviceId))
                {
                    MacUtils.RunCommandOnMac(workingFolder, "xcrun devicectl device uninstall app --device " + (physicalDeviceId) + " " +  Utils.BashEscapeString(bundleName), false);
                }
                else 
                {
                    // Fallback to trying to uninstall from the currently booted simulator if there is no connected physical device.
                    MacUtils.RunCommandOnMac(workingFolder, "xcrun simctl uninstall booted " + Utils.BashEscapeString(bundleName), false);
                }
            }
        }

        /// <summary>
        /// Appends Icon_&lt;name&gt;="&lt;path&gt;" for the option option_ios_icon_&lt;name&gt;,
        /// after macro expansion. For "iphone_app_120" that reads option_ios_icon_iphone_app_120,
        /// and a missing option writes an empty quoted path.
        /// </summary>
        void AddIcon(StringBuilder _ini, YYDictionary<string, object> _options, string _option)
        {
            _ini.AppendLine("Icon_" + _option + "=\"" + (BuildEnv.MacroExpand((_options.ContainsKey("option_ios_icon_" + _option)) ? _options["option_ios_icon_" + _option] as string : "", null)) + "\"");
        }

        public static uint ConvertToColour(object _jsColour)
        {
            // The value goes through Int64 and is then truncated to 32 bits, so for example -1
            // becomes 0xFFFFFFFF.
            return (uint)Convert.ToInt64(_jsColour);
        }

        /// <summary>
        /// Builds the [iOS] section of options.ini from the platform options, the extensions'
        /// options and a few values queried from the Mac, then replaces the file in outputFolder.
        /// _package only changes DeviceType.
        /// </summary>
        public void IniFile(bool _package = false)
        {
            var builder = new StringBuilder();
            Console.WriteLine("PlatformOptions");

            var PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));


            builder.AppendLine("[iOS]");

            builder.AppendLine("Debug=" + (Program.IsDebug ? "True" : "False"));


            builder.AppendLine("DisplayName=\"" + BuildEnv.MacroExpand(PlatformOptions["option_ios_display_name"] as string, null) + "\"");
            // Missing version parts become empty strings through the null-conditional ToString.
            YYDictionary<string, object> version = VersionNumUtil.GetVersionDictionary(PlatformOptions["option_ios_version"] as string);
            builder.AppendLine("MajorVersion=\"" + ((version["major"])?.ToString()) + "\"");
            builder.AppendLine("MinorVersion=\"" + ((version["minor"])?.ToString()) + "\"");
            builder.AppendLine("BuildVersion=\"" + ((version["build"])?.ToString()) + "\"");
            // The build number must be stored as a JSON integer, because the (long) cast throws on
            // any other type; the same applies to the (bool) casts on the required options below.
            string buildNumber = ((long)PlatformOptions["option_ios_build_number"]).ToString();
            builder.AppendLine("BuildNumber=\"" + (buildNumber) + "\"");

            builder.AppendLine("OrientPortrait=" + (((bool)PlatformOptions["option_ios_orientation_portrait"]) ? "True" : "False"));
            builder.AppendLine("OrientPortraitFlipped=" + (((bool)PlatformOptions["option_ios_orientation_portrait_flipped"]) ? "True" : "False"));
            builder.AppendLine("OrientLandscape=" + (((bool)PlatformOptions["option_ios_orientation_landscape"]) ? "True" : "False"));
            builder.AppendLine("OrientLandscapeFlipped=" + (((bool)PlatformOptions["option_ios_orientation_landscape_flipped"]) ? "True" : "False"));

            if (PlatformOptions.ContainsKey("option_ios_defer_home_indicator"))
            {
                // This key takes 1 or 0 instead of the True/False used by the orientation keys.
                builder.AppendLine("iosHomeIndicatorDefer=" + (((bool)PlatformOptions["option_ios_defer_home_indicator"]) ? "1" : "0"));
            }

            // New iOS app icon options
            AddIcon(builder, PlatformOptions, "iphone_app_120");
            AddIcon(builder, PlatformOptions, "iphone_app_180");
            AddIcon(builder, PlatformOptions, "ipad_app_76");
            AddIcon(builder, PlatformOptions, "ipad_app_152");
            AddIcon(builder, PlatformOptions, "ipad_pro_app_167");
            AddIcon(builder, PlatformOptions, "iphone_notification_40");
            AddIcon(builder, PlatformOptions, "iphone_notification_60");
            AddIcon(builder, PlatformOptions, "ipad_notification_20");
            AddIcon(builder, PlatformOptions, "ipad_notification_40");
            AddIcon(builder, PlatformOptions, "iphone_spotlight_80");
            AddIcon(builder, PlatformOptions, "iphone_spotlight_120");
            AddIcon(builder, PlatformOptions, "ipad_spotlight_40");
            AddIcon(builder, PlatformOptions, "ipad_spotlight_80");
            AddIcon(builder, PlatformOptions, "iphone_settings_58");
            AddIcon(builder, PlatformOptions, "iphone_settings_87");
            AddIcon(builder, PlatformOptions, "ipad_settings_29");
            AddIcon(builder, PlatformOptions, "ipad_settings_58");
            AddIcon(builder, PlatformOptions, "itunes_artwork_1024");

            if (PlatformOptions.ContainsKey("option_ios_launchscreen_fill"))
            {
                // Fill modes 0, 1 and 2 map to the three scale modes; any other number writes no
                // line.
                switch (Convert.ToUInt32(PlatformOptions["option_ios_launchscreen_fill"]))
                {
                    case 0: builder.AppendLine("YYLaunchScreenFill=scaleAspectFit"); break;
                    case 1: builder.AppendLine("YYLaunchScreenFill=scaleAspectFill"); break;
                    case 2: builder.AppendLine("YYLaunchScreenFill=scaleToFill"); break;
                }
            }
            if (PlatformOptions.ContainsKey("option_ios_launchscreen_image"))
            {
                builder.AppendLine("YYLaunchScreenPath=" + BuildEnv.MacroExpand(PlatformOptions["option_ios_launchscreen_image"] as string, null));
            }
            if (PlatformOptions.ContainsKey("option_ios_launchscreen_image_landscape"))
            {
                builder.AppendLine("YYLaunchScreenPathLandscape=" + BuildEnv.MacroExpand(PlatformOptions["option_ios_launchscreen_image_landscape"] as string, null));
            }
            if (PlatformOptions.ContainsKey("option_ios_splashscreen_background_colour"))
            {
                // Red sits in the lowest byte, then green, then blue. For example 0xFF8040 gives
                // red 0x40/255 ≈ 0.251, green 0x80/255 ≈ 0.502 and blue 1.0, each written with
                // float.ToString.
                uint col = ConvertToColour(PlatformOptions["option_ios_splashscreen_background_colour"]);
                float red = ((float)(col & 0xFF)) / 255.0f;
                float green = ((float)((col & 0xFF00) >> 8)) / 255.0f;
                float blue = ((float)((col & 0xFF0000) >> 16)) / 255.0f;
                builder.AppendLine("YYLaunchScreenBackgroundRed=" + red.ToString());
                builder.AppendLine("YYLaunchScreenBackgroundGreen=" + green.ToString());
                builder.AppendLine("YYLaunchScreenBackgroundBlue=" + blue.ToString());
            }

            if (PlatformOptions.ContainsKey("option_ios_apple_sign_in"))
            {
                // Enabled writes -1 and disabled writes an empty value.
                builder.AppendLine("EnableAppleSignIn=" + (((bool)PlatformOptions["option_ios_apple_sign_in"]) ? "-1" : ""));
            }

            builder.AppendLine("AppId=" + PlatformOptions["option_ios_bundle_name"]);
            // For packaging, the devices option is written one higher, so 0 becomes 1 and 2
            // becomes 3. Compile always writes 0.
            builder.AppendLine("DeviceType=" + (_package ? (((long)PlatformOptions["option_ios_devices"])+1L).ToString() : "0"));
            // Try and get team id from the platform options or from the platform settings
            var teamIdentifier = PlatformOptions["option_ios_team_id"] as string;
            // A blank or missing team id in the project falls back to the machine's
            // default_team_id setting, which may itself be empty.
            if (string.IsNullOrWhiteSpace(teamIdentifier))
            {
                teamIdentifier = BuildEnv.GetPlatformSetting("machine.Platform Settings.iOS.default_team_id", "");
            }
            builder.AppendLine("TeamIdentifier=\""+ teamIdentifier + "\"");

            // pass xcodebuild toolchain  version to asset compiler
            var XCodeBuildToolsVersionString = MacUtils.RunCommandOnMac(BuildEnv.GetVariable("runtimeLocation"), "xcode-select -v", true);

            // Every run of digits is joined in order, so a hypothetical "xcode-select version
            // 2397." gives 2397, while "12.3" would give 123. int.Parse throws if the output has
            // no digits at all.
            if (XCodeBuildToolsVersionString.StartsWith("xcode-select version"))
            {
                String VersionString = String.Empty;
                foreach (var m in Regex.Matches(XCodeBuildToolsVersionString, @"\d+"))
                {
                    VersionString = VersionString + m;
                }
                int VersionInt = int.Parse(VersionString);
                builder.AppendLine("XcodeBuildToolsVersion=" + VersionInt.ToString());
            }

            // The first call does the extension scan; later calls return the cached answer.
            builder.AppendLine("CocoapodsEnabled=" + (IsUsingCocoaPods() ? "True" : "False"));
            // A missing broadcast option counts as disabled.
            bool EnableBroadcast = PlatformOptions.ContainsKey("option_ios_enable_broadcast") ? (bool)PlatformOptions["option_ios_enable_broadcast"] : false;
            builder.AppendLine("BroadcastEnabled=" + (EnableBroadcast ? "True" : "False"));

            string min_version = "";
            // MinVersion is written even when no minimum is set, with an empty value.
            if (PlatformOptions.ContainsKey("option_ios_min_version") &&
                !string.IsNullOrEmpty(PlatformOptions["option_ios_min_version"] as string))
            {
                min_version = PlatformOptions["option_ios_min_version"] as string;
            }
            builder.AppendLine("MinVersion=" + BuildEnv.MacroExpand(min_version,null));

            List<string> optionsINILines = new List<string>();
            // Lines produced by the extensions are appended unchanged after the fixed keys.
            Program.GameOptions.ProcessExtensionOptions(ref optionsINILines);
            foreach(var option in optionsINILines)
            {
                builder.AppendLine(option);
            }

            string projfileLoc = Path.Combine(BuildEnv.GetVariable("outputFolder"), "options.ini");
            // The old file is deleted and the folder created before writing, so the result holds
            // only this run's lines.
            if(File.Exists(projfileLoc))
            {
                File.Delete(projfileLoc);
            }
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(projfileLoc));
            File.WriteAllText(projfileLoc, builder.ToString());
        }

        /// <summary>
        /// Runs PreCleanStep, then the remote delete and uninstall, then the base clean, then
        /// PostCleanStep.
        /// </summary>
        public override void Clean()
        {
            PreCleanStep();
            YYDictionary<string, object> PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
            iosClean(BuildEnv.GetVariable("runtimeLocation"), PlatformOptions);
            base.Clean();
            PostCleanStep();
        }

        void RunYYC()
        {
            // deviceID below prefers the targetDevice variable and only falls back to the record's
            // "device" entry.
            YYDictionary<string, object> device = BuildEnv.GetDevice("ios", false);
            YYDictionary<string, object> PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
            var signingCertificate = "Apple Development";
            string Pref_ApplicationName = Path.Combine(BuildEnv.GetVariable("outputFolder"), Utils.MakeValidNameNoSquareBrackets(BuildEnv.Macros["project_name"] as string));
            string deviceID = BuildEnv.HasVariable("targetDevice") ? BuildEnv.GetVariable("targetDevice") : device["device"] as string;

            // This YYC path passes no debugger IP and an empty yydebug file, unlike the VM path in
            // Run.
            MacUtils.iosSendAndRunXCode(BuildEnv.GetVariable("runtimeLocation"), Pref_ApplicationName, null, false, signingCertificate, "iOS", deviceID, BuildEnv.GetVariable("lastTargetDevice"), m_suppressBuild, Utils.MakeValidNameNoSquareBrackets(BuildEnv.Macros["project_name"] as string), PlatformOptions, "", remote_install_path, IsUsingCocoaPods());
            // Run returns right after calling this method, so PostRunStep is called here instead
            // of in Run.
            PostRunStep();
            System.Console.Out.WriteLine("-----------------------------------------------------------");
        }

        public void HandleExtensions()
        {
            var PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
            // Spaces are replaced and "~/" is expanded with the session's homedir; parentheses are
            // left as they are.
            var remoteDirPath = ((PlatformOptions["option_ios_output_dir"] as string) + "/" + IOS_PATH_MONIKER).Replace(" ", "_").Replace("~/", SSH.s_putty.homedir + "/");
            var Pref_ApplicationName = Utils.MakeValidNameNoSquareBrackets(BuildEnv.Macros["project_name"] as string);
            Program.HandleiOSExtensions(remoteDirPath, Pref_ApplicationName);
        }

        /// <summary>
        /// Writes options.ini, clears the previous remote build unless suppressed, then runs the
        /// asset compiler with the debug, Mac home, source and options.ini switches plus the
        /// build-type switches.
        /// </summary>
        public override void Compile()
        {
            IniFile();

            YYDictionary<string, object> PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
            if (!m_suppressBuild)
            {
                MacUtils.iosMinimalClean(BuildEnv.GetVariable("runtimeLocation"), PlatformOptions, remote_install_path);
            }

            // Path.Combine with a single element returns that path unchanged; YYC swaps in the
            // "yyc" subfolder.
            var llvmSourceFolder = System.IO.Path.Combine(new string[] { BuildEnv.GetVariable("runtimeLocation") });
            if (Program.Runtime == "YYC")
            {
                llvmSourceFolder = System.IO.Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "yyc");
            }

            var optionsINILocation = System.IO.Path.Combine(BuildEnv.GetVariable("outputFolder"), "options.ini");

            // check macHome
            YYDictionary<string, object> device = BuildEnv.GetDevice("ios", false);
            string macHomeDir = "";
            // The Mac home directory is only queried when the device names a host Mac; otherwise
            // /MacHomeDir is passed as "".
            if (device.ContainsKey("hostmac"))
            {
                macHomeDir = MacUtils.RunCommandOnMac(BuildEnv.GetVariable("runtimeLocation"), "echo ~", true);
            }

            string cmdString = BuildEnv.GetVariable("assetCompiler");

            if (Program.IsDebug)
            {
                cmdString = cmdString + " /dbgp=" + BuildEnv.GetVariable("debuggerPort");
            }
            if (Program.YYDebug) {
                cmdString = cmdString + " /debug";
            }
            // For example "<assetCompiler> /dbgp=6502 /MacHomeDir="/Users/a"
            // /llvmSource="<runtime>" /optionsini="<out>/options.ini"", followed by the build-type
            // switches.
            cmdString = cmdString + " /MacHomeDir=\"" + macHomeDir + "\" /llvmSource=\"" + llvmSourceFolder + "\" /optionsini=\"" + optionsINILocation + "\"";

            cmdString = cmdString + BuildEnv.GetBuildTypeCommandline(false);

            // PreBuildStep and PostBuildStep wrap only the asset compiler run, not the options.ini
            // writing or the remote clean.
            PreBuildStep();
            Program.ExecuteAssetCompiler(cmdString);
            PostBuildStep();
        }

        public override void Run()
        {
            // The simulator is launched before compiling, and only when a build is going to
            // happen.
            PreRunStep();
            YYDictionary<string, object> device = BuildEnv.GetDevice("ios", false);

            // start the simulator if selected??
            if (device.ContainsKey("type") && (device["type"] as string)== "platformdevice_type_simulator" && !m_suppressBuild)
            {
                LaunchSimulator();
            }

            YYDictionary<string, object> PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
            // A rerun skips compiling and extension generation and reuses the existing output.
            if (!Program.IsRerun)
            {
                Compile();

                // extension generated sources are separate from asset compiler.
                // really should be build in as part of asset compiler
                HandleExtensions();
            }

            // YYC hands off to RunYYC, which calls PostRunStep itself; that is why this path
            // returns early.
            if (Program.Runtime == "YYC")
            {
                RunYYC();
                return;
            }

            string yydebugFile = "";
            // The yydebug file is pulled out of "<project_name>.zip" in outputFolder and passed to
            // the Xcode send step.
            yydebugFile = Utils.ExtractYYDebugFile((Path.Combine(BuildEnv.GetVariable("outputFolder"), BuildEnv.Macros["project_name"] + ".zip")));

            var signingCertificate = "Apple Development";
            string Pref_ApplicationName = Path.Combine(BuildEnv.GetVariable("outputFolder"), Utils.MakeValidNameNoSquareBrackets(BuildEnv.Macros["project_name"] as string));

            // Send IP Address
            String IPAddress = null;
            // The device IP is forwarded only for debug builds and only when the record has one.
            if (Program.IsDebug && !String.IsNullOrEmpty(m_deviceIP))
            {
                IPAddress = m_deviceIP;
            }
            string deviceID = BuildEnv.HasVariable("targetDevice") ? BuildEnv.GetVariable("targetDevice") : device["device"] as string;

            // Without a host Mac nothing is sent, and only the Pre and Post run steps take effect.
            if (device.ContainsKey("hostmac"))
            {
                MacUtils.iosSendAndRunXCode(BuildEnv.GetVariable("runtimeLocation"), Pref_ApplicationName, IPAddress, false, signingCertificate, "iOS", deviceID, BuildEnv.GetVariable("lastTargetDevice"), m_suppressBuild, Utils.MakeValidNameNoSquareBrackets(BuildEnv.Macros["project_name"] as string), PlatformOptions, yydebugFile, remote_install_path, IsUsingCocoaPods());
            }
            PostRunStep();
        }

        /// <summary>
        /// Writes the xcconfig with the signing identity into the local project folder. With a host
        /// Mac it copies that folder to "&lt;name&gt;FromPC", runs RemoteBuildStep, rsyncs the
        /// result into "&lt;name&gt;", then opens the project in Xcode or builds and opens an
        /// archive.
        /// </summary>
        void CreateiOSExecutableYYC()
        {            
            // doMac gates every remote step; without a host Mac only the local xcconfig is
            // written.
            bool doMac = BuildEnv.GetDevice("ios", false).ContainsKey("hostmac");
            System.Console.WriteLine("CreateiOSExecutableYYC");
            YYDictionary<string, object> PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
            var dirPath = PlatformOptions["option_ios_output_dir"] as string;
            dirPath = dirPath + "/" + IOS_PATH_MONIKER;
            var remoteDirPath = dirPath.Replace("~/", SSH.s_putty.homedir + "/");
            var Pref_ApplicationName = Utils.MakeValidNameNoSquareBrackets(BuildEnv.Macros["project_name"] as string);

            StringBuilder strBuilder = new StringBuilder();
            string SourceDir = Path.Combine(BuildEnv.GetVariable("outputFolder"), Utils.MakeValidNameNoSquareBrackets(BuildEnv.Macros["project_name"] as string));
            string runtimeLocation = BuildEnv.GetVariable("runtimeLocation");
            String Pref_XCodeDeveloperRoot = "";
            var signingCertificate = "Apple Development";

            if (doMac)
            {
                // The sed keeps the path up to and including ".app", giving the Xcode bundle used
                // with "open -a"; an empty result falls back to a plain "open".
                Pref_XCodeDeveloperRoot = MacUtils.RunCommandOnMac(runtimeLocation, "xcode-select -p | sed 's/.app.*/.app/'", true);

                // Xcode is quit before the remote folders are created and refilled.
                SSH.s_putty.plink("osascript -e 'tell app \"Xcode\" to quit'", true);
                SSH.s_putty.plink("mkdir -p \"" + Utils.BashEscapeString(remoteDirPath) + "\"", true);
                SSH.s_putty.plink("mkdir -p \"" + Utils.BashEscapeString(remoteDirPath) + "/" + Pref_ApplicationName + "\"", true);
                SSH.s_putty.plink("mkdir -p \"" + Utils.BashEscapeString(remoteDirPath) + "/" + Pref_ApplicationName + "FromPC\"", true);
            }

            // create certificate config

            bool useCocoaPods = IsUsingCocoaPods();

            strBuilder.Clear();
            strBuilder.AppendLine("CODE_SIGN_IDENTITY=" + signingCertificate);
            // CONFIGURATION_BUILD_DIR is written only without CocoaPods, so pod builds keep
            // Xcode's default build folder.
            if(!useCocoaPods)
            {
                // pods requiring a custom build directory does not work great
                // but seams to work if builds is set back to original after (weird hack)
                strBuilder.AppendLine("CONFIGURATION_BUILD_DIR=" + dirPath);
            }

            System.IO.Directory.CreateDirectory(SourceDir);
            System.IO.File.WriteAllText(Path.Combine(SourceDir, "__yy_certificate.xcconfig"), strBuilder.ToString());

            if (!doMac)
            {
                return;
            }

            // copy to da build server.
            SSH.s_putty.pscp(SourceDir + "/", remoteDirPath + "/" + Pref_ApplicationName + "FromPC/", true);

            // remote build step -- assume mac is same as PC?
            RemoteBuildStep(remoteDirPath + "/" + Pref_ApplicationName + "FromPC/");

            // copy good stuff back.
            SSH.s_putty.plink("rsync -c -r -l " + Utils.BashEscapeString(remoteDirPath) + "/" + Pref_ApplicationName + "FromPC/ " + Utils.BashEscapeString(remoteDirPath + "/" + Pref_ApplicationName) + "", true);

            // Open Xcode
            if (!useCocoaPods)
            {
                if (Pref_XCodeDeveloperRoot.Length < 1)
                {
                    // After opening the project, the loop polls every 2 seconds until a directory
                    // matching "xc*data" appears inside the .xcodeproj.
                    SSH.s_putty.plink("cd " + Utils.BashEscapeString(remoteDirPath) + "/" + Pref_ApplicationName + "; open " + Pref_ApplicationName + ".xcodeproj; while [ ! -d  " + Utils.BashEscapeString(remoteDirPath) + "/" + Pref_ApplicationName + "/" + Pref_ApplicationName + ".xcodeproj/xc*data ]; do sleep 2; done;", true);
                }
                else
                {
                    SSH.s_putty.plink("cd " + Utils.BashEscapeString(remoteDirPath) + "/" + Pref_ApplicationName + "; open -a \"" + Pref_XCodeDeveloperRoot + "\" " + Pref_ApplicationName + ".xcodeproj; while [ ! -d  " + Utils.BashEscapeString(remoteDirPath) + "/" + Pref_ApplicationName + "/" + Pref_ApplicationName + ".xcodeproj/xc*data ]; do sleep 2; done;", true);
                }

                //
                // does a command line build and will spin up a XCode window with  results.
                if (m_suppressBuild)
                {
                    // A suppressed build only opens the project again and returns without
                    // archiving.
                    SSH.s_putty.plink("cd " + Utils.BashEscapeString(remoteDirPath) + "/" + Pref_ApplicationName + "; open " + Pref_ApplicationName + ".xcodeproj; ", true);
                    return;
                }

                System.IO.StreamReader reader = null;
                // "xcodebuild archive" runs asynchronously; its output reader and result go to
                // XCodeOutputReader, which streams them to the console until the build ends.
                var buildResult = SSH.s_putty.plink_run_async("cd " + Utils.BashEscapeString(remoteDirPath) + "/" + Pref_ApplicationName + "; " +
                                    "security unlock-keychain -p " + ShellQuote(this.password) + "; " +
                                    "xcodebuild -allowProvisioningUpdates -allowProvisioningDeviceRegistration -sdk iphoneos " +
                                    "-xcconfig \"" + Utils.BashEscapeString(remoteDirPath) + "/" + Pref_ApplicationName + "/__yy_certificate.xcconfig" + "\" " +
                                    "-scheme " + Pref_ApplicationName + " archive ; ", out reader);
                XCodeOutputReader outputReader = new XCodeOutputReader(reader, buildResult);
                outputReader.Process(Console.Out);

                // get archive and open in XCode organizer.
                strBuilder.Clear();
                // "ls -d -t" sorts the matching archives newest first, so the first line is taken
                // as the archive just built.
                SSH.s_putty.plink_get_output("find ~/Library/Developer/Xcode/Archives -name '" + Pref_ApplicationName + "*.xcarchive' -print0 | xargs -0 ls -d -t", strBuilder, true );
                string ArchiveList = strBuilder.ToString().Trim();

                // An empty list means no archive with this name exists, which is treated as a
                // failed package.
                if (ArchiveList.Length==0)
                {
                    throw new Exception("could not find archive");
                }
                string Archive = ArchiveList.Split('\n')[0];
                Archive = Archive.Replace("\r", ""); // magic in ssh output.
                Console.WriteLine("Found archive " + Archive);

                if (Pref_XCodeDeveloperRoot.Length < 1)
                {
                    SSH.s_putty.plink("cd " + Utils.BashEscapeString(remoteDirPath) + "/" + Pref_ApplicationName + "; open \"" + Archive + "\"; ", true);
                }
                else
                {
                    SSH.s_putty.plink("cd " + Utils.BashEscapeString(remoteDirPath) + "/" + Pref_ApplicationName + "; open -a \"" + Pref_XCodeDeveloperRoot + "\" \"" + Archive + "\"; ", true);
                }
                Console.Out.WriteLine("Package now open in Xcode Organizer on Mac.");
            }
        }

        /// <summary>
        /// Writes options.ini in package mode, runs the asset compiler with package switches, then
        /// generates extension sources. It then builds the executable either through
        /// CreateiOSExecutableYYC or MacUtils, and with CocoaPods on a host Mac runs PodInstall and
        /// opens the workspace.
        /// </summary>
        public override void Package()
        {
            IniFile(true);

            string macHomeDir = "";
            YYDictionary<string, object> device = BuildEnv.GetDevice("ios", false);
            if (device.ContainsKey("hostmac"))
            {
                macHomeDir = MacUtils.RunCommandOnMac(BuildEnv.GetVariable("runtimeLocation"), "echo ~", true);
            }
            var llvmSourceFolder = System.IO.Path.Combine(new string[] { BuildEnv.GetVariable("runtimeLocation") });
            if (Program.Runtime == "YYC")
            {
                llvmSourceFolder = System.IO.Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "yyc");
            }

            var optionsINILocation = System.IO.Path.Combine(BuildEnv.GetVariable("outputFolder"), "options.ini");

            YYDictionary<string, object> PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
            var signingCertificate = "Apple Development";
            string Pref_ApplicationName = Path.Combine(BuildEnv.GetVariable("outputFolder"), Utils.MakeValidNameNoSquareBrackets(BuildEnv.Macros["project_name"] as string));
            PreBuildStep();
            // The same switches as Compile except the debug ones; GetBuildTypeCommandline gets
            // true here.
            Program.ExecuteAssetCompiler(BuildEnv.GetVariable("assetCompiler") + " /MacHomeDir=\"" + macHomeDir + "\" /llvmSource=\"" + llvmSourceFolder + "\" /optionsini=\"" + optionsINILocation + "\"" + BuildEnv.GetBuildTypeCommandline(true));
            PostBuildStep();

            HandleExtensions();

            PrePackageStep();
            bool useCocoaPods = IsUsingCocoaPods();
            if (Program.Runtime == "YYC")
            {
                CreateiOSExecutableYYC();
            }
            else
            {
                // For the VM runtime the executable is built only when a host Mac is named.
                if (device.ContainsKey("hostmac"))
                {
                    MacUtils.CreateiOSExecutable(BuildEnv.GetVariable("runtimeLocation"), Pref_ApplicationName, PlatformOptions, BuildEnv.Macros["project_name"] as string, m_suppressBuild, signingCertificate, useCocoaPods);
                }
            }

            // The && order means PodInstall runs only with CocoaPods and a host Mac; the workspace
            // opens only when it returns true.
            if(useCocoaPods
                && device.ContainsKey("hostmac")
                && MacUtils.PodInstall(PlatformOptions, BuildEnv.Macros["project_name"] as string, "option_ios_output_dir", IOS_PATH_MONIKER))
            {
                if (Program.Runtime == "YYC")
                {
                    LaunchXcWorkspaceYYC();
                }
                else
                {
                    LaunchXcWorkspace(Pref_ApplicationName, m_suppressBuild, PlatformOptions);
                }                
            }
            PostPackageStep();
        }

        /// <summary>
        /// Opens the CocoaPods workspace on the Mac and waits for Xcode to write its data folder.
        /// Unless suppressed, it then archives with xcodebuild and opens the newest archive.
        /// Package passes the local application path as _workingFolder.
        /// </summary>
        public void LaunchXcWorkspace(string _workingFolder, bool _suppressBuild, YYDictionary<string, object>  _platformOptions)
        {
            var Pref_XCodeDeveloperRoot = MacUtils.RunCommandOnMac(_workingFolder, "xcode-select -p | sed 's/.app.*/.app/'", true);

            // The install folder comes from MacUtils.iosGetOutputDir with "~/" expanded; the
            // project folder inside it is named by MacUtils.s_ProjectName.
            var Pref_MacInstallDir = MacUtils.iosGetOutputDir(_platformOptions).Replace("~/", SSH.s_putty.homedir + "/");


            // Opening only if _suppressBuild ?  doesn't seem to leave xcode/workspaces open.
            if (Pref_XCodeDeveloperRoot.Length < 1)
            {
                // Polls every 2 seconds until the project's "xc*data" folder exists before going
                // on.
                MacUtils.RunCommandOnMac(_workingFolder, "cd " + Utils.BashEscapeString(Pref_MacInstallDir + "/" + MacUtils.s_ProjectName) + "/; open " + MacUtils.s_ProjectName + ".xcworkspace; while [ ! -d  " + Utils.BashEscapeString(Pref_MacInstallDir + "/" + MacUtils.s_ProjectName) + "/" + MacUtils.s_ProjectName + ".xcodeproj/xc*data ]; do sleep 2; done;", true);
            }
            else
            {
                MacUtils.RunCommandOnMac(_workingFolder, "cd " + Utils.BashEscapeString(Pref_MacInstallDir + "/" + MacUtils.s_ProjectName) + "/; open -a '" + Pref_XCodeDeveloperRoot + "' " + MacUtils.s_ProjectName + ".xcworkspace; while [ ! -d  " + Utils.BashEscapeString(Pref_MacInstallDir + "/" + MacUtils.s_ProjectName) + "/" + MacUtils.s_ProjectName + ".xcodeproj/xc*data ]; do sleep 2; done;", true);
            }

            if (!_suppressBuild)
            {
                YYDictionary<string, object> device = BuildEnv.GetDevice("ios", false);
                // The device's plain password is replaced by the decrypted password from
                // MacUtils.s_pubTargetOptions when that has one. A blank result leaves out the
                // keychain unlock.
                string Pref_MacPassword = device.ContainsKey("password") ? (device["password"] as string) : "";
                if (MacUtils.s_pubTargetOptions != null && MacUtils.s_pubTargetOptions.ContainsKey("encrypted_password"))
                {
                    Pref_MacPassword = Utils.Decrypt(MacUtils.s_pubTargetOptions["encrypted_password"] as string, BuildEnv.License["email"]);
                }
                System.IO.StreamReader reader = null;
                // Unlike the YYC variants, this command builds the .xcworkspace and uses the
                // password worked out above rather than the password field.
                var buildResult = SSH.s_putty.plink_run_async("cd " + Utils.BashEscapeString(Pref_MacInstallDir + "/" + MacUtils.s_ProjectName) + "/; " +
                                    (String.IsNullOrWhiteSpace(Pref_MacPassword) ? "" : ("security unlock-keychain -p " + ShellQuote(Pref_MacPassword) + ";")) +
                                    "xcodebuild -allowProvisioningUpdates -allowProvisioningDeviceRegistration -workspace " +
                                    Utils.BashEscapeString(Pref_MacInstallDir + "/" + MacUtils.s_ProjectName + "/" + MacUtils.s_ProjectName + ".xcworkspace") + " " +
                                    "-sdk iphoneos -allowProvisioningUpdates -xcconfig " +
                                    "\"" + Utils.BashEscapeString(Pref_MacInstallDir + "/" + MacUtils.s_ProjectName) + "/__yy_certificate.xcconfig" + "\" " +
                                    "-scheme " +
                                    MacUtils.s_ProjectName + " archive ; ", out reader);
                XCodeOutputReader outputReader = new XCodeOutputReader(reader, buildResult);
                outputReader.Process(Console.Out);

                // get archive and open in XCode organizer.
                var strBuilder = new StringBuilder();
                strBuilder.Clear();
                SSH.s_putty.plink_get_output("find ~/Library/Developer/Xcode/Archives -name '" + MacUtils.s_ProjectName + "*.xcarchive' -print0 | xargs -0 ls -d -t", strBuilder, true);
                string ArchiveList = strBuilder.ToString().Trim();

                if (ArchiveList.Length==0)
                {
                    throw new Exception("could not find archive");
                }
                // ls -t puts the newest archive first, and the carriage return is stripped from
                // that line before it is used as a path.
                string Archive = ArchiveList.Split('\n')[0];
                Archive = Archive.Replace("\r", ""); // magic in ssh output.
                Console.WriteLine("Found archive " + Archive);

                if (Pref_XCodeDeveloperRoot.Length < 1)
                {
                    MacUtils.RunCommandOnMac(_workingFolder, "cd " + Utils.BashEscapeString(Pref_MacInstallDir) + "/" + MacUtils.s_ProjectName + "; open '" + Archive + "'; ", true);
                }
                else
                {
                    MacUtils.RunCommandOnMac(_workingFolder, "cd " + Utils.BashEscapeString(Pref_MacInstallDir) + "/" + MacUtils.s_ProjectName + "; open -a '" + Pref_XCodeDeveloperRoot + "' '" + Archive + "'; ", true);
                }
                Console.WriteLine("Package now open in Xcode Organizer on Mac.");
            }
        }

        /// <summary>
        /// The YYC counterpart of LaunchXcWorkspace. It works in "&lt;output
        /// dir&gt;/&lt;moniker&gt;/&lt;name&gt;" with "~/" expanded. A suppressed build only opens
        /// the workspace; otherwise it archives and opens the newest archive.
        /// </summary>
        public void LaunchXcWorkspaceYYC()
        {
            var PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
            var remoteDirPath = ((PlatformOptions["option_ios_output_dir"] as string) + "/" + IOS_PATH_MONIKER).Replace("~/", SSH.s_putty.homedir + "/");
            var Pref_ApplicationName = Utils.MakeValidNameNoSquareBrackets(BuildEnv.Macros["project_name"] as string);
            StringBuilder strBuilder = new StringBuilder();
            // The Xcode bundle path is queried before the suppressed check, even though the
            // suppressed path opens the workspace without it.
            string Pref_XCodeDeveloperRoot = MacUtils.RunCommandOnMac(BuildEnv.GetVariable("runtimeLocation"), "xcode-select -p | sed 's/.app.*/.app/'", true);

            if (m_suppressBuild)
            {
                SSH.s_putty.plink("cd " + Utils.BashEscapeString(remoteDirPath) + "/" + Pref_ApplicationName + "; open " + Pref_ApplicationName + ".xcworkspace; ", true);
                return;
            }

            System.IO.StreamReader reader = null;
            // The keychain is unlocked with the password field resolved in the constructor, even
            // when that is empty.
            var buildResult = SSH.s_putty.plink_run_async("cd " + Utils.BashEscapeString(remoteDirPath) + "/" + Pref_ApplicationName + "; " +
                                "security unlock-keychain -p " + ShellQuote(this.password) + "; " +
                                "xcodebuild -allowProvisioningUpdates -allowProvisioningDeviceRegistration -workspace " +
                                Utils.BashEscapeString(remoteDirPath + "/" + Pref_ApplicationName + "/" + Pref_ApplicationName + ".xcworkspace") + " " +
                                "-sdk iphoneos -xcconfig " +
                                "\"" + Utils.BashEscapeString(remoteDirPath) + "/" + Pref_ApplicationName + "/__yy_certificate.xcconfig" + "\" " +
                                "-scheme " +
                                Pref_ApplicationName + " archive ; ", out reader);
            XCodeOutputReader outputReader = new XCodeOutputReader(reader, buildResult);
            outputReader.Process(Console.Out);

            // get archive and open in XCode organizer.
            strBuilder.Clear();
            SSH.s_putty.plink_get_output("find ~/Library/Developer/Xcode/Archives -name '" + Pref_ApplicationName + "*.xcarchive' -print0 | xargs -0 ls -d -t", strBuilder, true);
            string ArchiveList = strBuilder.ToString().Trim();

            if (ArchiveList.Length==0)
            {
                throw new Exception("could not find archive");
            }
            string Archive = ArchiveList.Split('\n')[0];
            Archive = Archive.Replace("\r", ""); // magic in ssh output.
            Console.WriteLine("Found archive " + Archive);

            if (Pref_XCodeDeveloperRoot.Length < 1)
            {
                SSH.s_putty.plink("cd " + Utils.BashEscapeString(remoteDirPath) + "/" + Pref_ApplicationName + "; open \"" + Archive + "\"; ", true);
            }
            else
            {
                SSH.s_putty.plink("cd " + Utils.BashEscapeString(remoteDirPath) + "/" + Pref_ApplicationName + "; open -a \"" + Pref_XCodeDeveloperRoot + "\" \"" + Archive + "\"; ", true);
            }
            Console.Out.WriteLine("Package now open in Xcode Organizer on Mac.");
        }

        /// <summary>
        /// Builds the asset compiler argument string for an iOS build of the BaseProject plus the
        /// current project. YYC adds the yyc source folder; any other runtime adds /studio and
        /// /cvm.
        /// </summary>
        public static string GetiOSBuildOptions(string active_config, string runtime)
        {
            // generate compiler arguments
            string cfg = string.Format("/cfg=\"{0}\"", active_config);

            var machineType = "ios";
            if (runtime == "YYC")
            {
                machineType = "llvm-ios";
            }
            // For example with runtime "YYC" this gives "/m=llvm-ios /tgt=<iOS target mask>",
            // followed by /llvmSource pointing at "<runtimeLocation>/yyc/".
            string tgt = string.Format("/m={1} /tgt={0}", Targets.TargetMask["ios"], machineType);

            if (runtime == "YYC")
            {
                tgt = tgt + string.Format(" /llvmSource=\"{0}/yyc/\" ", BuildEnv.variables["runtimeLocation"]);
            }
            else
            {
                tgt = tgt + string.Format(" /studio ");
            }

            var sh = "True";
            var projectLoc = Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "BaseProject", "BaseProject.yyp");

            var outputFolder = BuildEnv.GetVariable("outputFolder");

            // The common options come first, then the target, config, output folder and
            // options.ini path, all inside outputFolder.
            string args = Program.CommonBuildOptions + " " + tgt + " /nodnd " + cfg + " /v /hprt=51269 /o=\"" + outputFolder + "\" /sh=" + sh + " /optionsini=\"" + Path.Combine(outputFolder, "options.ini") + "\" ";
            if (runtime != "YYC")
            {
                args = args + " /cvm ";
            }
            // The base project path goes in /baseproject and the user project path comes last as
            // the positional argument.
            args = args + "/baseproject=\"" + projectLoc + "\" \"" + BuildEnv.GetVariable("projectPath") + "\"";

            return args;
        }

        // Output detected iOS devices to compile_output_file_name as JSON
        public void DetectDevices()
        {
            List<YYDictionary<String,Object>> detectedDevices = new List<YYDictionary<String, Object>>();
            StringBuilder sb = new StringBuilder();
            // The raw output is trimmed, and an empty result returns before the output file is
            // created.
            SSH.s_putty.plink_get_output("xcrun xcdevice list 2>&1", sb, true);
            string xcDeviceListOutput = sb.ToString().Trim();
            if (String.IsNullOrEmpty(xcDeviceListOutput))
            {
                Console.WriteLine("xcrun xcdevice list failed to detect any devices");
                return;
            } else {
                Console.WriteLine("xcrun xcdevice list detected devices");
            }

            List<YYDictionary<string, object>> detectedXcodeDeviceslist; 

            try
            {
                // Output that is not a JSON array of objects is logged with its full text, and the
                // method returns without writing the file.
                detectedXcodeDeviceslist = JsonConvert.DeserializeObject<List<YYDictionary<string, object>>>(xcDeviceListOutput);
            } catch (Exception e)
            {
                Console.WriteLine("Failed to parse xcrun xcdevice list output: " + e.Message);
                Console.WriteLine("Output was: " + xcDeviceListOutput);
                return;
            }

            // The JSON is written by hand: an opening line, one object per line with a comma
            // before every object but the first, then a closing line.
            using (FileStream fs = new FileStream((BuildEnv.HasVariable("compile_output_file_name") ? BuildEnv.GetVariable("compile_output_file_name") : ""), FileMode.Create))
            {
                var writer = new StreamWriter(fs);
                writer.WriteLine("{ \"devices\" : [");
                bool first = true;

                foreach (YYDictionary<string, Object> device in detectedXcodeDeviceslist)
                {
                    bool isSimulator = device.ContainsKey("simulator") && (bool)device["simulator"];
                    // Entries with no "platform" key count as physical; only simulators and other
                    // platforms are left out.
                    bool isPhysicalDevice = !device.ContainsKey("platform") || device["platform"] as string == "com.apple.platform.iphoneos";
                    if (!isSimulator && isPhysicalDevice)
                    {
                        YYDictionary<String, Object> device_info = new YYDictionary<string, object>();
                        string name = device.ContainsKey("name") ? device["name"] as string : "";
                        string osVersion = device.ContainsKey("operatingSystemVersion") ? device["operatingSystemVersion"] as string : "";
                        string identifier  = device.ContainsKey("identifier") ? device["identifier"] as string : "";
                        string modelCode = device.ContainsKey("modelCode") ? device["modelCode"] as string : "";
                        bool available = device.ContainsKey("available") && (bool)device["available"];
                        string ver = osVersion;
                        // "9.1.1 (extra)" is cut to "9.1.1", which goes into both the display name
                        // and "version".
                        int firstSpace = osVersion.IndexOf(' ');
                        if (firstSpace > 0)
                        {
                            // the version returned has extra text after the version eg '9.1.1 (something else)', so just extract the numeric bit at the start
                            ver = osVersion.Substring(0, firstSpace);
                        }

                        device_info["productType"] = modelCode;
                        device_info["displayname"] = name + " (" + ver + ")";
                        device_info["version"] = ver;
                        device_info["device"] = identifier;
                        device_info["type"] = "platformdevice_type_device";
                        // Availability maps to the connected or disconnected status strings.
                        device_info["status"] = available ? "platformdevice_status_connected" : "platformdevice_status_disconnected";

                        detectedDevices.Add(device_info);
                        // Every value is turned into a string before serializing, so each object
                        // holds only string fields.
                        string dev = JsonConvert.SerializeObject(device_info.ToDictionary(item => item.Key.ToString(), item =>item.Value.ToString()));  
                        writer.WriteLine(String.Format("{0} {1}", first ? "" : ",", dev));

                        first = false;
                    }
                }

                // Always include a dummy device for building without a physical device 
                // (e.g. building in place and using the standard flow to then upload and run on a remote device or simulator)
                YYDictionary<String, Object> device_info_dummy = new YYDictionary<string, object>();
                device_info_dummy["productType"] = "iPhone";
                device_info_dummy["displayname"] = "My Device (Build Without Device)";
                device_info_dummy["version"] = "0.0.0";
                device_info_dummy["device"] = "00000000-0000000000000000";
                device_info_dummy["type"] = "platformdevice_type_device";
                device_info_dummy["status"] = "platformdevice_status_connected";

                string dev_dummy = JsonConvert.SerializeObject(device_info_dummy.ToDictionary(item => item.Key.ToString(), item => item.Value.ToString()));
                // The dummy is written after the real devices with the same comma rule, so a
                // successful parse always gives at least one entry.
                writer.WriteLine(String.Format("{0} {1}", first ? "" : ",", dev_dummy));

                writer.WriteLine("] }");
                writer.Close();
            }

        }

        /// <summary>
        /// Selects the section of "xcrun simctl list" output that the current line belongs to; the
        /// sections are chosen by header lines.
        /// </summary>
        private enum DetectParseMode
        {
            PARSE_SUPPORTED_DEVICES,
            PARSE_SUPPORTED_RUNTIME,
            PARSE_AVAILABLE_DEVICES,
            PARSE_UNKNOWN
        };

        /// <summary>
        /// displayName is greedy and the pattern is anchored at the end, so only the last two
        /// parenthesized groups become the UDID and status. For example "iPad Pro (11-inch) (ABC)
        /// (Booted)" gives "iPad Pro (11-inch)", "ABC" and "Booted".
        /// </summary>
        private static readonly Regex DeviceInformationPattern = new Regex(@"(?<displayName>.*) \((?<UDID>.*)\) \((?<status>.*)\)$", RegexOptions.Compiled);

        /// <summary>
        /// Walks "xcrun simctl list" line by line, switching mode on "==" headers and grouping
        /// device lines under "--" runtime headers. It then writes every iOS device line the regex
        /// can parse as a simulator entry in compile_output_file_name.
        /// </summary>
        public static void DetectSimulators()
        {
            StringBuilder sb = new StringBuilder();
            SSH.s_putty.plink_get_output("xcrun simctl list", sb, true);
						
            string sOutput = sb.ToString();
						Console.Write(sOutput);
						
            string[] sSplittedOutput = sOutput.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

            List<string> supportedDevices = new List<string>();
            List<string> supportedRuntimes = new List<string>();
            YYDictionary<string, List<string>> availableDevices = new  YYDictionary<string, List<string>>();

            string currentRuntime = "";
            // Lines before any header are treated as device lines.
            DetectParseMode mode = DetectParseMode.PARSE_AVAILABLE_DEVICES;

            foreach (string sOutputLine in sSplittedOutput)
            {
                if ("== Device Types ==" == sOutputLine)
                {
                    mode = DetectParseMode.PARSE_SUPPORTED_DEVICES;
                    continue;
                }
                if ("== Runtimes ==" == sOutputLine)
                {
                    mode = DetectParseMode.PARSE_SUPPORTED_RUNTIME;
                    continue;
                }
                if ("== Devices ==" == sOutputLine)
                {
                    mode = DetectParseMode.PARSE_AVAILABLE_DEVICES;
                    continue;
                }
                // Any other "==" header switches to PARSE_UNKNOWN, so its lines are skipped until
                // a known header appears.
                if (sOutputLine.StartsWith("=="))
                {
                    mode = DetectParseMode.PARSE_UNKNOWN;
                    continue;
                }

                switch (mode)
                {
                    case DetectParseMode.PARSE_UNKNOWN :
                        continue;
                    case DetectParseMode.PARSE_AVAILABLE_DEVICES:
                        // DetectParseMode.PARSE_AVAILABLE_DEVICES
                        if(sOutputLine.StartsWith("--"))
                        {
                            // A runtime header such as "-- iOS 17.0 --" becomes the key "iOS 17.0"
                            // for the device lines that follow.
                            currentRuntime = sOutputLine;
                            currentRuntime = currentRuntime.Replace("--", "");
                            currentRuntime = currentRuntime.Trim();
                        } else if(sOutputLine.Trim().Contains("unavailable") || !currentRuntime.StartsWith("iOS"))
                        {
                            continue;
                        } else
                        {
                            if (!availableDevices.ContainsKey(currentRuntime))
                            {
                                availableDevices[currentRuntime] = new List<string>();
                            }

                            availableDevices[currentRuntime].Add(sOutputLine);
                        }
                        continue;
                    case DetectParseMode.PARSE_SUPPORTED_DEVICES:                        
                        supportedDevices.Add(sOutputLine);
                        continue;
                    case DetectParseMode.PARSE_SUPPORTED_RUNTIME:
                        supportedRuntimes.Add(sOutputLine);
                        continue;
                }
            }

            // The file is created even when no simulators were found, in which case it holds an
            // empty array.
            using (FileStream fs = new FileStream(BuildEnv.GetVariable("compile_output_file_name"), FileMode.Create))
            {
                var writer = new StreamWriter(fs);
                writer.WriteLine("{ \"simulators\" : [");
                bool first = true;
                foreach (KeyValuePair<string, List<string>> runtime in availableDevices)
                {

                    foreach (var deviceLine in runtime.Value)
                    {
                        // The runtime name fills both productType and version, so "iOS 17.0"
                        // appears in both.
                        string runtimeSDKVersion = runtime.Key;

                        /*
                        Device line format:
                        iPhone 8 Plus (DD2C2FB6-9E39-4BB8-AECD-32E9A3E98DB4) (Shutdown)
                        */
                        YYDictionary<string, object> device_info = new YYDictionary<string, object>();

                        Match match = DeviceInformationPattern.Match(deviceLine.Trim());
                        // Lines the pattern cannot parse are left out of the output.
                        if (!match.Success)
                            continue;

                        string displayName = match.Groups["displayName"].Value.Trim();
                        string udid = match.Groups["UDID"].Value;
                        string status = match.Groups["status"].Value;

                        device_info["displayname"] = displayName;
                        device_info["productType"] = runtime.Key;
                        device_info["version"] = runtimeSDKVersion;
                        device_info["device"] = udid;
                        device_info["type"] = "platformdevice_type_simulator";

                        // Only "Shutdown" has its own status string; "Booted" and every other
                        // state become the unknown status.
                        switch(status)
                        {
                            case "Shutdown":
                                device_info["status"] = "platformdevice_status_shutdown";
                                break;
                            default:
                                device_info["status"] = "platformdevice_status_unknown";
                                break;
                        }

                        string dev = JsonConvert.SerializeObject(device_info.ToDictionary(item => item.Key.ToString(), item =>item.Value.ToString()));  
                        writer.WriteLine(String.Format("{0} {1}", first ? "" : ",", dev));

                        first = false;
                    }

                }
                writer.WriteLine("] }");
                writer.Close();
            }
        }

        public void LaunchSimulator()
        {
            YYDictionary<string, object> device = BuildEnv.GetDevice("ios", false);
            // Starts the Simulator app on the Mac with the device record's UDID as
            // CurrentDeviceUDID; Run calls this only for simulator-type devices when the build is
            // not suppressed.
            SSH.s_putty.plink(string.Format("open -a Simulator --args -CurrentDeviceUDID {0}", device["device"]), true);
        }

        public override bool RequiresLocalSettings()
        {
            return false;
        }
    }
}
