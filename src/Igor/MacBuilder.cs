/*
 * Builds, packages, runs, cleans and stops a macOS target, either on the Mac running this process
 * or on a remote Mac driven over SSH. The constructor reads the platform options, validates the
 * output folder and team identifier, derives remote_install_path and stores a RealSSH or LocalSSH
 * in the static SSH.s_putty. Every later shell command goes through that shared object. Compile
 * and ExecuteAssetCompiler write options.ini through IniFile before launching the asset compiler
 * between PreBuildStep and PostBuildStep. Run compiles unless rerunning, then either ships the
 * generated project for an xcodebuild (YYC) or installs and launches a runner, while Package hands
 * off to a VM or YYC app builder and can open the result on the Mac.
 */
namespace Igor
{
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Igor.Builders.Mac;

    /// <summary>
    /// Keeps the connection details and install path computed once in the constructor, so every
    /// build, clean, run and package step works on the same remote folder and the same SSH.s_putty
    /// connection.
    /// </summary>
    class MacBuilder : BaseTargetBuilder
    {

        /// <summary>
        /// Binding to the libc sysctlbyname call. Passing a null buffer makes it report only the
        /// needed size through oldLen. It is reached only from SystemIntInfo, which in this file is
        /// called only when running on the Mac itself.
        /// </summary>
        [DllImport("libc", EntryPoint = "sysctlbyname")]
        internal static extern int sysctlbyname([MarshalAs(UnmanagedType.LPStr)] String property, byte[] output, ref long oldLen, IntPtr newp, uint newlen);

        /// <summary>
        /// Project JSON options loaded from the platformConfig variable. The constructor, IniFile,
        /// GetAppCategory, Run and Package read keys from it directly, so a missing key or a
        /// wrongly typed value throws at the point of use.
        /// </summary>
        private YYDictionary<String, Object> PlatformOptions;
        /// <summary>
        /// Device settings for "mac". They are filled only when building from a non-Mac host and
        /// stay null on a Mac, which is why Run checks for null before reading the hostname.
        /// </summary>
        private YYDictionary<String, Object> TargetOptions;

        /// <summary>
        /// These stay null when the device settings are empty, and are empty strings on a local
        /// Mac.
        /// </summary>
        private string username;
        private string hostname;
        /// <summary>
        /// Reused after connecting: Clean pipes it to sudo, the xcodebuild command line unlocks the
        /// keychain with it, and Package passes it to the app builder.
        /// </summary>
        private string password;

        /// <summary>
        /// This can stay true only for YYC, because the constructor resets it otherwise. When true,
        /// MacSendAndRunXCode skips xcodebuild and opens the Xcode project instead of launching the
        /// app.
        /// </summary>
        private bool suppress_build;

        /// <summary>
        /// Absolute folder on the Mac where everything is installed. It is the output folder plus
        /// MAC_OUTPUT_MONIKER, with shell-awkward characters replaced and the leading "~/" expanded
        /// to the Mac user's home directory.
        /// </summary>
        private string remote_install_path;

        /// <summary>
        /// Returns "llvm-mac" for the YYC runtime and "mac" otherwise. This is the same choice
        /// GetMacBuildOptions makes for its /m= argument.
        /// </summary>
        public override string MachineTypeName()
        {
            string machineName = "mac";
            if (Program.Runtime == "YYC")
            {
                machineName = "llvm-mac";
            }
            return machineName;
        }

        /// <summary>
        /// The project-specific subfolder, recomputed from the project_name macro on every access.
        /// For example, "My Game &amp; Co" becomes "My_Game_&amp;_Co" and then
        /// "GM_MAC/My_Game___Co".
        /// </summary>
        public static string MAC_OUTPUT_MONIKER
        {
            get 
            {
                string projname = BuildEnv.MacroExpand("${project_name}").Replace(" ", "_").Replace("&", "_");
                return "GM_MAC/" + projname;
            }
        }

        /// <summary>
        /// Set on each Package call to either a VMAppBuilder or a YYCAppBuilder, depending on the
        /// runtime.
        /// </summary>
        IAppBuilder _appBuilder;

        /// <summary>
        /// Order matters here. The output folder is validated in its raw form, then sanitized. The
        /// "~/" can only be expanded after the connection supplies a home directory, so the folder
        /// is validated a second time in its final form.
        /// </summary>
        public MacBuilder()
        {
            PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
            // Defaults to "False" when the setting is absent. Boolean.Parse throws if the stored
            // text is anything other than true or false.
            suppress_build = Boolean.Parse(BuildEnv.GetPlatformSetting("machine.Platform Settings.macOS.suppress_build", "False"));
            if (Program.Runtime != "YYC")
            {
                suppress_build = false;
            }
            
            // The key must exist, or the indexer throws. The value is used unsanitized here, so
            // spaces are still present for VerifyTargetFolder to catch.
            string mac_output_dir = PlatformOptions["option_mac_output_dir"] as String;
            mac_output_dir = mac_output_dir + "/" + MAC_OUTPUT_MONIKER;

            VerifyTargetFolder(mac_output_dir);

            VerifyTeamIdentifier();

            // Spaces, single quotes and parentheses all become underscores. For example, "~/My
            // Builds (x)/GM_MAC/Demo" becomes "~/My_Builds__x_/GM_MAC/Demo". Only "~/" is expanded
            // later.
            remote_install_path = mac_output_dir.Replace(" ", "_").Replace("'", "_").Replace("(", "_").Replace(")", "_");


            if (Program.s_runningOnMac == false)
            {
                TargetOptions = BuildEnv.GetDevice("mac", false);
                // With no device settings the constructor stops here. The credentials stay null,
                // SSH.s_putty keeps whatever it held, remote_install_path keeps its "~/" and
                // MacUtils.hostname is not set.
                if (TargetOptions.Count == 0)
                {
                    Console.WriteLine("No target options set, build will fail!");
                    return;
                }
                username = TargetOptions["username"] as String;
                hostname = TargetOptions["hostname"] as string;
                // A missing plain password becomes an empty string.
                password = TargetOptions.ContainsKey("password") ? TargetOptions["password"] as string : "";
                // When encrypted_password is present, it overrides the plain password. It is
                // decrypted with the license email as the key.
                if (TargetOptions.ContainsKey("encrypted_password"))
                {
                    password = Utils.Decrypt(TargetOptions["encrypted_password"] as string, BuildEnv.License["email"]);
                }
                // SSH.s_putty is static, so this connection is shared by every later command in
                // this class and in helpers that use SSH.s_putty. CopyFramework replaces it with a
                // new one.
                SSH.s_putty = new RealSSH();
                SSH.s_putty.Connect(username, hostname, password);
                // Uses the home directory reported by the remote connection. For example, "~/out"
                // becomes "<homedir>/out".
                remote_install_path = remote_install_path.Replace("~/", SSH.s_putty.homedir + "/");
            }
            else
            {
                // On the Mac itself no credentials are used, and commands run locally through
                // LocalSSH.
                username = hostname = password = "";
                SSH.s_putty = new LocalSSH();
                // Taken from the HOME environment variable and stored on the connection, so code
                // reading SSH.s_putty.homedir, such as HandleExtensions, sees the same value.
                string homedir = System.Environment.GetEnvironmentVariable("HOME");
                SSH.s_putty.homedir = homedir;
                Console.WriteLine("homedir : " + homedir);
                remote_install_path = remote_install_path.Replace("~/", homedir + "/");
            }
            // This is a static value shared with MacUtils, and it is empty on a local Mac.
            MacUtils.hostname = hostname;
            // The second check sees the expanded path. For example, "~/out" now reads
            // "/Users/name/out", so the home-folder rules below can apply.
            VerifyTargetFolder(remote_install_path);
            Console.WriteLine("remote_install_path : " + remote_install_path);
        }

        /// <summary>
        /// Checks only when running on a Mac. It rejects a relative "Users..." path, and for
        /// "/Users/&lt;home&gt;/..." a home name with a space or a quote. For example, "/Users/jo
        /// smith/out" yields home "jo smith" and throws. "/Users/" yields an empty home name, which
        /// passes the space and quote checks and then throws the third error.
        /// </summary>
        private void VerifyTargetFolder(string _path)
        {
            if (Program.s_runningOnMac)
            {
                if (_path.StartsWith("Users", StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new ArgumentException(Program.IDEErrorString + "Target folder should not begin with 'Users'");
                }
                else if (_path.StartsWith("/Users/", StringComparison.InvariantCultureIgnoreCase))
                {
                    string homedir = _path.Substring("/Users/".Length);
                    // The test is > 0 rather than >= 0, so "/Users//x" keeps "/x" as the home part
                    // rather than an empty name.
                    if (homedir.IndexOf('/') > 0)
                    {
                        homedir = homedir.Substring(0, homedir.IndexOf('/'));
                    }
                    if (homedir.Contains(" "))
                    {
                        throw new ArgumentException(Program.IDEErrorString + "User home directory '/Users/" + homedir + "' must not contain spaces");
                    }
                    if (homedir.Contains("'"))
                    {
                        throw new ArgumentException(Program.IDEErrorString + "User home directory '/Users/" + homedir + "' must not contain the \"'\" character");
                    }
                    if (string.IsNullOrEmpty(homedir))
                    {
                        throw new ArgumentException(Program.IDEErrorString + "Target folder is the '/Users/' folder");
                    }
                }
            }
        }

        /// <summary>
        /// Applies only to YYC builds for the Mac App Store. Either the project team id or the
        /// default team id setting must be non-blank, which is the same fallback IniFile uses when
        /// writing TeamIdentifier. The bool cast throws if option_mac_build_app_store is missing or
        /// not a boolean.
        /// </summary>
        private void VerifyTeamIdentifier()
        {
            if ((Program.Runtime == "YYC") && ((bool)(PlatformOptions["option_mac_build_app_store"])))
            {
                string teamId = PlatformOptions.ContainsKey("option_mac_team_id") ? PlatformOptions["option_mac_team_id"] as string : null;
                string defaultTeamId = BuildEnv.GetPlatformSetting("machine.Platform Settings.macOS.default_team_id", "");

                if (string.IsNullOrWhiteSpace(teamId) && (string.IsNullOrWhiteSpace(defaultTeamId)))
                {
                    throw new ArgumentException(Program.IDEErrorString + "'Mac App Store' YYC builds require an 'Options->macOS->Team Identifier' or 'Preferences->Platform Settings->macOS->Default team identifier' setting...");
                }
            }
        }

        /// <summary>
        /// YYC only. Re-reads the options rather than using the field, and rebuilds the install
        /// path with spaces replaced and "~/" expanded from SSH.s_putty.homedir. For that reason
        /// the constructor must have set SSH.s_putty first.
        /// </summary>
        public void HandleExtensions()
        {
            if (Program.Runtime.ToLower() == "yyc")
            {
                YYDictionary<string, object> opts = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
                string outputdir = opts["option_mac_output_dir"] as string;

                // The bundle name handed to the extension handler is the project name passed
                // through MakeValidNameNoSquareBrackets.
                string bundleName = Utils.MakeValidNameNoSquareBrackets(BuildEnv.Macros["project_name"] as string);
                Program.HandleMacOsExtensions((outputdir + "/" + MAC_OUTPUT_MONIKER).Replace(" ", "_").Replace("~/", SSH.s_putty.homedir + "/"), bundleName);
            }
        }

        /// <summary>
        /// Maps the label chosen in the options to a category identifier. For example, "Games -
        /// Puzzle Games" gives "public.app-category.puzzle-games". A missing key gives the games
        /// category silently, while an unknown label gives the games category with a warning.
        /// Matching is case-sensitive because the dictionary uses the default comparer.
        /// </summary>
        private string GetAppCategory()
        {
            Dictionary<string, string> appCategoryLookup = new Dictionary<string, string>() {
                {"Business",                       "public.app-category.business"},
                {"Developer Tools",                "public.app-category.developer-tools"},
                {"Education",                      "public.app-category.education"},
                {"Entertainment",                  "public.app-category.entertainment"},
                {"Finance",                        "public.app-category.finance"},
                {"Games",                          "public.app-category.games"},
                {"Games - Action Games",           "public.app-category.action-games"},
                {"Games - Adventure Games",        "public.app-category.adventure-games"},
                {"Games - Arcade Games",           "public.app-category.arcade-games"},
                {"Games - Board Games",            "public.app-category.board-games"},
                {"Games - Card Games",             "public.app-category.card-games"},
                {"Games - Casino Games",           "public.app-category.casino-games"},
                {"Games - Dice Games",             "public.app-category.dice-games"},
                {"Games - Educational Games",      "public.app-category.educational-games"},
                {"Games - Family Games",           "public.app-category.family-games"},
                {"Games - Kids Games",             "public.app-category.kids-games"},
                {"Games - Music Games",            "public.app-category.music-games"},
                {"Games - Puzzle Games",           "public.app-category.puzzle-games"},
                {"Games - Racing Games",           "public.app-category.racing-games"},
                {"Games - Role Playing Games",     "public.app-category.role-playing-games"},
                {"Games - Simulation Games",       "public.app-category.simulation-games"},
                {"Games - Sports Games",           "public.app-category.sports-games"},
                {"Games - Strategy Games",         "public.app-category.strategy-games"},
                {"Games - Trivia Games",           "public.app-category.trivia-games"},
                {"Games - Word Games",             "public.app-category.word-games"},
                {"Graphics Design",                "public.app-category.graphics-design"},
                {"Healthcare & Fitness",           "public.app-category.healthcare-fitness"},
                {"Lifestyle",                      "public.app-category.lifestyle"},
                {"Medical",                        "public.app-category.medical"},
                {"Music",                          "public.app-category.music"},
                {"News",                           "public.app-category.news"},
                {"Photography",                    "public.app-category.photography"},
                {"Productivity",                   "public.app-category.productivity"},
                {"Reference",                      "public.app-category.reference"},
                {"Social Networking",              "public.app-category.social-networking"},
                {"Sports",                         "public.app-category.sports"},
                {"Travel",                         "public.app-category.travel"},
                {"Utilities",                      "public.app-category.utilities"},
                {"Video",                          "public.app-category.video"},
                {"Weather",                        "public.app-category.weather"},
            };

            string defaultCategory = "public.app-category.games";
            string appCategory = defaultCategory;
            if (PlatformOptions.ContainsKey("option_mac_app_category"))
            {
                string rawAppCategory = PlatformOptions["option_mac_app_category"] as string;
                // On a miss, TryGetValue sets appCategory to null, so the default must be assigned
                // again. A null label, for example a non-string value turned to null by "as",
                // makes TryGetValue throw.
                if (!appCategoryLookup.TryGetValue(rawAppCategory, out appCategory))
                {
                    appCategory = defaultCategory;
                    Console.WriteLine("WARNING::unrecognised app category '{0}' - using '{1}'", rawAppCategory, appCategory);
                }
            }

            return appCategory;
        }

        /// <summary>
        /// Regenerates options.ini in the outputFolder variable's folder on each call. The asset
        /// compiler reads this file through /optionsini. Boolean options are written as "-1" for
        /// true and "0" for false. Values are wrapped in quotes as they are.
        /// </summary>
        private void IniFile()
        {
            Console.WriteLine("PlatformOptions");


            string mac_output_dir = PlatformOptions["option_mac_output_dir"] as String;
            mac_output_dir = mac_output_dir + "/" + MAC_OUTPUT_MONIKER;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[Mac]");
            sb.AppendLine("DisplayName=\"" + (PlatformOptions["option_mac_display_name"] as String) + "\"");
            sb.AppendLine("OutputDir=\"" + mac_output_dir + "\"");
            sb.AppendLine("AppId=\"" + (PlatformOptions["option_mac_app_id"] as String) + "\"");
            sb.AppendLine("Category=\"" + GetAppCategory() + "\"");
            // Only the file names of the icon and splash are written. CreateIconOnMac uses the
            // full icon path.
            sb.AppendLine("Icon=\"" + Path.GetFileName(BuildEnv.MacroExpand(PlatformOptions["option_mac_icon_png"] as String)) + "\"");
            sb.AppendLine("Splash=\"" + Path.GetFileName(BuildEnv.MacroExpand(PlatformOptions["option_mac_splash_png"] as String)) + "\"");
            // These bool casts throw if the key is missing or is not a boolean.
            sb.AppendLine("AppStore=\"" + ((bool)(PlatformOptions["option_mac_build_app_store"])?"-1":"0") + "\"");
            sb.AppendLine("Copyright=\"" + (PlatformOptions["option_mac_copyright"] as String) + "\"");
            sb.AppendLine("AppStoreIncoming=\"" + ((bool)(PlatformOptions["option_mac_allow_incoming_network"])?"-1":"0") + "\"");
            sb.AppendLine("AppStoreOutgoing=\"" + ((bool)(PlatformOptions["option_mac_allow_outgoing_network"])?"-1":"0") + "\"");
            // The two flags are inverted relative to each other. An App Store build writes
            // RemoveGamepads=-1 and RemoveIAP=0, and any other build writes RemoveGamepads=0 and
            // RemoveIAP=-1.
            sb.AppendLine("RemoveGamepads=" + ((bool)(PlatformOptions["option_mac_build_app_store"]) ? "-1" : "0"));
            sb.AppendLine("RemoveIAP=" + ((bool)(PlatformOptions["option_mac_build_app_store"]) ? "0" : "-1"));

            if (PlatformOptions.ContainsKey("option_mac_apple_sign_in"))
            {
                // False writes the key with an empty value ("EnableAppleSignIn="), and a missing
                // option writes no line at all.
                sb.AppendLine("EnableAppleSignIn=" + ((bool)(PlatformOptions["option_mac_apple_sign_in"]) ? "-1" : ""));
            }

            // A value that is not a string reads as null through "as", so it falls back to "10.9"
            // just like a missing or empty value.
            if (PlatformOptions.ContainsKey("option_mac_min_version") && !string.IsNullOrEmpty(PlatformOptions["option_mac_min_version"] as string))
            {
                sb.AppendLine("MinVersion=\"" + PlatformOptions["option_mac_min_version"]?.ToString() + "\"");
            }
            else
            {
                sb.AppendLine("MinVersion=\"10.9\"");
            }

            // Uses the project team id, or the machine default when the project one is blank. If
            // both are blank, the line is written with an empty value.
            string teamId = PlatformOptions.ContainsKey("option_mac_team_id") ? PlatformOptions["option_mac_team_id"] as string : null;
            if (string.IsNullOrWhiteSpace(teamId))
            {
                teamId = BuildEnv.GetPlatformSetting("machine.Platform Settings.macOS.default_team_id", "");
            }
            sb.AppendLine("TeamIdentifier=\"" + teamId + "\"");

            // The version may be stored either as a dictionary or as a string. The string form is
            // parsed by VersionNumUtil.
            YYDictionary<string, object> version_dict = PlatformOptions["option_mac_version"] as YYDictionary<string, object>;
            if (version_dict == null)
            {
                version_dict = VersionNumUtil.GetVersionDictionary(PlatformOptions["option_mac_version"] as string);
            }

            // A null component writes an empty quoted value.
            sb.AppendLine("MajorVersion=\"" + version_dict["major"]?.ToString() + "\"");
            sb.AppendLine("MinorVersion=\"" + version_dict["minor"]?.ToString() + "\"");
            sb.AppendLine("BuildVersion=\"" + version_dict["build"]?.ToString() + "\"");

            // The unboxing cast requires the stored value to be a boxed Int64 exactly. Any other
            // numeric type throws InvalidCastException.
            Int64 build = (Int64)PlatformOptions["option_mac_build_number"];
            sb.AppendLine("BuildNumber=\"" + build.ToString() + "\"");
            sb.AppendLine("UserName=\"" + username + "\"");
            sb.AppendLine("SigningIdentifier=\"" + (PlatformOptions.ContainsKey("option_mac_signing_identity") ? PlatformOptions["option_mac_signing_identity"] as string : "") + "\"");

            // these must go at the very end
            List<string> extOpts = new List<string>();
            // ProcessExtensionOptions fills the list through ref, and each entry is written as a
            // raw line.
            Program.GameOptions.ProcessExtensionOptions(ref extOpts);
            foreach (string opt in extOpts)
            {
                sb.AppendLine(opt);
            }

            string optionsfile = Path.Combine(BuildEnv.GetVariable("outputFolder"), "options.ini");
            if (File.Exists(optionsfile))
            {
                File.Delete(optionsfile);
            }
            // Creates the output folder if needed, so the first build can write the file.
            Directory.CreateDirectory(Path.GetDirectoryName(optionsfile));
            File.WriteAllText(optionsfile, sb.ToString());
        }

        /// <summary>
        /// Tries a plain recursive remove of the install folder first. Only if that fails does it
        /// retry with elevated rights: a remote host uses sudo with the stored password, and a
        /// local Mac uses an AppleScript administrator prompt. If the retry also fails, it throws
        /// before base.Clean runs.
        /// </summary>
        public override void Clean()
        {
            PreCleanStep();
            string executableString = "rm -r " + Utils.BashEscapeString(remote_install_path);
            if (SSH.s_putty.plink(executableString, false) != 0)
            {
                if (Program.s_runningOnMac == false)
                {
                    // sudo -S reads the password from standard input, so the escaped password is
                    // echoed into it.
                    executableString = "echo " + Utils.BashEscapeString(password) + " | sudo -S rm -rf " + Utils.BashEscapeString(remote_install_path);
                    if (SSH.s_putty.plink(executableString, false) != 0)
                    {
                        throw new System.Exception("Cannot complete clean operation.");
                    }
                }
                else
                {
                    // "with administrator privileges" makes macOS ask the user for an
                    // administrator password. A non-zero exit, for example when the prompt is
                    // refused, aborts the clean.
                    if (Command.ExecuteCommandSync("osascript", " -e \"do shell script \\\"rm -rf \"" + remote_install_path + "\"\\\" with administrator privileges\"") != 0)
                    {
                        throw new System.Exception("Cannot complete clean operation.");
                    }
                }
            }
            base.Clean();
            PostCleanStep();
        }

        /// <summary>
        /// Removes only the exported game code and build output from both project copies, leaving
        /// the rest of the install folder. No exit codes are checked here.
        /// </summary>
        public override void CleanCode()
        {
            PreCleanStep();
            base.CleanCode();

            // Macros are expanded before building the paths, because the shell on the Mac would
            // not understand the unexpanded form.
            string remote_path_expanded = BuildEnv.MacroExpand(this.remote_install_path);

            // remove the exported code from xcode project source tree
            string projectName = Utils.MakeValidName(BuildEnv.Macros["project_name"] as string);

            SSH.s_putty.plink("rm -rf " + Utils.BashEscapeString(remote_path_expanded + "/" + projectName + "FromPC/Game/"), true);

            // remove the exported code from the actual xcode project
            SSH.s_putty.plink("rm -rf " + Utils.BashEscapeString(remote_path_expanded + "/" + projectName + "/" + projectName + "/Game/"), true);

            // blow away build folders
            SSH.s_putty.plink("rm -rf " + Utils.BashEscapeString(remote_path_expanded + "/" + projectName + "/build/"), true);

            PostCleanStep();
        }

        /// <summary>
        /// Writes options.ini first because the command line points at it. For example, a debug
        /// build produces "&lt;assetCompiler&gt; /dbgp=&lt;port&gt; /debug
        /// /optionsini="&lt;out&gt;/options.ini" " followed by the build-type arguments.
        /// </summary>
        public void Compile(bool _exe)
        {
            this.IniFile();

            Console.WriteLine("[Compile] Run asset compiler");
            string optionsfile = Path.Combine(BuildEnv.GetVariable("outputFolder"), "options.ini");
            // and run it!
            string cmdString = BuildEnv.GetVariable("assetCompiler");
            if (Program.IsDebug)
            {
                cmdString = cmdString + " /dbgp=" + BuildEnv.GetVariable("debuggerPort");
            }

            if (Program.YYDebug)
            {
                cmdString = cmdString + " /debug";
            }

            cmdString = cmdString + " /optionsini=" + '\"' + optionsfile + "\" ";

            cmdString += BuildEnv.GetBuildTypeCommandline(_exe);

            PreBuildStep();
            
            // Runs after PreBuildStep and before the compiler, so macOS extensions are handled for
            // this build.
            HandleExtensions();
            
            Program.ExecuteAssetCompiler(cmdString);

            PostBuildStep();
        }

        /// <summary>
        /// Copies the icon script and the icon PNG into the install folder, then runs the script to
        /// write icon.icns into the FromPC copy. It must run after the project reaches FromPC and
        /// before the rsync that copies FromPC into the user-visible project.
        /// </summary>
        private void CreateIconOnMac(string _dir)
        {
            string projectFolder = Utils.MakeValidName(Path.GetFileName(_dir));

            // convert from png to icns and slap it into place
            string remote_path_escaped = Utils.BashEscapeString(remote_install_path);
            // The script comes from the runtime's yyc/mac/bin folder.
            string iconcreate_source = Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "yyc", "mac", "bin", "iconcreate.sh");
            string iconcreate_target = remote_path_escaped + "/" + "iconcreate.sh";
            SSH.s_putty.pscp(iconcreate_source, iconcreate_target);

            string icon_source = Path.GetFullPath(BuildEnv.MacroExpand(PlatformOptions["option_mac_icon_png"] as String));
            // Backslashes are converted to forward slashes so a Windows path uses the separator
            // the copy command receives elsewhere.
            icon_source = icon_source.Replace('\\','/');
            SSH.s_putty.pscp(icon_source, remote_path_escaped + "/" + "icon512.png");
            SSH.s_putty.plink("chmod +x " + remote_path_escaped + "/" + "iconcreate.sh", true);
            // The C# "\\ " becomes a backslash-escaped space, so the remote shell treats
            // "Supporting Files" as one path component.
            SSH.s_putty.plink(remote_path_escaped + "/" + "iconcreate.sh " + remote_path_escaped + "/" + "icon512.png " + remote_path_escaped + "/" + projectFolder + "FromPC/" + projectFolder + "/Supporting\\ Files/" + "icon.icns", true);
        }

        /// <summary>
        /// Uses the usual two-call sysctl pattern: the first call reports the size, and the second
        /// fills a buffer of that size. The first four bytes are read as an int. Any failure
        /// returns -1. The buffer must be at least four bytes, or BitConverter throws.
        /// </summary>
        public static int SystemIntInfo(string property)
        {
            long Size = 0;

            // First determine the buffer size
            if(sysctlbyname(property, null, ref Size, IntPtr.Zero, 0) == 0) {
                byte[] Result = new byte[Size];

                // Get data
                if (sysctlbyname(property, Result, ref Size, IntPtr.Zero, 0) == 0) {
                    // Convert to int       
                    return BitConverter.ToInt32(Result, 0);
                }
            }

            // Return error
            return -1;
        }

        /// <summary>
        /// Unless rerunning, it creates the project and FromPC folders on the Mac, writes an
        /// xcconfig, copies the project into FromPC, makes the icon, runs RemoteBuildStep, and
        /// rsyncs FromPC into the project folder. It then runs xcodebuild unless the build is
        /// suppressed or rerun, and finally either launches the app while streaming its log or
        /// opens the Xcode project.
        /// </summary>
        private void MacSendAndRunXCode(string _dir, bool _bLaunchDebugger, string remote_install_dir)
        {
            string projectFolder = Utils.MakeValidName(Path.GetFileName(_dir));

            // remote_install_dir is rebound to its macro-expanded form, and every command below
            // uses that form.
            remote_install_dir = BuildEnv.MacroExpand(remote_install_dir);

            if (Program.IsRerun == false)
            {
                // check install path
                SSH.s_putty.plink("mkdir -p " + Utils.BashEscapeString(remote_install_dir) + "/" + projectFolder + "/", true);

                // make a FromPC folder on the mac to receive the project
                SSH.s_putty.plink("mkdir -p " + Utils.BashEscapeString(remote_install_dir) + "/" + projectFolder + "FromPC", true);

                // write the build output folder into an xcconfig file that will be picked up by the xcode build
                FileStream fs = File.Open(Path.Combine(_dir, "__yy_certificate.xcconfg"), FileMode.Create);
                // The file is written into the local project folder, so the copy below carries it
                // to the Mac. xcodebuild then reads it through -xcconfig, which puts the built app
                // directly in the install folder.
                StreamWriter wtr = new StreamWriter(fs);
                wtr.WriteLine("CONFIGURATION_BUILD_DIR=" + remote_install_dir);
                wtr.Close();
                fs.Close();

                // send project to mac
                SSH.s_putty.pscp(_dir + "/", remote_install_dir + "/" + projectFolder + "FromPC/", true);

                // configure projects prebuild icon artwork
                CreateIconOnMac(_dir);


                // Runs against the FromPC copy before the rsync, so its results reach the
                // user-visible project.
                RemoteBuildStep(remote_install_dir + "/" + projectFolder + "FromPC/");

                // transfer project files from the *FromPC folder to user visible folder
                SSH.s_putty.plink("rsync -c -r -l " + Utils.BashEscapeString(remote_install_dir) + "/" + projectFolder + "FromPC/ " + Utils.BashEscapeString(remote_install_dir) + "/" + projectFolder, true);
            }

            if ((suppress_build == false) && !Program.IsRerun)
            {
                // The backticks are evaluated by the Mac's shell, so by default the build targets
                // the Mac's own architecture.
                string addl_build_args = "ARCHS=`uname -m` VALID_ARCHS=`uname -m`";

                if (Program.s_runningOnMac)
                {
                    // when running under Rosetta translation, build for the ARM chip
                    int sysctl_proc_translated = SystemIntInfo("sysctl.proc_translated");
                    // Both failure (-1) and 0 keep the default arguments, and only a positive
                    // result switches the build to arm64.
                    if (sysctl_proc_translated > 0)
                    {
                        addl_build_args = "ARCHS=arm64 VALID_ARCHS=arm64";
                    }
                }

                // get whatever the application name is
                string final_app_name = MacUtils.GetMacYYCAppName();

                // purge the old application
                SSH.s_putty.plink("rm -rf " + Utils.BashEscapeString(remote_install_dir) + "/" + final_app_name, true);

                StreamReader stdout = null;
                // Produces "cd <dir>/<proj>; [keychain unlock;] xcodebuild ... -xcconfig
                // "<dir>/<proj>/__yy_certificate.xcconfg" ARCHS=... build;". The unlock command is
                // added only for a remote host and uses the stored password.
                ISSHAsyncResult asyncResult = SSH.s_putty.plink_run_async("cd " + Utils.BashEscapeString(remote_install_dir) + "/" + projectFolder + "; " +
                    ((Program.s_runningOnMac) ? "" : MacUtils.GetSecurityUnlockCommand(password) + ";") +
                    "xcodebuild -allowProvisioningUpdates -allowProvisioningDeviceRegistration -xcconfig \"" + 
                    Utils.BashEscapeString(remote_install_dir) + "/" + projectFolder + "/__yy_certificate.xcconfg\" " + addl_build_args + " build;", out stdout);
                // The reader consumes the xcodebuild output stream together with its async result
                // and writes it to the console.
                var xr = new XCodeOutputReader(stdout, asyncResult);
                xr.Process(Console.Out);
            }

            if (suppress_build == false)
            {
                // set remote debugger file path (and clear output file if it exists)
                string debugfile = remote_install_dir + "/debug.log";
                // Overwrites the log with one line, so the file exists and holds no old output
                // before tail starts following it.
                SSH.s_putty.plink("echo Starting... >" + Utils.BashEscapeString(debugfile), true);
                // send args
                string args = " --args" +
                    " -debugoutput " + Utils.BashEscapeString(debugfile) +
                    " -output " + Utils.BashEscapeString(debugfile) +
                    ((Program.BuildType.ToLower() == "run") ? " -runTest" : "");

                string appName = MacUtils.GetMacYYCAppName();

                string remote_pathName = Utils.BashEscapeString(remote_install_dir) + "/" + appName;

                PostRunStep();

                StreamReader stdout = null;
                // -n starts a new instance, and -W makes open wait until the app quits. That makes
                // asyncResult complete only when the game exits.
                ISSHAsyncResult asyncResult = SSH.s_putty.plink_run_async("open -n -W -a " + remote_pathName + args, out stdout);

                // print everything to the output while we're waiting
                StreamReader debug = null;
                // tail -F keeps following the log. The loop prints new log text while the app is
                // running and leaves as soon as the app finishes.
                ISSHAsyncResult debugasyncresult = SSH.s_putty.plink_run_async("tail -F " + Utils.BashEscapeString(debugfile), out debug);
                if (debugasyncresult != null)
                {
                    Stopwatch sw = new Stopwatch();
                    while (!debugasyncresult.IsCompleted)
                    {
                        if (!asyncResult.IsCompleted)
                        {
                            Console.Write(debug.ReadToEnd());
                            if (sw.ElapsedMilliseconds > 500)
                            {
                                Thread.Sleep(1);
                                sw.Reset();
                            }
                        }
                        else
                            break;
                    }
                }
                // Waits for the app to exit, including the case where the tail command could not
                // be started.
                while (!asyncResult.IsCompleted)
                {
                    Thread.Sleep(1);
                }

                // A non-zero exit from open fails the run and reports the full command.
                if (asyncResult.ExitCode != 0)
                {
                    throw new Exception(string.Format(Program.IDEErrorString + "running command '{0}', exitcode={1}\n", ("open -n -W -a " + remote_pathName + args), asyncResult.ExitCode));
                }
                
                Console.WriteLine("Igor complete.");
            }
            else
            {
                // With the build suppressed, the project in the FromPC folder is opened for the
                // user to build in Xcode.
                SSH.s_putty.plink("open " + Utils.BashEscapeString(remote_install_dir) + "/" + projectFolder + "FromPC//" + Utils.BashEscapeString(projectFolder) + ".xcodeproj ", true);
                Console.WriteLine("Igor complete.");
            }
        }


        public override void Compile()
        {
            this.Compile(false);
        }

        /// <summary>
        /// Compiles unless rerunning. YYC then goes straight to the Xcode flow. A VM runtime
        /// renames the asset zip, installs the runner, optionally starts the IDE debugger and
        /// launches the runner. A rerun skips the compile, the rename and the install, and only
        /// launches.
        /// </summary>
        public override void Run()
        {
            PreRunStep();

            bool appStore = (bool)(PlatformOptions["option_mac_build_app_store"]);
            bool is_debug = Program.IsDebug;

            if (Program.IsRerun == false)
            {
                Compile(false);
            }

            // For project "Demo" this is "<out>/Demo.zip", and the installer expects
            // "<out>/GameAssetsMac.zip" in the same folder.
            string cachepathname = Path.Combine(BuildEnv.GetVariable("outputFolder"), (BuildEnv.Macros["project_name"] as string) + ".zip");
            string destpathname = Path.Combine(Path.GetDirectoryName(cachepathname), "GameAssetsMac.zip");


            Console.WriteLine("nname: " + cachepathname);
            Console.WriteLine("destname: " + destpathname);

            if (Program.Runtime == "YYC")
            {
                // The YYC path passes false for the debugger flag and returns without running the
                // runner steps below.
                MacSendAndRunXCode(Path.Combine(BuildEnv.GetVariable("outputFolder"), Utils.MakeValidName(BuildEnv.Macros["project_name"] as string)), false, remote_install_path);
                return;
            }
            else if (suppress_build)
            {
                MacSendAndRunXCode(Path.Combine(BuildEnv.GetVariable("outputFolder"), Utils.MakeValidName(BuildEnv.Macros["project_name"] as string)), is_debug, remote_install_path);
                destpathname = cachepathname;
                return;
            }

            // A rerun reuses the assets and the runner already on the Mac.
            if (Program.IsRerun)
            {
                MacUtils.RunOnMac(BuildEnv.GetVariable("runtimeLocation"), destpathname, remote_install_path, this);
                return;
            }


            // Only the remote-host flow renames the zip. File.Move throws if the destination
            // exists, so any old copy is deleted first.
            if (Program.s_runningOnMac == false)
            {

                // copy the file to the asset name expected
                if (File.Exists(destpathname))
                {
                    Utils.WaitAndDeleteFile(destpathname);
                }

                File.Move(cachepathname, destpathname);
            }

            Console.WriteLine("IsMacConnected");
            // Copies the runner and assets into remote_install_path, using the same options the
            // rest of the build reads.
            MacUtils.InstallRunnerOnMac(BuildEnv.GetVariable("runtimeLocation"), BuildEnv.GetVariable("outputFolder"), remote_install_path, PlatformOptions);

            // work out if we need to run a debugger
            if (is_debug)
            {
                string debugfile;
                if (Program.s_runningOnMac == false)
                {
                    // On a remote host the debug file is extracted from the asset zip. On a Mac it
                    // is taken from game.yydebug in the output folder.
                    debugfile = Utils.ExtractYYDebugFile(Path.Combine(BuildEnv.GetVariable("outputFolder"), destpathname));
                }
                else
                {
                    debugfile = Path.Combine(BuildEnv.GetVariable("outputFolder"), "game.yydebug");

                }
                // ip needs to match launch string in MacUtils.RunOnMac
                string ip = "127.0.0.1";
                // TargetOptions is null on a local Mac, so the loopback address is kept.
                if (TargetOptions != null && TargetOptions.ContainsKey("hostname"))
                {
                    ip = TargetOptions["hostname"] as string;
                }
                Utils.LaunchIDEDebugger(ip, debugfile, false);
            }
            MacUtils.RunOnMac(BuildEnv.GetVariable("runtimeLocation"), destpathname, remote_install_path, this);
        }

        /// <summary>
        /// Escapes each space with a backslash for shell use. For example, "My Game" becomes "My\
        /// Game".
        /// </summary>
        public static string FixSpaces(string orig)
        {
            return orig.Replace(" ", @"\ ");
        }

        public void PackageDMG()
        {
            Package(PackageType.Dmg);
        }

        public void PackageZip()
        {
            Package(PackageType.Zip);
        }

        /// <summary>
        /// Compiles the assets as an executable build, then lets the runtime-specific app builder
        /// produce the package. If package_launch is set and the target file exists locally, it
        /// copies the package to a fresh temporary folder on the Mac and opens the app from it.
        /// </summary>
        private void Package(PackageType packageType)
        {
            ExecuteAssetCompiler();

            // Create a zip file from the built app package.
            string srcfile = BuildEnv.GetVariable("targetFile"); // the .app or .dmg we made originally

            // False when the variable is missing. bool.Parse throws on text other than true or
            // false.
            bool package_launch = BuildEnv.HasVariable("package_launch") && bool.Parse(BuildEnv.GetVariable("package_launch"));

            if (Program.Runtime != "YYC") 
            {
                _appBuilder = new VMAppBuilder();
            }
            else
            {
                _appBuilder = new YYCAppBuilder();
            }
            
            _appBuilder.Package(packageType, PlatformOptions, remote_install_path, password, this);

            if (package_launch && File.Exists(srcfile))
            {
                switch (packageType)
                {
                    case PackageType.Zip:
                    {
                        {
                            StringBuilder stdout = new StringBuilder();
                            // mktemp replaces the X's to create a new folder for each launch. The
                            // output is trimmed, so "…/tmp.ab12CD34\r\n" first loses "\n" and then
                            // "\r".
                            SSH.s_putty.plink_get_output("mktemp -d " + Utils.BashEscapeString(remote_install_path + "/" + "tmp.XXXXXXXX"), stdout, true);
                            string remote_temp_folder = stdout.ToString().Trim('\n').Trim('\r');
                            string remote_path_zip = remote_temp_folder + "/" + Path.GetFileName(srcfile);
                            SSH.s_putty.pscp(srcfile, remote_path_zip);
                            // The archive is unzipped in place, and every .app it contains is
                            // opened.
                            SSH.s_putty.plink("cd " + Utils.BashEscapeString(remote_temp_folder) + " && unzip " + Utils.BashEscapeString(Path.GetFileName(srcfile)), true);
                            SSH.s_putty.plink("open -n " + Utils.BashEscapeString(remote_temp_folder) + "/*.app", true);
                        }
                        break;
                    }
                    case PackageType.Dmg:
                    {
                        StringBuilder stdout = new StringBuilder();
                        SSH.s_putty.plink_get_output("mktemp -d " + Utils.BashEscapeString(remote_install_path + "/" + "tmp.XXXXXXXX"), stdout, true);
                        string remote_temp_folder = stdout.ToString().Trim('\n').Trim('\r');
                        string remote_path_dmg = remote_temp_folder + "/" + Path.GetFileName(srcfile);
                        // The mount point is named after the image without its extension. For
                        // example, "Demo.dmg" mounts at "<tmp>/Demo".
                        string mountpoint = remote_temp_folder + "/" + Path.GetFileNameWithoutExtension(srcfile);
                        SSH.s_putty.pscp(srcfile, remote_path_dmg);
                        SSH.s_putty.plink("mkdir -p " + Utils.BashEscapeString(mountpoint), true);
                        SSH.s_putty.plink("hdiutil attach -mountpoint " + Utils.BashEscapeString(mountpoint) + " " + Utils.BashEscapeString(remote_path_dmg), true);
                        // Runs in the background under nohup, so the command returns at once. The
                        // inner shell gets the mount point as $1, opens the app, waits for it to
                        // quit, and then detaches the image.
                        SSH.s_putty.plink("nohup sh -c 'open -W -n \"$1\"/*.app; hdiutil detach \"$1\"' -- " + Utils.BashEscapeString(mountpoint) + " > /dev/null 2>&1 &", true);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike Compile, this always requests an executable build and never adds the debugger or
        /// debug flags.
        /// </summary>
        private void ExecuteAssetCompiler()
        {
            // create options file
            this.IniFile();

            string optionsfile = Path.Combine(BuildEnv.GetVariable("outputFolder"), "options.ini");

            string cmdString = BuildEnv.GetVariable("assetCompiler") + " /optionsini=" + '\"' + optionsfile + "\" ";

            PreBuildStep();

            HandleExtensions();

            Program.ExecuteAssetCompiler(cmdString + BuildEnv.GetBuildTypeCommandline(_exe: true));

            PostBuildStep();
        }

        /// <summary>
        /// Acts only on a remote host; on a local Mac it does nothing. The VM runtime kills
        /// Mac_Runner, and YYC kills the app's name without ".app", so "My Game.app" becomes "My
        /// Game". An app name without ".app" makes Substring throw.
        /// </summary>
        public override void Stop()
        {
            if (Program.s_runningOnMac == false)
            {
                string process = "Mac_Runner";
                if (Program.Runtime == "YYC")
                {
                    // again that @ rule, when you attach a debugger to the app it becomes this process name
                    string applicationname = MacUtils.GetMacYYCAppName();
                    process = applicationname.Substring(0, applicationname.LastIndexOf(".app"));
                }

                Console.WriteLine("Killing all processes '" + process + "'");
                // The exit code is ignored, so having no matching process does not fail the stop.
                SSH.s_putty.plink(" killall \"" + process + "\"", false);
            }
        }

        /// <summary>
        /// Does nothing on a Mac. Otherwise it opens a new RealSSH connection, which replaces the
        /// shared SSH.s_putty, zips the remote folder from its parent into /tmp and downloads the
        /// archive. For example, "/x/Foo.framework" is zipped as "./Foo.framework" into
        /// "/tmp/Foo.framework.zip" and saved as "&lt;dest&gt;/Foo.framework.zip".
        /// </summary>
        public static void CopyFramework(string _targetFolder, string _DestFolder)
        {
            if (Program.s_runningOnMac == true)
            {
                return;
            }
            Console.WriteLine("**** CopyFramework {0} {1} ****", _targetFolder, _DestFolder);

            YYDictionary<String, Object> TargetOptions = BuildEnv.GetDevice("mac", false);
            string username = TargetOptions["username"] as String;
            string hostname = TargetOptions["hostname"] as string;
            string password = TargetOptions.ContainsKey("password") ? TargetOptions["password"] as string : "";
            if (TargetOptions.ContainsKey("encrypted_password"))
            {
                password = Utils.Decrypt(TargetOptions["encrypted_password"] as string, BuildEnv.License["email"]);
            }
            SSH.s_putty = new RealSSH();
            SSH.s_putty.Connect(username, hostname, password);
            string target_name = Path.GetFileName(_targetFolder);

            string remote_archive = target_name + ".zip";
            string remote_zip = "/tmp/" + remote_archive;
            string remote_wd = string.Empty;
            // The old archive is removed first because zip adds to an existing archive rather than
            // replacing it.
            string remote_cmd = string.Format("rm -f {0}; cd {1}; zip -r {0} {2}", Utils.BashEscapeString(remote_zip), Utils.BashEscapeString(_targetFolder + "/.."), Utils.BashEscapeString("./" + target_name));
            MacUtils.RunCommandOnMac(remote_wd, remote_cmd, true);
            // now fetch the file
            string localTmpFile = Path.Combine(_DestFolder, remote_archive);
            SSH.s_putty.pscp_from_host(remote_wd, remote_zip, localTmpFile);
        }

        /// <summary>
        /// Builds the compiler command line in this order: common options, then machine and target
        /// mask, then runtime-specific flags, then /nodnd, the config, the output folder, /sh=True
        /// and the options file. /cvm is added for non-YYC, and the base project and project path
        /// come last. YYC adds /llvmSource. Other runtimes add /studio unless running on a Mac with
        /// build type "run".
        /// </summary>
        static public string GetMacBuildOptions(string active_config, string runtime)
        {
            string cfg = String.Format("/cfg=\"{0}\"", active_config);
            string machineName = "mac";
            if (runtime == "YYC")
            {
                machineName = "llvm-mac";
            }
            string tgt = String.Format("/m={1} /tgt={0}", Targets.TargetMask["mac"], machineName);
            
            string yyc = "";
            if (runtime == "YYC")
            {
                yyc = String.Format(" /llvmSource=\"{0}/yyc/\" ", BuildEnv.variables["runtimeLocation"]);
            }
            else
            {
                if (Program.s_runningOnMac == false || (Program.BuildType.ToLower() != "run"))
                {
                    yyc = String.Format(" /studio ");
                }
            }

            string sh = "True";
            string projectFileName = Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "BaseProject", "BaseProject.yyp");
            string output_folder = BuildEnv.GetVariable("outputFolder");
            string args = Program.CommonBuildOptions +
                    " " + tgt + yyc +
                    " /nodnd" +
                    " " + cfg +
                    " /o=\"" + output_folder + "\"" +
                    " /sh=" + sh +
                    " /optionsini=\"" + Path.Combine(output_folder, "options.ini") + "\" "; // options file contains platform specific options

            if (runtime != "YYC")
            {
                args = args + " /cvm ";
            }

            args = args +
                    "/baseproject=\"" + projectFileName + "\" " +
                    "\"" + BuildEnv.GetVariable("projectPath") + "\"";
            return args;
        }

        /// <summary>
        /// Always false for this target.
        /// </summary>
        public override bool RequiresLocalSettings()
        {
            return false;
        }

    }


}
