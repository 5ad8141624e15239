/*
 * Builds, runs and packages a game for the console target. The constructor gathers paths from
 * platform settings, device details and environment overrides. Build reads the NEX, NPLN and
 * graphics-memory options and then calls Compile, which writes options.ini and runs the asset
 * compiler. Build then produces a package directory: for YYC by running msbuild on the generated
 * solution, otherwise through BuildVM's runner template. It moves plugin modules into their
 * folders, copies the output into the package data folder and re-signs it. Run launches that
 * directory on a target, and Package turns it into an NSP file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Igor
{
    /// <summary>
    /// Holds two kinds of state. Fields read once in the constructor (paths, device, overrides) are
    /// kept separate from options that Build refreshes on each call. Pref_UseNEX, Pref_UseNPLN and
    /// Pref_SwitchGFXMemMB keep their defaults until Build runs, so IniFile and BuildVM see real
    /// values only when reached through Build.
    /// </summary>
    internal class SwitchBuilder : BaseTargetBuilder
    {
        /// <summary>
        /// Connection details taken from the environment's device entry. Each field stays null when
        /// there is no device or the key is absent.
        /// </summary>
        struct Device
        {
            /// <summary>
            /// GetTargetName compares this against the literal "&lt;NoIpAddress&gt;" to decide
            /// whether HostName can be trusted.
            /// </summary>
            public string TargetIp;
            public string RuntimeIp;
            public string HostName;
        }

        /// <summary>
        /// Derived by appending "-NEX" to the SDK directory, for example "D:/SDK" becomes
        /// "D:/SDK-NEX".
        /// </summary>
        private string Pref_SwitchSDKNEXDir;
        private string Pref_SwitchSDKDir;
        private string Pref_SwitchVisualStudio;
        private string Pref_SwitchRunner;
        /// <summary>
        /// Overwritten in Build from gfx_mem_mb, whose fallback is also 256. The value reaches
        /// msbuild as NN_GFX_MEM_SIZE_MB.
        /// </summary>
        private int Pref_SwitchGFXMemMB = 256;
        private string Pref_CacheDir;
        private string Pref_ProjectName;
        /// <summary>
        /// False until Build reads enable_nex_libraries. IniFile writes it out, BuildVM picks
        /// libraries and template properties by it, and DeleteUnwantedFilesAndCopyExtensions
        /// removes the NEX modules when it is false.
        /// </summary>
        private bool Pref_UseNEX;
        private bool Pref_UseNPLN;
        /// <summary>
        /// Set by bool.TryParse in the constructor, so a missing or unparsable setting leaves it
        /// false. It chooses the runner path, the Debug or Release configuration, and whether
        /// BuildVM skips its template build.
        /// </summary>
        private bool Pref_UseDebugRunner;
        /// <summary>
        /// Filled in Build from option_gameguid in the main config. BuildVM reads it, so BuildVM
        /// must run after that assignment.
        /// </summary>
        private Guid Pref_GameGUID;

        /// <summary>
        /// Passed to msbuild as /p:Platform. It is also the folder under the solution where the
        /// built .nspd lands, so Build and Run must agree on it.
        /// </summary>
        private string VSPlatform;
        /// <summary>
        /// Folder segment under TargetTools used to locate DevMenuCommand.nsp in Run and Package.
        /// </summary>
        private string NSDKToolDir;
        /// <summary>
        /// Appended directly to the SDK directory with no separator to form the --desc path, so it
        /// has to begin with a slash.
        /// </summary>
        private string MakeMetaDesc;
        /// <summary>
        /// When empty, every tool call leaves out its --platform argument.
        /// </summary>
        private string MakeMetaPlatform;

        /// <summary>
        /// BaseSettings and OptionBase are assigned first because GetPlatformSetting and
        /// TryGetOptionValue build their keys from them. The defaults come from virtual properties,
        /// so a derived class can substitute its own names.
        /// </summary>
        public SwitchBuilder()
        {
            BaseSettings = DefaultBaseSettings;
            OptionBase = DefaultOptionBase;
            PlatformName = DefaultPlatformName;
            Pref_SwitchSDKDir = Utils.TrimDirectoryPath(GetPlatformSetting("sdk_dir", ""));
            // Options come from the platformConfig JSON. TryGetOptionValue reads this dictionary
            // directly, while GetOption falls back to defaults when it is null.
            PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
            
            Program.CheckPath(Pref_SwitchSDKDir, "Switch SDK path was not properly configured in the IDE or local_settings.json", false);

            Pref_SwitchSDKNEXDir = Pref_SwitchSDKDir + "-NEX";
            object obj;
            
            // The NEX SDK path is only checked when the option is present and true. The cast
            // expects the JSON value to be a boolean.
            if(TryGetOptionValue("enable_nex_libraries", out obj) && (bool)obj)
            {
                Program.CheckPath(Pref_SwitchSDKNEXDir, "Switch SDK NEX path was not properly configured in the IDE or local_settings.json", false);
            }
            // A setting of "true" in any case enables the debug runner and requires runner_path.
            // Anything else uses the runner shipped under runtimeLocation.
            if (bool.TryParse(GetPlatformSetting("use_debug_runner", ""), out Pref_UseDebugRunner) && Pref_UseDebugRunner)
            {
                Pref_SwitchRunner = GetPlatformSetting("runner_path", "");
                Program.CheckPath(Pref_SwitchRunner, "Switch Runner path was not properly configured in the IDE or local_settings.json", false);
            }
            else
            {
                // For example, a runtimeLocation of R gives R/switch with the default platform
                // name.
                Pref_SwitchRunner = Path.Combine(BuildEnv.GetVariable("runtimeLocation"), PlatformName);
            }
            Pref_SwitchVisualStudio = GetPlatformSetting("visual_studio_path", "");
            
            string msg = String.Format("{0} Visual Studio path was not properly configured in the IDE or local_settings.json", DefaultPlatformName);
            Program.CheckPath(Pref_SwitchVisualStudio, msg, true);

            Pref_CacheDir = BuildEnv.MacroExpand("${project_cache_directory_name}");
            // The project name later names the YYC solution and .nspd through Utils.MakeValidName,
            // and BuildVM puts it into the template unchanged.
            Pref_ProjectName = BuildEnv.Macros["project_name"] as string;

            // The device is looked up by PlatformName. A null result leaves mDevice with all-null
            // fields, so GetTargetName asks the SDK tool for the default target instead.
            YYDictionary<string, Object> device = BuildEnv.GetDevice(PlatformName);

            if (device != null)
            {
                if (device.ContainsKey("target_ip"))
                    mDevice.TargetIp = device["target_ip"] as string;

                if (device.ContainsKey("runtime_ip"))
                    mDevice.RuntimeIp = device["runtime_ip"] as string;

                if (device.ContainsKey("hostname"))
                    mDevice.HostName = device["hostname"] as string;
            }

            // Environment variables can override the choice of artefacts for CI settings
            VSPlatform = DefaultVSPlatform;
            NSDKToolDir = DefaultNSDKToolDir;
            MakeMetaDesc = DefaultMakeMetaDesc;
            MakeMetaPlatform = DefaultMakeMetaPlatform;
            // Each override applies whenever the variable exists, even when it is empty after
            // trimming. For example, YY_SWITCH_MAKE_META_PLATFORM set to spaces becomes "", which
            // removes --platform from GetTargetName, Package and Resign.
            string env_platform = Environment.GetEnvironmentVariable("YY_SWITCH_PLATFORM");
            if (env_platform != null)
            {
                env_platform = env_platform.Trim();
                VSPlatform = env_platform;
            }
            string env_ndk_tool_dir = Environment.GetEnvironmentVariable("YY_SWITCH_TARGET_TOOL");
            if (env_ndk_tool_dir != null)
            {
                env_ndk_tool_dir = env_ndk_tool_dir.Trim();
                NSDKToolDir = env_ndk_tool_dir;
            }
            string env_make_meta_desc = Environment.GetEnvironmentVariable("YY_SWITCH_MAKE_META_DESC");
            if (env_make_meta_desc != null)
            {
                env_make_meta_desc = env_make_meta_desc.Trim();
                MakeMetaDesc = env_make_meta_desc;
            }
            string env_make_meta_platform = Environment.GetEnvironmentVariable("YY_SWITCH_MAKE_META_PLATFORM");
            if (env_make_meta_platform != null)
            {
                env_make_meta_platform = env_make_meta_platform?.Trim();
                MakeMetaPlatform = env_make_meta_platform;
            }
        }

        /// <summary>
        /// Returns "switch" for the VM runtime and "llvm-switch" for YYC. Build and Run use it as a
        /// folder name under the cache Scripts directory, and it matches the /m= value produced by
        /// GetBuildOptions.
        /// </summary>
        public override string MachineTypeName()
        {
            string assetCompilerMachine = "switch";
            if (Program.Runtime == "YYC")
            {
                assetCompilerMachine = "llvm-" + assetCompilerMachine;
            }
            return assetCompilerMachine;
        }

        /// <summary>
        /// A project_nmeta option is used only if it is set, non-blank after macro expansion, and
        /// names an existing file. Otherwise the result is
        /// base_options_dir/&lt;platform&gt;/runner_default.nmeta, whose existence is not checked
        /// here.
        /// </summary>
        public string NMetaFilePath()
        {
            string meta_file_name = GetOptionAsString("project_nmeta", null); // We only want to know about this if it's actually defined and non-blank
            if (meta_file_name != null)
                meta_file_name = BuildEnv.MacroExpand(meta_file_name);
            String default_meta_file_name = BuildEnv.MacroExpand(Path.Combine("${base_options_dir}", PlatformName, "runner_default.nmeta"));
            if (String.IsNullOrEmpty(meta_file_name) || !File.Exists(meta_file_name))
            {
                meta_file_name = default_meta_file_name;
            }
            return meta_file_name;
        }

        /// <summary>
        /// Writes options.ini in outputFolder, which GetBuildOptions passes to the asset compiler
        /// as /optionsini. It also writes a preselected_user flag file beside the compile output.
        /// Compile calls this before the asset compiler so both files exist by then.
        /// </summary>
        public void IniFile()
        {
            Console.WriteLine("PlatformOptions");
            StringBuilder ini_file_data = new StringBuilder();

            // Section header taken from DefaultLLVMPlatformName, giving "[LLVM-Switch]" by
            // default.
            ini_file_data.AppendLine($"[{DefaultLLVMPlatformName}]");

            ini_file_data.AppendLine("SDKDir="+Pref_SwitchSDKDir);
            // bool.ToString produces "True" or "False".
            ini_file_data.AppendLine("UseNEX=" + Pref_UseNEX.ToString());
            ini_file_data.AppendLine("UseNPLN=" + Pref_UseNPLN.ToString());
            string nmeta_file = NMetaFilePath();
            ini_file_data.AppendLine("nMeta=" + nmeta_file);

            List<string> extension_options = new();
            // Extension options are appended as ready-made lines under the same section.
            Program.GameOptions.ProcessExtensionOptions(ref extension_options);
            foreach (string it in extension_options)
            {
                ini_file_data.AppendLine(it);
            }

            string ini_file_path = Path.Combine(BuildEnv.GetVariable("outputFolder"), "options.ini");
            // The old file is removed and its directory created before writing, so the write works
            // on a fresh output folder too.
            if (File.Exists(ini_file_path))
            {
                File.Delete(ini_file_path);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ini_file_path));
            File.WriteAllText(ini_file_path, ini_file_data.ToString());
            
            // nmeta file
            var xmlDataDocument = new XmlDocument() { XmlResolver = null };
            // With XmlResolver set to null, external references in the nmeta are not fetched while
            // loading.
            xmlDataDocument.Load(nmeta_file);
            // The nmeta must contain this element; the code reads InnerText from the result
            // without a null check.
            var accountNode = xmlDataDocument.SelectSingleNode("/NintendoSdkMeta/Application/StartupUserAccount");
            // True for any account setting except "none" in any letter case. For example,
            // "Required" gives True and "None" gives False.
            var FirmwareExpects_PreviousAccount = "NONE" != accountNode.InnerText.ToUpper();
            // The flag is written as "True" or "False" in the directory of
            // compile_output_file_name, with backslashes first turned into forward slashes.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(BuildEnv.GetVariable("compile_output_file_name").Replace('\\', '/')), "preselected_user"), FirmwareExpects_PreviousAccount.ToString());
        }

        /// <summary>
        /// Builds the full key from OptionBase. For example, "enable_nex_libraries" becomes
        /// "option_switch_enable_nex_libraries".
        /// </summary>
        private bool TryGetOptionValue(string _option, out Object _obj)
        {
            return PlatformOptions.TryGetValue(String.Format("{0}_{1}", OptionBase, _option), out _obj);
        }

        /// <summary>
        /// Returns the default when the options dictionary is null or the key is missing. A key
        /// that is present with a null value returns null, and the typed getters below then fall
        /// back to their defaults.
        /// </summary>
        private Object GetOption(string _option, Object _default=null)
        {
            Object obj = null;
            string fullOptionString = String.Format("{0}_{1}", OptionBase, _option);
            if (PlatformOptions != null)
            {
                if (!PlatformOptions.TryGetValue(fullOptionString, out obj))
                {
                    obj = _default;
                }
            }
            else
            {
                obj = _default;
            }
            return obj;
        }

        /// <summary>
        /// A non-string value yields null through the as-cast, not an exception.
        /// </summary>
        private string GetOptionAsString(string _option, string _default=null)
        {
            return GetOption(_option, _default) as string;
        }

        /// <summary>
        /// Convert.ToBoolean accepts a stored bool or a "true"/"false" string. Any other text
        /// throws instead of falling back.
        /// </summary>
        private bool GetOptionAsBool(string _option, bool _default=false)
        {
            Object opt = GetOption(_option, _default);
            if (opt != null)
            {
                return Convert.ToBoolean(opt);
            }
            return _default;
        }

        /// <summary>
        /// Convert.ToInt32 accepts numbers or numeric strings. For example, either 512 or "512"
        /// gives 512.
        /// </summary>
        private int GetOptionAsInt(string _option, int _default=0)
        {
            Object opt = GetOption(_option, _default);
            if (opt != null)
            {
                return Convert.ToInt32(opt);
            }
            return _default;
        }

        /// <summary>
        /// The order matters. IniFile must write options.ini before the asset compiler reads it,
        /// and the pre and post build steps wrap only the compiler run.
        /// </summary>
        public void Compile(bool _package)
        {
            IniFile();

            string assetCompiler = BuildEnv.GetVariable("assetCompiler");

            if (Program.IsDebug)
            {
                // For example, debugger port 6509 appends " /dbgp=6509 /debug". If YYDebug is also
                // set, a second " /debug" follows.
                assetCompiler += " /dbgp=" + BuildEnv.GetVariable("debuggerPort") + " /debug";
            }

            if (Program.YYDebug)
            {
                assetCompiler += " /debug";
            }
            assetCompiler += BuildEnv.GetBuildTypeCommandline(_package);
            PreBuildStep();
            Program.ExecuteAssetCompiler(assetCompiler);
            PostBuildStep();
        }

        /// <summary>
        /// Returns the package directory that Run launches and Package packs. The three options are
        /// read before Compile so that IniFile and BuildVM see this build's values, not the field
        /// defaults.
        /// </summary>
        private string Build(bool _isPackage)
        {
            YYDictionary<string, Object> platformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
            
            YYDictionary<string, Object> device = BuildEnv.GetDevice("switch");

            YYDictionary<string, Object> mainConfig = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("mainConfig"));
            // The GUID must be set here because BuildVM writes it into the runner template.
            Pref_GameGUID = new Guid(mainConfig["option_gameguid"] as string);

            // Directory of the compile output, with backslashes converted to forward slashes.
            // Later steps copy into and out of this folder.
            string destination = Path.GetDirectoryName(BuildEnv.GetVariable("compile_output_file_name").Replace('\\', '/'));

            string sourceRunnerPath = Pref_SwitchRunner;
            // Default package location: the runner folder's name placed under destination. The YYC
            // branch replaces it and BuildVM may replace it.
            string destRunnerPath = Path.Combine(destination, Path.GetFileName(sourceRunnerPath));

            Pref_UseNEX = GetOptionAsBool("enable_nex_libraries", false);
            Pref_UseNPLN = GetOptionAsBool("enable_npln_libraries", false);
            Pref_SwitchGFXMemMB = GetOptionAsInt("gfx_mem_mb", 256);
            Compile(_isPackage);

            if ("YYC" == Program.Runtime)
            {
                string cache_dir_root = Path.Combine(Pref_CacheDir, BuildEnv.GetVariable("config"));
                // The first two characters, such as "D:", are run in cmd before cd, because cd
                // alone does not switch drives. The cache path must therefore start with a drive
                // letter.
                string driveLetter = cache_dir_root.Substring(0, 2);
                string outputType = Pref_UseDebugRunner ? "Debug" : "Release";
                // local path or environment path, VS uses .bat extensions for their paths (at least all the ones I've seen)
                string vsVarsPath = Pref_SwitchVisualStudio.EndsWith(".bat") ? Pref_SwitchVisualStudio : Path.Combine(Pref_SwitchVisualStudio, "Common7", "Tools", "vsvars32.bat");
                // For example, 256 becomes "/p:NN_GFX_MEM_SIZE_MB=256".
                string ngfx_mem_size = "/p:NN_GFX_MEM_SIZE_MB=" + Pref_SwitchGFXMemMB.ToString();
                // One cmd /c line sets up the build environment from vsvars, switches drive,
                // enters the generated solution folder and runs msbuild on all processors. The
                // outer quotes wrap the whole chain so cmd keeps the inner quoted paths intact.
                Command.ExecuteCommandSync(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                              "/c \"\"" + vsVarsPath + "\" -host_arch=amd64 && " + driveLetter + " && cd \""
                              + Path.Combine(cache_dir_root, "Scripts", MachineTypeName(), "Switchsolution") + "\" && msbuild /m:%NUMBER_OF_PROCESSORS% \"" + Utils.MakeValidName(Pref_ProjectName)
                              + ".sln\" /p:Configuration=" + outputType + " /p:Platform=" + VSPlatform + " " + ngfx_mem_size + " /t:build /verbosity:normal\"");

                // msbuild places the package at
                // Switchsolution/<VSPlatform>/<Debug|Release>/<project>.nspd. Run rebuilds this
                // same path on a rerun.
                sourceRunnerPath = Path.Combine(cache_dir_root
                            , "Scripts", MachineTypeName(), "Switchsolution", VSPlatform, outputType, Utils.MakeValidName(Pref_ProjectName) + ".nspd"
                            );

                // The YYC package is used where msbuild wrote it, so the data copy below goes into
                // the cache, not into destination.
                destRunnerPath = sourceRunnerPath;
            }
            else
            {
                // Not YYC
                // Do the russian doll for the runner
                destRunnerPath = BuildVM(sourceRunnerPath, destRunnerPath);
            }

            // For debugger windows we do have to copy the new NRR/NRO back out for debug
            // NRR - Host 
            if (Directory.Exists(Path.Combine(sourceRunnerPath, "nrr")))
            {
                // Debug runner
                Utils.CopyDirectoryOnlyExtension(Path.Combine(sourceRunnerPath, "nrr"), Path.Combine(destination, ".nrs"), ".nrs");
                // A debug runner keeps both kinds of registration files in one nrr folder, so they
                // are split into .nrs and .nrr by extension.
                Utils.CopyDirectoryOnlyExtension(Path.Combine(sourceRunnerPath, "nrr"), Path.Combine(destination, ".nrr"), ".nrr");
                Utils.CopyDirectory(Path.Combine(sourceRunnerPath, "nro"), Path.Combine(destination, "nro"), "");
            }
            else if (Directory.Exists(Path.Combine(sourceRunnerPath, ".nrr")))
            {
                // Release runner
                Utils.CopyDirectory(Path.Combine(sourceRunnerPath, ".nrr"), Path.Combine(destination, ".nrs"), "");
                // A release runner's .nrr folder is copied whole to both .nrs and .nrr.
                Utils.CopyDirectory(Path.Combine(sourceRunnerPath, ".nrr"), Path.Combine(destination, ".nrr"), "");
                Utils.CopyDirectory(Path.Combine(sourceRunnerPath, "nro"), Path.Combine(destination, "nro"), "");
            }

            // This runs after the runner copies so that loose module files in destination join the
            // folders filled above.
            DeleteUnwantedFilesAndCopyExtensions(destination);

            // The splash image is copied into outputFolder as splash.png, replacing any previous
            // one.
            if (GetOptionAsBool("use_splash", false))
            {
                Console.WriteLine("DoSplash");
                File.Copy(BuildEnv.MacroExpand(GetOptionAsString("splash_screen", null)), Path.Combine(BuildEnv.GetVariable("outputFolder"), "splash.png"), true);
            }

            string yyDebugFile = Path.Combine(destination, "game.yydebug");
            // Debug symbols are dropped only from non-debug package builds. File.Delete does not
            // fail when the file is already gone.
            if (_isPackage && !Program.IsDebug)
            {
                File.Delete(yyDebugFile);
            }
            
            // The game's data is placed in the package's program0.ncd/data folder.
            string pathToCopyTo = Path.Combine(destRunnerPath, "program0.ncd", "data");
            string pathToExclude = destRunnerPath;
            // When the package sits inside destination, the copy would otherwise take in the
            // package itself. Only the first path segment below destination is kept, so for a
            // package at <destination>/R the whole folder <destination>/R is excluded.
            if(pathToCopyTo.StartsWith(destination))
            {
                string subPath = pathToCopyTo.Substring(destination.Length);
                if(subPath.StartsWith("/"))
                {
                    subPath = subPath.Substring(1);
                }
                // This seems gross, but it's the only way to exclude nested folders....
                int index = subPath.IndexOf("/");
                // Assumes the package lives at least one folder below destination; with no
                // slash left, IndexOf returns -1 and Substring throws.
                subPath = subPath.Substring(0, index);
                pathToExclude = Path.Combine(destination, subPath);
            }
            // Copies the entire build output into the package data folder, leaving out
            // pathToExclude.
            Utils.CopyDirectory(destination, pathToCopyTo, pathToExclude);
            // Re-signing comes last so the regenerated metadata covers the final code and data
            // folders.
            Resign(destRunnerPath);
            return destRunnerPath;
        }

        /// <summary>
        /// SwitchVM runner uses a russe doll method, where we stuff the b/e-game into a runner solution
        /// and then deploy that and letrunner copy the b/e-game to the right place and then run that
        /// </summary>
        /// <param name="_sourceRunnerPath"></param>
        /// <param name="_destRunnerPath"></param>
        /// <returns></returns>
        private string BuildVM(string _sourceRunnerPath, string _destRunnerPath)
        {
            // don't do the VM thing if we are doing full dev build (makes the protoze a lot faster)
            if (Pref_UseDebugRunner)
            {
                // With the debug runner, the prebuilt runner is used in place. Build then copies
                // data into that runner's own program0.ncd/data.
                return _sourceRunnerPath;
            }

            // These keys are substituted into the VCTemplate files by CopyDirectoryExpand. The
            // names must match the placeholders used by the template.
            YYDictionary<string, string> templateProperties = new YYDictionary<string, string>();
            templateProperties.Add("YYProjectName", Pref_ProjectName);
            // Format "B" gives the braced form, upper-cased here, for example "{0A1B...}".
            templateProperties.Add("YYProjectGUID", Pref_GameGUID.ToString("B").ToUpper());
            templateProperties.Add("NintendoSdkRoot", Pref_SwitchSDKDir);
            // With NEX enabled, the template imports the NEX property sheet, adds its include
            // path, extra NSO and library directory, and links the NEX client libraries.
            if (Pref_UseNEX)
            {
                templateProperties.Add("NintendoNexRoot", Pref_SwitchSDKNEXDir);
                templateProperties.Add("NintendoNEXProps", @"<Import Project=""NexVcProjectSettings.local.props"" Condition=""exists('NexVcProjectSettings.local.props')"" />");
                templateProperties.Add("NintendoNEXIncludes", @"$(NintendoNexRoot)\Include;");
                templateProperties.Add("NintendoNEXAdditionalNSO", @"$(NexDynamicLibCurl);");
                templateProperties.Add("NintendoNEXAdditionalLibDirs", "$(NexConfigLibraryPath);");
                templateProperties.Add("NintendoNEXAdditionalDeps", "YYSwitchNEXLib.a;libnn_nex_MatchmakingClient$(NintendoSdkLibSuffix);libnn_nex_MatchmakeExtensionClient$(NintendoSdkLibSuffix);libnn_nex_NATTraversalClient$(NintendoSdkLibSuffix);libnn_nex_VSocket$(NintendoSdkLibSuffix);libnn_nex_Ranking2Client$(NintendoSdkLibSuffix);");
            }
            else
            {
                // No idea how we have to do this as Nintendo seemingly did not provide Build directives for the non NEX games....  Perhaps this is not allowed
                templateProperties.Add("NintendoNexRoot", @"");
                templateProperties.Add("NintendoNEXProps", @"");
                templateProperties.Add("NintendoNEXIncludes", @"");
                templateProperties.Add("NintendoNEXAdditionalNSO", @"");
                templateProperties.Add("NintendoNEXAdditionalLibDirs", @"");
                templateProperties.Add("NintendoNEXAdditionalDeps", "YYSwitchNEXLibStub.a;"); // Still link in 
            }
            // NPLN follows the same pattern as NEX: a property import plus the real archive when
            // enabled, and only the stub archive when disabled.
            if (Pref_UseNPLN)
            {
                templateProperties.Add("NintendoNplnProps", @"<Import Project=""NplnVcProjectSettings.props"" Condition=""exists('NplnVcProjectSettings.props')"" />");
                templateProperties.Add("NintendoNplnAdditionalDeps", "YYSwitchNPLNLib.a;");
            }
            else
            {
                templateProperties.Add("NintendoNplnProps", @"");
                templateProperties.Add("NintendoNplnAdditionalDeps", "YYSwitchNPLNLibStub.a;"); // Still link in
            }

            // Every substitution is logged to help trace template output.
            foreach (KeyValuePair<string, string> pair in templateProperties)
            {
                Console.WriteLine("{0} = {1}", pair.Key, pair.Value);
            }

            // The expanded template becomes the runner solution at the destination, and
            // SwitchRunner.a is copied next to it for linking.
            Utils.CopyDirectoryExpand(Path.Combine(_sourceRunnerPath, "VCTemplate"), _destRunnerPath, templateProperties);
            File.Copy(Path.Combine(_sourceRunnerPath, "SwitchRunner.a"), Path.Combine(_destRunnerPath, "SwitchRunner.a"), true);
            // The presence of the full NEX archive in the source decides whether either the
            // archive or its stub is copied. If it is absent, neither is copied.
            if (File.Exists(Path.Combine(_sourceRunnerPath, "YYSwitchNEXLib.a")))
            {
                if (Pref_UseNEX)
                {
                    File.Copy(Path.Combine(_sourceRunnerPath, "YYSwitchNEXLib.a"), Path.Combine(_destRunnerPath, "YYSwitchNEXLib.a"), true);
                }
                else
                {
                    File.Copy(Path.Combine(_sourceRunnerPath, "YYSwitchNEXLibStub.a"), Path.Combine(_destRunnerPath, "YYSwitchNEXLibStub.a"), true);
                }
            }
            // The same rule as for NEX: the full NPLN archive's presence gates copying either it
            // or the stub.
            if (File.Exists(Path.Combine(_sourceRunnerPath, "YYSwitchNPLNLib.a")))
            {
                if (Pref_UseNPLN)
                {
                    File.Copy(Path.Combine(_sourceRunnerPath, "YYSwitchNPLNLib.a"), Path.Combine(_destRunnerPath, "YYSwitchNPLNLib.a"), true);
                }
                else
                {
                    File.Copy(Path.Combine(_sourceRunnerPath, "YYSwitchNPLNLibStub.a"), Path.Combine(_destRunnerPath, "YYSwitchNPLNLibStub.a"), true);
                }
            }

            string driveLetter = _destRunnerPath.Substring(0, 2);
            // This point is reached only when Pref_UseDebugRunner is false, because the debug case
            // returned earlier, so the value here is always "Release".
            string outputType = Pref_UseDebugRunner ? "Debug" : "Release";
            // local path or environment path, VS uses .bat extensions for their paths (at least all the ones I've seen)
            string vsVarsPath = Pref_SwitchVisualStudio.EndsWith(".bat") ? Pref_SwitchVisualStudio : Path.Combine(Pref_SwitchVisualStudio, "Common7", "Tools", "vsvars32.bat");
            string ngfx_mem_size = "/p:NN_GFX_MEM_SIZE_MB=" + Pref_SwitchGFXMemMB.ToString();
            // Same command chain as the YYC build, but it builds VCTemplate.sln inside the freshly
            // expanded runner folder.
            Command.ExecuteCommandSync(Path.Combine(Environment.SystemDirectory, "cmd.exe"), 
                "/c \"\"" + vsVarsPath + "\" -host_arch=amd64 && " + driveLetter + " && cd \""
                + _destRunnerPath + "\" && msbuild /m:%NUMBER_OF_PROCESSORS% \"VCTemplate.sln\" /p:Configuration=" + outputType + " /p:Platform=" + VSPlatform + " " + ngfx_mem_size + " /t:build /verbosity:normal\"");

            // With the defaults this is <dest>/NX64/Release/VCTemplate.nspd, the same path Run
            // rebuilds on a rerun.
            return Path.Combine(_destRunnerPath
                        , VSPlatform, outputType, "VCTemplate.nspd"
                        );
        }

        /// <summary>
        /// Uses the device's host name when it is non-blank and the target IP is not
        /// "&lt;NoIpAddress&gt;". Otherwise it asks ControlTarget for the default target as XML and
        /// takes the Name of the first Target element. An empty string means no target was found.
        /// </summary>
        private string GetTargetName()
        {
            string targetName = "";
            if (!String.IsNullOrWhiteSpace(mDevice.HostName) && mDevice.TargetIp != "<NoIpAddress>")
            {
                targetName = mDevice.HostName;
            }
            else
            {
                string platformArg = "";
                if (MakeMetaPlatform != "")
                {
                    platformArg = "--platform " + MakeMetaPlatform + " ";
                }
                StringBuilder deviceList = new StringBuilder();
                Command.ExecuteCommandSyncGetOutput(Path.Combine(Pref_SwitchSDKDir, "Tools", "CommandLineTools", "ControlTarget.exe"), "get-default " + platformArg + " --xml", deviceList, false, false);
                // Empty tool output skips parsing and leaves the name empty.
                if (!String.IsNullOrWhiteSpace(deviceList.ToString()))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(deviceList.ToString());
                    var targetNode = doc["TargetList"];
                    if (targetNode != null)
                    {
                        foreach (XmlNode target in targetNode.ChildNodes)
                        {
                            if (target.Name == "Target" && target["Name"] != null)
                            {
                                targetName = target["Name"].InnerText;
                                break;
                            }
                        }
                    }
                }
            }
            return targetName;
        }

        /// <summary>
        /// A null name triggers a lookup. An empty name gives "", so the tools fall back to their
        /// own default target. Otherwise the result is " --target NAME", with the leading space
        /// needed for concatenation.
        /// </summary>
        private string GetTargetString(string targetName = null)
        {
            if(targetName == null)
            {
                targetName = GetTargetName();
            }
            if(targetName == "")
            {
                return "";
            }
            return " --target " + targetName;
        }

        /// <summary>
        /// Lists all targets and returns the SerialNumber of the first Target whose Name matches
        /// exactly, or null when none matches.
        /// </summary>
        private string GetTargetSerial(string targetName = null)
        {
            if (targetName == null)
            {
                targetName = GetTargetName();
            }
            string targetSerial = null;
            StringBuilder deviceList = new StringBuilder();
            Command.ExecuteCommandSyncGetOutput(Path.Combine(Pref_SwitchSDKDir, "Tools", "CommandLineTools", "ControlTarget.exe"), "list-target --xml", deviceList, false, false);
            if (deviceList != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(deviceList.ToString());
                var targetNode = doc["TargetList"];
                if (targetNode != null)
                {
                    foreach (XmlNode target in targetNode.ChildNodes)
                    {
                        if (target.Name == "Target" && target["Name"] != null && target["Name"].InnerText == targetName && target["SerialNumber"] != null)
                        {
                            targetSerial = target["SerialNumber"].InnerText;
                            break;
                        }
                    }
                }
            }
            return targetSerial;
        }

        /// <summary>
        /// A plain compile is a non-package build.
        /// </summary>
        public override void Compile()
        {
            Compile(false);
        }

        /// <summary>
        /// On a rerun the build is skipped, and the package path is rebuilt the same way Build and
        /// BuildVM compute it. Otherwise the pre-run step runs and a full Build provides the path.
        /// </summary>
        public override void Run()
        {
            string destination = Path.GetDirectoryName(BuildEnv.GetVariable("compile_output_file_name").Replace('\\', '/'));

            string targetPath;
            if (Program.IsRerun)
            {
                Console.WriteLine("Igor complete.");
                if (Program.Runtime == "YYC")
                {
                    string cache_dir_root = Path.Combine(Pref_CacheDir, BuildEnv.GetVariable("config"));
                    string outputType = Pref_UseDebugRunner ? "Debug" : "Release";
                    targetPath = Path.Combine(cache_dir_root
                                          , "Scripts", MachineTypeName(), "Switchsolution", VSPlatform, outputType, Utils.MakeValidName(Pref_ProjectName) + ".nspd"
                                          );
                }
                else
                {
                    string outputType = Pref_UseDebugRunner ? "Debug" : "Release";
                    targetPath = Path.Combine(destination
                                          , Path.GetFileName(Pref_SwitchRunner), VSPlatform, outputType, "VCTemplate.nspd"
                                          );
                }
            }
            else
            {
                PreRunStep();
                targetPath = Build(false);
            }

            YYDictionary<string, Object> platformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));

            string appCommandLineTool = Path.Combine(Pref_SwitchSDKDir, "Tools", "CommandLineTools", "RunOnTarget.exe");

            // The target name is looked up once and reused for both the --target argument and the
            // serial lookup, so ControlTarget is not queried twice for it.
            string targetName = GetTargetName();
            string targetString = GetTargetString(targetName);

            Console.WriteLine("Igor complete.");
            // File access logging is switched on through DevMenuCommand before the game starts.
            if (GetOptionAsBool("enable_fileaccess_checking", false))
            {
                Command.ExecuteCommandSync(appCommandLineTool,
                    "\"" + Path.Combine(new string[] { Pref_SwitchSDKDir, "TargetTools", NSDKToolDir, @"DevMenuCommand", "Release", @"DevMenuCommand.nsp" }) + "\" " + targetString + @" -- debug set-fs-access-log-mode log+sdcard");
            }

            // In YYC debug runs the CPU profiler starts asynchronously so it does not block the
            // launch.
            if (Program.IsDebug && "YYC" == Program.Runtime)
            {
                Command.ExecuteCommandASync(Path.Combine(Pref_SwitchSDKDir, "Tools", "NintendoCpuProfiler", "Nintendo CPU Profiler.exe"));
            }

            string yyDebugFile = Program.IsDebug ? "-yydebugpath \"" + destination + "/game.yydebug\"" : "";

            if (Program.IsDebug)
            {
                string targetSerial;
                // With no known name or serial, a null peer is passed to the HTCS lookup.
                if(targetName == "")
                {
                    Console.WriteLine("WARNING: Target name unknown, falling back to any detected HTCS peer!");
                    targetSerial = null;
                }
                else
                {
                    targetSerial = GetTargetSerial(targetName);
                    if(targetSerial == null)
                    {
                        Console.WriteLine("WARNING: Target serial unknown, falling back to any detected HTCS peer!");
                    }
                }
                // The port-mapping handler is registered before the synchronous launch, so it is
                // in place when the game's debugger endpoint appears.
                SetupHTCSHandler(targetSerial);
                // Arguments after the first "--" go to the runner (-dir with the output folder),
                // and those after the second "--" carry the yydebug path.
                Command.ExecuteCommandSync(appCommandLineTool, "\"" + targetPath + "\" " + targetString + " -- -dir \"" + destination + "\" -- " + yyDebugFile + " ", true, destination);
            }
            else
            {
                Command.ExecuteCommandSync(appCommandLineTool, "\"" + targetPath + "\" " + targetString + " -- -dir \"" + destination + "\" ", true, destination);
            }

            PostRunStep();
        }

        /// <summary>
        /// Builds with package settings, then packs the resulting directory's code and data folders
        /// into the NSP named by targetFile.
        /// </summary>
        public override void Package()
        {
            string packageLocation = Build(true);

            string packageFile = BuildEnv.GetVariable("targetFile").Replace('\\', '/');
            string toolLocation = Path.Combine(new string[] { Pref_SwitchSDKDir, "Tools", "CommandLineTools", "AuthoringTool", "AuthoringTool.exe" });
            string appCommandLineTool = Path.Combine(Pref_SwitchSDKDir, "Tools", "CommandLineTools", "RunOnTarget.exe");
            string devmenuCommandTool = Path.Combine(new string[] { Pref_SwitchSDKDir, "TargetTools", NSDKToolDir, @"DevMenuCommand", "Release", @"DevMenuCommand.nsp" });

            string platformArg = "";
            if (MakeMetaPlatform != "")
            {
                platformArg = "--platform " + MakeMetaPlatform + " ";
            }
            string nmeta_file = NMetaFilePath();

            PrePackageStep();
            string nro_folder = Path.Combine(packageLocation, "program0.ncd", "data", "nro");
            string nrs_folder = Path.Combine(packageLocation, "program0.ncd", "data", ".nrs");
            string nss_folder = Path.Combine(packageLocation, "..");
            // NRO modules are passed only when the nro folder exists and is not empty. The .nrs
            // list is included only in that case too.
            bool useNro = Directory.Exists(nro_folder) && !Utils.IsDirectoryEmpty(nro_folder);
            // .nss files are gathered from the package directory's parent folder.
            Command.ExecuteCommandSync(toolLocation, "creatensp -o \"" + packageFile + "\" --meta \"" + nmeta_file + "\" --type Application --desc " + Pref_SwitchSDKDir + MakeMetaDesc + " " + platformArg + "--program \"" + packageLocation + "/program0.ncd/code\" \"" + packageLocation + "/program0.ncd/data\" "
                + (useNro ? "--nro \"" + nro_folder + "\"" : "")
                + (useNro ? " --nrs \"" + Utils.GetFilesInDirectoryMatchingPatternAsString(nrs_folder, "*.nrs") + "\"" : "")
                + " --nss \"" + Utils.GetFilesInDirectoryMatchingPatternAsString(nss_folder, "*.nss") + "\"");

            if (GetOptionAsBool("check_nsp_publish_errors", false))
            {
                Command.ExecuteCommandSync(toolLocation, "get-unpublishable-error " + platformArg + " \"" + packageFile + "\"");
            }
            PostPackageStep();

            // package_launch must hold "true" or "false" when present, because bool.Parse throws
            // on anything else.
            if ((BuildEnv.HasVariable("package_launch") && bool.Parse(BuildEnv.GetVariable("package_launch"))))
            {
                StringBuilder sb = new StringBuilder();
                Command.ExecuteCommandSyncGetOutput(toolLocation, "getproperty \"" + packageFile + "\" --xml " + platformArg, sb, false, false);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(sb.ToString());
                // The application ID is read from the ContentMetaProperties/Property/Id element of
                // the package's property XML.
                var appID = doc["ContentMetaProperties"]["Property"]["Id"].InnerText;
                
                string targetString = GetTargetString();
                // The forced install replaces any installed copy before the launch by application
                // ID.
                Command.ExecuteCommandSync(appCommandLineTool, "\"" + devmenuCommandTool + "\"" + targetString + " -- application install \"" + packageFile + "\" --force");
                Command.ExecuteCommandSync(appCommandLineTool, "\"" + devmenuCommandTool + "\"" + targetString + " -- application launch " + appID);
            }
            Console.WriteLine("Igor complete.");
        }

        /// <summary>
        /// Moves loose .nrr, .nrs and .nro files from the output root into their folders, then
        /// deletes modules the build does not need. MoveTo needs the .nrr, .nrs and nro folders to
        /// exist already.
        /// </summary>
        private void DeleteUnwantedFilesAndCopyExtensions(string _path)
        {
            DirectoryInfo info = new DirectoryInfo(_path);
            foreach (var fileInfo in info.GetFiles("*.nrr"))
            {
                fileInfo.MoveTo(Path.Combine(_path, ".nrr", fileInfo.Name));
            }
            foreach (var fileInfo in info.GetFiles("*.nrs"))
            {
                fileInfo.MoveTo(Path.Combine(_path, ".nrs", fileInfo.Name));
            }
            foreach (var fileInfo in info.GetFiles("*.nro"))
            {
                fileInfo.MoveTo(Path.Combine(_path, "nro", fileInfo.Name));
            }

            // Profiler and HTCS modules are kept only in debug builds, since the debugger
            // connection depends on HTCS.
            if (!Program.IsDebug)
            {
                File.Delete(Path.Combine(_path, ".nrs", "YYSwitchProfilerLib.nrs"));
                File.Delete(Path.Combine(_path, ".nrr", "YYSwitchProfilerLib.nrr"));
                File.Delete(Path.Combine(_path, "nro", "YYSwitchProfilerLib.nro"));
                File.Delete(Path.Combine(_path, ".nrs", "YYSwitchHTCSLib.nrs"));
                File.Delete(Path.Combine(_path, ".nrr", "YYSwitchHTCSLib.nrr"));
                File.Delete(Path.Combine(_path, "nro", "YYSwitchHTCSLib.nro"));
            }

            // Acutally this should still be here even in retail builds so localnetwork can be debugged
            bool allowDebugOutput = GetOptionAsBool("allow_debug_output", false);
            // The output module is removed only from package builds, compared case-insensitively,
            // unless allow_debug_output is set.
            if ((Program.BuildType.ToLower() == "package") && (!allowDebugOutput))
            {
                File.Delete(Path.Combine(_path, ".nrs", "YYSwitchOutputLib.nrs"));
                File.Delete(Path.Combine(_path, ".nrr", "YYSwitchOutputLib.nrr"));
                File.Delete(Path.Combine(_path, "nro", "YYSwitchOutputLib.nro"));
            }

            // Disabled online libraries lose their modules here, matching the stub archives
            // BuildVM links in.
            if (!Pref_UseNEX)
            {
                File.Delete(Path.Combine(_path, ".nrs", "YYSwitchNEXLib.nrs"));
                File.Delete(Path.Combine(_path, ".nrr", "YYSwitchNEXLib.nrr"));
                File.Delete(Path.Combine(_path, "nro", "YYSwitchNEXLib.nro"));
            }
            if (!Pref_UseNPLN)
            {
                File.Delete(Path.Combine(_path, ".nrs", "YYSwitchNPLNLib.nrs"));
                File.Delete(Path.Combine(_path, ".nrr", "YYSwitchNPLNLib.nrr"));
                File.Delete(Path.Combine(_path, "nro", "YYSwitchNPLNLib.nro"));
            }
        }

        /// <summary>
        /// Regenerates the package metadata in place from the current nmeta file.
        /// </summary>
        private void Resign(string _path)
        {
            string meta_file = NMetaFilePath();

            // Need to re-meta main.npdm because the titleID actually lives in the meta and not the npdm
            // Otherwise the new name from AppTitle will not be seen
            string makemeta = Path.Combine(new string[] { Pref_SwitchSDKDir, "Tools", "CommandLineTools", "MakeMeta", "MakeMeta.exe" });
            // Same optional --platform argument as in GetTargetName and Package.
            string metaPlatform = "";
            if (MakeMetaPlatform != "")
            {
                metaPlatform = "--platform " + MakeMetaPlatform + " ";
            }
            // With the defaults the desc path is <sdk>/Resources/SpecFiles/Application.desc, and
            // main.npdm is written into program0.ncd/code.
            Command.ExecuteCommandSync(makemeta
                , "--desc " + Pref_SwitchSDKDir + MakeMetaDesc
                + " --meta \"" + meta_file + "\" "
                + metaPlatform
                + "-o \"" + Path.Combine(_path, "program0.ncd", "code", "main.npdm") + "\""
                );
            string toolLocation = Path.Combine(new string[] { Pref_SwitchSDKDir, "Tools", "CommandLineTools", "AuthoringTool", "AuthoringTool.exe" });
            // createnspmeta and then createnspd rewrite the package at _path. They run after
            // MakeMeta so the package picks up the new main.npdm.
            Command.ExecuteCommandSync(toolLocation, "createnspmeta -o \"" + _path + "\" --meta \"" + meta_file + "\" " + metaPlatform + "--type Application");
            Command.ExecuteCommandSync(toolLocation, "createnspd -o \"" + _path + "\" --meta \"" + meta_file + "\" --type Application --desc " + Pref_SwitchSDKDir + MakeMetaDesc
                + " " + metaPlatform + "--program \"" 
                + Path.Combine(_path, "program0.ncd", "code") + "\" \"" + Path.Combine(_path, "program0.ncd", "data") + "\"");
        }

        /// <summary>
        /// Static, so it cannot use BaseSettings. The YYC branch reads the SDK directory through
        /// the full settings key and exports it as YYNintendoSDK for the LLVM build.
        /// </summary>
        public static string GetBuildOptions(string active_config, string runtime)
        {

            string config = string.Format("/cfg=\"{0}\"", active_config);
            
            string assetCompilerMachine = "switch";
            if (runtime == "YYC")
            {
              assetCompilerMachine = "llvm-" + assetCompilerMachine;
              BuildEnv.SetEnvironmentVariables(new YYDictionary<string, string> { 
                  {"YYNintendoSDK", BuildEnv.GetPlatformSetting("machine.Platform Settings.Switch.sdk_dir", "") },
              } );
            }
            string target = string.Format("/m={1} /tgt={0}", Targets.TargetMask["switch"], assetCompilerMachine);
            if (runtime == "YYC")
            {
              target += string.Format(" /llvmSource=\"{0}/yyc/\" ", BuildEnv.variables["runtimeLocation"]);
            }
            string showScreen = "True";
            string baseProject = Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "BaseProject", "BaseProject.yyp");
            string outputFolder = BuildEnv.GetVariable("outputFolder");
            // /optionsini points at the options.ini that IniFile writes into the same outputFolder
            // before compiling.
            string result = string.Format("{0} {1} /nodnd {2} /o=\"{3}\" /sh={4} /optionsini=\"{5}\" ", Program.CommonBuildOptions, target, config, outputFolder, showScreen, Path.Combine(outputFolder, "options.ini"));
            if (runtime != "YYC")
            {
                // /cvm is requested only for the VM runtime.
                result += " /cvm ";
            }

            // The project path comes last and is quoted.
            result += "/baseproject=\"" + baseProject + "\" \"" + BuildEnv.GetVariable("projectPath") + "\"";
            return result;
        }

        public override bool RequiresLocalSettings()
        {
            return true;
        }

        /// <summary>
        /// Loads the SDK's target-manager assembly by reflection and calls its static GetTargets to
        /// start port mapping. It then subscribes to the static port-mapping event. On each update
        /// the handler looks for peerName's YYGameMakerDebugger endpoint and, on the first hit,
        /// starts the IDE debugger and prints the port.
        /// </summary>
        private void SetupHTCSHandler(string peerName)
        {
            // Cause Igor to load the TM dll and find the right methods (private protection levels make this hard for compile time)
            Type tmClass = Assembly.LoadFile(Path.Combine(new string[] { Pref_SwitchSDKDir, "Tools", "Tm", "lib", "x64", "net45", "Nintendo.Tm.dll" }))
                .GetType("Nintendo.Tm.TargetManager");
            MethodInfo getTargetsMethod = tmClass.GetMethod("GetTargets");
            EventInfo onPortMappingUpdate = tmClass.GetEvent("OnHtcsPortMappingUpdate");
            MethodInfo getHtcsEntryEndPoints = tmClass.GetMethod("GetHtcsEntryEndPoints");

            // Start the port mapping initialisers
            getTargetsMethod.Invoke(null, null);

            bool debugPortEstablished = false;
            // The captured flag persists across event calls, so the debugger is launched only once
            // however many updates arrive.
            Action handler = delegate ()
            {
                if (debugPortEstablished)
                    return;
                string[] endpoints = (string[])getHtcsEntryEndPoints.Invoke(null, new object[] { peerName, "YYGameMakerDebugger" });
                if (endpoints != null && endpoints.Length > 0)
                {
                    int debugPort = Int32.Parse(endpoints[0].Split(':')[1]);
                    if (endpoints.Length > 1)
                        Console.WriteLine("WARNING: Found multiple YYGameMakerDebugger HTCS endpoints, assuming the first is correct!");

                    string yyDebugFilePath = Path.Combine(BuildEnv.GetVariable("outputFolder"), "game.yydebug");
                    Utils.LaunchIDEDebugger("127.0.0.1", yyDebugFilePath, false);
                    Console.WriteLine("[DbgServer]{0}", debugPort);
                    debugPortEstablished = true;
                }
            };

            // CreateDelegate turns the parameterless Action into the event's own delegate type.
            // That type must therefore take no parameters and return nothing.
            onPortMappingUpdate.AddEventHandler(null, Delegate.CreateDelegate(onPortMappingUpdate.EventHandlerType, handler.Target, handler.Method));
        }

        /// <summary>
        /// These virtual defaults are read in the constructor. Overriding them redirects settings
        /// keys, option names and tool paths for another platform variant.
        /// </summary>
        public virtual string DefaultVSPlatform { get => "NX64"; }

        public virtual string DefaultNSDKToolDir { get => "NX-NXFP2-a64"; }

        public virtual string DefaultMakeMetaDesc { get => "/Resources/SpecFiles/Application.desc"; }

        public virtual string DefaultMakeMetaPlatform { get => "NX"; }

        public virtual string DefaultBaseSettings { get => "machine.Platform Settings.Switch"; }

        /// <summary>
        /// Option keys are formed as "&lt;OptionBase&gt;_&lt;name&gt;", for example
        /// "option_switch_gfx_mem_mb".
        /// </summary>
        public virtual string DefaultOptionBase { get => "option_switch"; }

        public virtual string DefaultPlatformName { get => "switch"; }

        public virtual string DefaultLLVMPlatformName { get => "LLVM-Switch"; }

        /// <summary>
        /// For example, "sdk_dir" becomes "machine.Platform Settings.Switch.sdk_dir".
        /// </summary>
        private string GetPlatformSetting(string _setting, string _default="")
        {
            return BuildEnv.GetPlatformSetting(String.Format("{0}.{1}", BaseSettings, _setting), _default);
        }

        /// <summary>
        /// A struct, so it is never null. Fields that were never filled stay null.
        /// </summary>
        private Device mDevice;
        private YYDictionary<string, Object> PlatformOptions;
        private string BaseSettings;
        private string OptionBase;
        private string PlatformName;
    }
}
