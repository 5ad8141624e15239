/*
 * Builds, launches and packages a project for the PS4 target, driven by paths read from platform
 * settings when the builder is constructed. Compile writes options.ini and a ps4memory file into
 * the output folder, then runs the asset compiler between the pre- and post-build steps. Run
 * compiles (except on a rerun), builds a native executable with msbuild for the YYC runtime,
 * stages sce_sys and sce_module beside game.win, and starts the runner on the devkit. Package
 * compiles into a cleaned output folder, moves the new files under app/games, adds eboot.bin, SDK
 * modules and layered sce_sys files, then writes a gp4 project and calls the publishing tool to
 * produce a pkg. BuildYYC depends on Compile having already generated the solution it builds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Igor
{
	/// <summary>
	/// Target builder whose Compile, Run and Package overrides share the path settings resolved
	/// once in the constructor.
	/// </summary>
	class PS4Builder : BaseTargetBuilder
	{
		/// <summary>
		/// When true, Run appends -trace to the runner arguments, but only on debug runs.
		/// </summary>
		private bool Pref_TraceGMLInDebug;
		private string Pref_PS4ToolsDir;
		private string Pref_PS4SDKDir;
		private string Pref_PS4VisualStudio;
		/// <summary>
		/// Executable launched on the console and copied as eboot.bin when packaging; for the YYC
		/// runtime both Run and Package replace it with the msbuild output.
		/// </summary>
		private string Pref_PS4Runner;

		/// <summary>
		/// Returns "ps4", or "llvm-ps4" for the YYC runtime; the name also forms the
		/// Scripts/&lt;name&gt;/PS4solution folder that BuildYYC and Run look in, and it matches
		/// runTarget in GetBuildOptions.
		/// </summary>
		public override string MachineTypeName()
		{
			string MachType = "ps4";

			if (Program.Runtime == "YYC")
			{
				MachType = "llvm-ps4";
			}

			return MachType;
		}

		/// <summary>
		/// The SDK and tools directories are checked first because every later console, module and
		/// publishing path is built from them.
		/// </summary>
		public PS4Builder()
		{
			Pref_PS4SDKDir = Utils.TrimDirectoryPath(BuildEnv.GetPlatformSetting("machine.Platform Settings.PS4.sdk_dir", ""));
			Program.CheckPath(Pref_PS4SDKDir, "PS4 SDK path was not properly configured in the IDE or local_settings.json");

			Pref_PS4ToolsDir = Utils.TrimDirectoryPath(BuildEnv.GetPlatformSetting("machine.Platform Settings.PS4.tools_dir", ""));
			Program.CheckPath(Pref_PS4ToolsDir, "PS4 Tools path was not properly configured in the IDE or local_settings.json");

			bool UseDebugRunner;
			// TryParse fails on an empty or non-boolean setting, so anything other than a
			// case-insensitive "true" selects the runner bundled at
			// runtimeLocation/PS4/PS4Runner.elf.
			if (Boolean.TryParse(BuildEnv.GetPlatformSetting("machine.Platform Settings.PS4.use_debug_runner", ""), out UseDebugRunner) && UseDebugRunner)
			{
				Pref_PS4Runner = BuildEnv.GetPlatformSetting("machine.Platform Settings.PS4.runner_path", "");
				Program.CheckPath(Pref_PS4Runner, "PS4 Runner path was not properly configured in the IDE or local_settings.json", true);
			}
			else
				Pref_PS4Runner = Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "PS4", "PS4Runner.elf");

			Pref_PS4VisualStudio = BuildEnv.GetPlatformSetting("machine.Platform Settings.PS4.visual_studio_path", "");
			Program.CheckPath(Pref_PS4VisualStudio, "PS4 Visual Studio path was not properly configured in the IDE or local_settings.json", true);

		}

		/// <summary>
		/// Runs orbis-ctrl with "default" and returns its trimmed standard output; a non-zero exit
		/// code gives an empty string, which Run passes to the debugger launch unchanged.
		/// </summary>
		private string GetPS4AddressIP()
		{
			StringBuilder psoutput = new StringBuilder();
			int result = Command.ExecuteCommandSyncGetOutput(Path.Combine(Pref_PS4ToolsDir, "Tools", "Target Manager Server", "bin", "orbis-ctrl.exe"), "default", psoutput);
			if (result == 0)
				return psoutput.ToString().Trim();
			else
				return "";
		}

		/// <summary>
		/// Writes a [PS4] section holding the optional display limits, followed by one line per
		/// extension option. For example, a width option of 1920 becomes MaxDisplayWidth="1920".
		/// Compile and GetBuildOptions both pass this same outputFolder/options.ini path to the
		/// asset compiler.
		/// </summary>
		public void IniFile()
		{
			Console.WriteLine("PlatformOptions");
			YYDictionary<string, object> platformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));

			StringBuilder psIni = new StringBuilder();
			psIni.AppendLine("[PS4]");

			// An option whose value is null is left out of the file rather than written empty.
			if (platformOptions["option_ps4_max_display_width"] != null)
				psIni.AppendLine("MaxDisplayWidth=\"" + platformOptions["option_ps4_max_display_width"].ToString() + "\"");

			if (platformOptions["option_ps4_max_display_height"] != null)
				psIni.AppendLine("MaxDisplayHeight=\"" + platformOptions["option_ps4_max_display_height"].ToString() + "\"");

			List<string> extensionOptions = new List<string>();
			Program.GameOptions.ProcessExtensionOptions(ref extensionOptions);
			foreach( var option in extensionOptions)
			{
				psIni.AppendLine(option);
			}
		
			string optionsIni = Path.Combine(BuildEnv.GetVariable("outputFolder"), "options.ini");

			// Any old file is deleted and the folder created before writing, so the result holds
			// only this run's lines.
			if (File.Exists(optionsIni))
				File.Delete(optionsIni);
			Directory.CreateDirectory(Path.GetDirectoryName(optionsIni));
			File.WriteAllText(optionsIni, psIni.ToString());
		}

		/// <summary>
		/// Validates the four memory pool sizes and writes them to outputFolder/ps4memory with the
		/// display limits as one line of six space-separated integers. Onion comes before garlic in
		/// that line. For example, garlic 3000, onion 1500, Pro garlic 3500, Pro onion 1500 and no
		/// display limits give "1500 3000 1500 3500 -1 -1".
		/// </summary>
		public void WriteMemoryFile()
		{
			Console.WriteLine("PS4 Memory");

			YYDictionary<string, object> platformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));

			// Convert.ToInt32 turns a null option into 0 and throws on text that is not a number.
			int poolGarlicSize = Convert.ToInt32(platformOptions["option_ps4_garlic"]);
			int poolOnionSize = Convert.ToInt32(platformOptions["option_ps4_onion"]);

			// stored in MB
			int poolNeoGarlicSize = Convert.ToInt32(platformOptions["option_ps4_neo_garlic"]);
			int poolNeoOnionSize = Convert.ToInt32(platformOptions["option_ps4_neo_onion"]);

			// -1 is the value written when a display limit option is absent.
			int maxDisplayWidth = -1;
			int maxDisplayHeight = -1;

			if (platformOptions["option_ps4_max_display_width"] != null)
				maxDisplayWidth = Convert.ToInt32(platformOptions["option_ps4_max_display_width"]);

			if (platformOptions["option_ps4_max_display_height"] != null)
				maxDisplayHeight = Convert.ToInt32(platformOptions["option_ps4_max_display_height"]);

			// Check for base limits
			if (poolGarlicSize + poolOnionSize > (4600 + 52)) // 52 is reserved and unusable on top by default, so this is really 4652 total
			{
				// For example, garlic 4000 plus onion 700 is 4700, which is over 4652, so the
				// build stops here before any file is written.
				throw new Exception(Program.IDEErrorString + "PS4 base memory pool allocations exceed 4652MB, please check PS4 options");
			}

			// check for PS4 Pro limits
			if (poolNeoGarlicSize + poolNeoOnionSize > (5240 + 52)) // 52 is reserved and unusable on top by default, so this is really 5292 total
			{
				// For example, 4000 plus 1300 is 5300, which is over 5292. This check runs on its
				// own, even when the base pools passed.
				throw new Exception(Program.IDEErrorString + "PS4 Pro memory pool allocations exceed 5292MB, please check PS4 options");
			}

			string memorypath = Path.Combine(BuildEnv.GetVariable("outputFolder"), "ps4memory");

			if (File.Exists(memorypath))
				File.Delete(memorypath);
			Directory.CreateDirectory(Path.GetDirectoryName(memorypath));

			string allParameters = poolOnionSize.ToString() + " " + poolGarlicSize.ToString() + " " + poolNeoOnionSize.ToString() + " " + poolNeoGarlicSize.ToString() + " " + maxDisplayWidth.ToString() + " " + maxDisplayHeight.ToString();

			File.WriteAllText(memorypath, allParameters);
		}

		/// <summary>
		/// IniFile and WriteMemoryFile must run first, because the asset compiler reads the
		/// options.ini passed to it through /optionsini. The command adds /dbgp with the debugger
		/// port on debug runs and /debug when YYDebug is set. It then appends the SDK path and the
		/// build-type options for _exe, which Package sets to true.
		/// </summary>
		public void Compile(string options, bool _exe)
		{
			IniFile();
			WriteMemoryFile();

            Console.WriteLine("[Compile] Run asset compiler");

			string optionsIni = Path.Combine(BuildEnv.GetVariable("outputFolder"), "options.ini");

			string commandline = BuildEnv.GetVariable("assetCompiler");

			if (Program.IsDebug)
				commandline += " /dbgp=" + BuildEnv.GetVariable("debuggerPort");

            if (Program.YYDebug)
            {
                commandline += " /debug";
            }
            commandline += " /optionsini=\"" + optionsIni + "\" ";

			commandline += " /ps4sdk=\"" + Pref_PS4SDKDir + "\"";

			commandline += BuildEnv.GetBuildTypeCommandline(_exe);

			PreBuildStep();

			Program.ExecuteAssetCompiler(commandline);

			PostBuildStep();
        }

		/// <summary>
		/// Name of the base configuration; per-configuration sce_sys folders are not overlaid for
		/// it.
		/// </summary>
		private string GetDefaultConfigurationPath()
		{
			return "Default";
		}

		/// <summary>
		/// Opens the Visual Studio environment and runs msbuild on the solution the asset compiler
		/// generated under &lt;project cache&gt;/&lt;config&gt;/Scripts/&lt;machine
		/// type&gt;/PS4solution. It builds Release|ORBIS with SCE_ORBIS_SDK_DIR set to the SDK
		/// path, and returns the path of the resulting .elf.
		/// </summary>
		private string BuildYYC()
		{
			YYDictionary<string, string> envVar = new YYDictionary<string, string>();
			envVar["SCE_ORBIS_SDK_DIR"] = Pref_PS4SDKDir;

			string buildpath = Path.Combine(BuildEnv.MacroExpand("${project_cache_directory_name}", null), BuildEnv.GetVariable("config"));
			// Keeps the first two characters, for example "C:", so the cmd chain can switch to
			// that drive before its cd.
			string drive = buildpath.Substring(0,2);
			// Accepts either a .bat file directly or an install root, to which
			// Common7\Tools\vsvars32.bat is appended.
			string PS4VisualStudio = (Pref_PS4VisualStudio.EndsWith(".bat")) ? Pref_PS4VisualStudio : Path.Combine(Pref_PS4VisualStudio, "Common7", "Tools", "vsvars32.bat");
			string msbuildparameters = string.Empty;

            StringBuilder outputBuilder = new StringBuilder();

			string cmdExe = Path.Combine(Environment.SystemDirectory, "cmd.exe");

			Command.ExecuteCommandSyncGetOutput(cmdExe, " /c \"\"" + PS4VisualStudio + "\"", outputBuilder);

			// A single cmd /c runs everything, so the environment script's variables reach
			// msbuild. The && operators stop the chain at the first failing step, `set` prints the
			// environment, and cmd expands %NUMBER_OF_PROCESSORS% for parallel project builds.
			Command.ExecuteCommandSync(cmdExe, 
			@"/c """
			 + "\"" + PS4VisualStudio + "\""
			 + " -host_arch=amd64 &&"
			 + " " + drive + " && cd \""
			 + Path.Combine(buildpath, "Scripts", MachineTypeName(), "PS4solution")
			 + "\" && set && msbuild /m:%NUMBER_OF_PROCESSORS% \""
			 + Utils.MakeValidName(BuildEnv.Macros["project_name"] as string) + ".sln\""
			 + msbuildparameters
			 + @" /p:Configuration=Release /p:Platform=ORBIS /t:build /verbosity:normal""", true, "", envVar);
                    

			// Run's rerun branch rebuilds this exact path by hand, so both must change together.
			return buildpath + @"/" + Path.Combine("Scripts", MachineTypeName(), "PS4solution", Utils.MakeValidName(BuildEnv.Macros["project_name"].ToString()) + ".elf");
		}

		public override void Compile()
		{
			Compile("", false);
		}

		/// <summary>
		/// On a rerun, compiling and staging are skipped and the existing output is launched; for
		/// YYC only the expected .elf path is recomputed, without building. Otherwise the console
		/// info is queried, the project compiled, an optional YYC build done, and
		/// sce_sys/sce_module prepared before orbis-run starts the runner.
		/// </summary>
		public override void Run()
		{
			string exe;
			string libdir;
			string args = "";
			string runnerExePath;
			string configuration = "";

			PreRunStep();

			exe = System.IO.Path.Combine(BuildEnv.GetVariable("outputFolder"), "game.win");
			runnerExePath = Pref_PS4Runner;

			string PS4runner = runnerExePath;
			// Debug runs attach the IDE debugger to the console address from orbis-ctrl, using the
			// game.yydebug written next to game.win.
			if (Program.IsDebug)
			{
				string ip = GetPS4AddressIP();
				string yydbgFile = System.IO.Path.Combine(BuildEnv.GetVariable("outputFolder"), "game.yydebug");
				Utils.LaunchIDEDebugger(ip, yydbgFile);

				if (Pref_TraceGMLInDebug)
				{
					args += " -trace";
				}
			}

			if (Program.IsRerun)
			{
				Console.WriteLine("Igor complete.");

				if (Program.Runtime == "YYC")
				{
					PS4runner = System.IO.Path.Combine(BuildEnv.MacroExpand("${project_cache_directory_name}", null), BuildEnv.GetVariable("config")) + @"/" + Path.Combine("Scripts", MachineTypeName(), "PS4solution", Utils.MakeValidName(BuildEnv.Macros["project_name"].ToString()) + ".elf");
				}
			}
			else
			{
				Command.ExecuteCommandSync(Path.Combine(Pref_PS4ToolsDir, "Tools", "Target Manager Server", "bin", "orbis-ctrl.exe"), "-info");

				Compile(configuration, false);
				Console.WriteLine("Igor complete.");

				if (Program.Runtime == "YYC")
				{
						PS4runner = BuildYYC();
				}

				Console.Out.WriteLine("-----------------------------------------------------------");
				Console.Out.WriteLine("executing {0}", exe);
				Console.Out.WriteLine("-----------------------------------------------------------");
				Console.WriteLine("Igor complete.");

				libdir = Path.GetDirectoryName(runnerExePath);
				if (!File.Exists(Path.Combine(libdir, "basic_p.sb"))) // not a real ps4 runner?  probably a dev PS4Python runner...
					libdir = Path.Combine(libdir, "..", "PS4");

				string pathPartOfOutputFolder = Path.GetDirectoryName(exe);

				// Both staging folders are emptied first, so the later copy of
				// libSceNpToolkit2.prx without overwrite does not find an existing file.
				Utils.CleanDirectory(System.IO.Path.Combine(pathPartOfOutputFolder, "sce_sys"));
				Utils.CleanDirectory(System.IO.Path.Combine(pathPartOfOutputFolder, "sce_module"));

				if (!Directory.Exists(Path.Combine(pathPartOfOutputFolder, "PS4")))
					Directory.CreateDirectory(Path.Combine(pathPartOfOutputFolder, "PS4"));

				if (!Directory.Exists(Path.Combine(pathPartOfOutputFolder, "sce_module")))
					Directory.CreateDirectory(Path.Combine(pathPartOfOutputFolder, "sce_module"));

				string currentConfiguration = BuildEnv.GetVariable("config");

				// sce_sys is layered in order: base options, then the project's
				// options/ps4/sce_sys, then each parent configuration's folder, and finally the
				// current configuration's folder.
				Utils.CopyDirectory(Path.Combine(BuildEnv.MacroExpand("${base_options_dir}", null), "ps4", "sce_sys"), Path.Combine(pathPartOfOutputFolder, "sce_sys"));

				if (Directory.Exists(Path.Combine(Path.GetDirectoryName(BuildEnv.GetVariable("projectPath")), "options", "ps4", "sce_sys")))
				{
					Utils.CopyDirectory(Path.Combine(Path.GetDirectoryName(BuildEnv.GetVariable("projectPath")), "options", "ps4", "sce_sys"), Path.Combine(pathPartOfOutputFolder, "sce_sys"));
				}

				// For example, config "Release" with configParents "Beta" gives the list [Beta,
				// Release], and each one's options/ps4/<name>/sce_sys is copied if it exists;
				// "Default" entries in the list are skipped.
				if (currentConfiguration != GetDefaultConfigurationPath())
				{
					List<String> configParents = new List<string>();
					if (BuildEnv.HasVariable("configParents"))
					{
						string s = BuildEnv.GetVariable("configParents");
						if (s != null)
							configParents.AddRange(s.Split(','));
					}
					configParents.Add(currentConfiguration);
					foreach (String parentConfig in configParents)
					{
						if (parentConfig != GetDefaultConfigurationPath())
						{
							if (Directory.Exists(Path.Combine(Path.GetDirectoryName(BuildEnv.GetVariable("projectPath")), "options", "ps4", parentConfig, "sce_sys")))
							{
								Utils.CopyDirectory(Path.Combine(Path.GetDirectoryName(BuildEnv.GetVariable("projectPath")), "options", "ps4", parentConfig, "sce_sys"), Path.Combine(pathPartOfOutputFolder, "sce_sys"));
							}
						}
					}
				}

				// needed for debug runs
				File.Copy(Path.Combine(Pref_PS4SDKDir, "target", "sce_module", "libSceNpToolkit2.prx"), Path.Combine(pathPartOfOutputFolder, "sce_module", "libSceNpToolkit2.prx"));

				PostRunStep();
			}
			// The resulting command has the form: orbis-run /console:process /workingDirectory:
			// "<outputFolder>" /elf "<runner>" [-trace] -game game.win. The runner therefore finds
			// the game file relative to the working directory.
			string pRunPath = Path.Combine(Pref_PS4ToolsDir, "Tools", "Target Manager Server", "bin", "orbis-run");
			Command.ExecuteCommandSync(pRunPath, @"/console:process /workingDirectory: """ + Path.GetDirectoryName(exe)
			+ @""" /elf """ + PS4runner + @""" "
			+ args + " -game " + Path.GetFileName(exe));
        }

        /// <summary>
        /// Creates the directory only when it does not yet exist.
        /// </summary>
        void ForceDirectories(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
        /// <summary>
        /// Writes studio_game.gp4 into _BuildDir. It lists every file under app/games,
        /// app/sce_module, app/sce_sys and app/ps4, plus app/eboot.bin, under the same folder names
        /// on the package root. It then runs orbis-pub-cmd img_create from _BuildDir, so the
        /// relative orig_path entries resolve, and records the produced files in the manifest.
        /// _configdir is not read.
        /// </summary>
        void MakePS4Package(string _filename, string _BuildDir, string _configdir)
        {
            YYDictionary<string, object> platformOptions = BuildEnv.GetJsonOptions( BuildEnv.GetVariable("platformConfig"));

            string ContentID = platformOptions["option_ps4_package_id"] as string;
            // The content ID and passcode are pasted into the XML unescaped; a missing or
            // non-string option becomes an empty attribute.
            string Passcode = platformOptions["option_ps4_passcode"] as string;

            using (FileStream fs = File.Open(Path.Combine(_BuildDir, "studio_game.gp4"), FileMode.Create))
            using (TextWriter tw = new StreamWriter(fs))
            {
                tw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>");
                tw.WriteLine("<psproject fmt=\"gp4\" version=\"1000\">");
                tw.WriteLine("  <volume>");
                tw.WriteLine("    <volume_type>pkg_ps4_app</volume_type>");
                tw.WriteLine("    <volume_id></volume_id>");
                tw.WriteLine("    <volume_ts>2014-12-12 14:20:12</volume_ts>");

                tw.WriteLine("    <package content_id=\"" + ContentID + "\" passcode=\"" + Passcode + "\" storage_type=\"digital50\" app_type=\"full\"/>");

                tw.WriteLine("    <chunk_info chunk_count=\"1\" scenario_count=\"1\">");
                tw.WriteLine("      <chunks supported_languages=\"\">");
                tw.WriteLine("        <chunk id=\"0\" layer_no=\"0\" label=\"Chunk #0\"/>");
                tw.WriteLine("      </chunks>");
                tw.WriteLine("      <scenarios default_id=\"0\">");
                tw.WriteLine("        <scenario id=\"0\" type=\"sp\" initial_chunk_count=\"1\" label=\"Scenario #0\">0</scenario>");
                tw.WriteLine("      </scenarios>");
                tw.WriteLine("    </chunk_info>");

                tw.WriteLine("  </volume>");
                tw.WriteLine("  <files img_no=\"0\">");

                // Each of the four source folders must exist, or Directory.GetFiles throws;
                // Package creates them all beforehand.
                string baseGames = Path.Combine(_BuildDir, "app", "games");
                foreach (var file in Directory.GetFiles(baseGames, "*", SearchOption.AllDirectories))
                {
                    // For example, with baseGames C:\out\app\games and file
                    // C:\out\app\games\sub\a.dat, relativePath is "sub\a.dat". The file is written
                    // with targ_path "games/sub/a.dat" and orig_path "app\games\sub\a.dat".
                    string relativePath = file.Substring(baseGames.Length + 1);
                    string targetPath = relativePath.Replace(@"\", "/");
                    tw.WriteLine("    <file targ_path=\"games/" + targetPath + "\" orig_path=\"app\\games\\" + relativePath + "\"/>");
                }

                string basemodule = Path.Combine(_BuildDir, "app", "sce_module");
                foreach (string file in Directory.GetFiles(basemodule, "*", SearchOption.AllDirectories))
                {
                    string relativePath = file.Substring(basemodule.Length + 1);
                    string targetPath = relativePath.Replace(@"\", "/");
                    tw.WriteLine("    <file targ_path=\"sce_module/" + targetPath + "\" orig_path=\"app\\sce_module\\" + relativePath + "\"/>");
                }

                string basesys = Path.Combine(_BuildDir, "app", "sce_sys");
                foreach (string file in Directory.GetFiles(basesys, "*", SearchOption.AllDirectories))
                {
                    string relativePath = file.Substring(basesys.Length + 1);
                    string targetPath = relativePath.Replace(@"\", "/");
                    tw.WriteLine("    <file targ_path=\"sce_sys/" + targetPath + "\" orig_path=\"app\\sce_sys\\" + relativePath + "\"/>");
                }

                string baseps4 = Path.Combine(_BuildDir, "app", "ps4");
                foreach (string file in Directory.GetFiles(baseps4, "*", SearchOption.AllDirectories))
                {
                    string relativePath = file.Substring(baseps4.Length + 1);
                    string targetPath = relativePath.Replace(@"\", "/");
                    tw.WriteLine("    <file targ_path=\"ps4/" + targetPath + "\" orig_path=\"app\\ps4\\" + relativePath + "\"/>");
                }

                tw.WriteLine("    <file targ_path=\"eboot.bin\" orig_path=\"app\\eboot.bin\"/>");
                tw.WriteLine("  </files>");
                tw.WriteLine("  <rootdir>");
                tw.WriteLine("    <dir targ_name=\"games\"/>");
                tw.WriteLine("    <dir targ_name=\"sce_module\"/>");
                tw.WriteLine("    <dir targ_name=\"sce_sys\"/>");
                tw.WriteLine("    <dir targ_name=\"ps4\"/>");
                tw.WriteLine("  </rootdir>");
                tw.WriteLine("</psproject>");
            }

            // The working directory is restored in finally, even when the publishing tool or a
            // file move throws.
            string cwd = Directory.GetCurrentDirectory();
            try
            {
                Directory.SetCurrentDirectory(_BuildDir);

                string pubToolsPath = Path.Combine(Pref_PS4ToolsDir, "Tools", "Publishing Tools", "bin", "orbis-pub-cmd.exe");

                string foldername;
                // A target ending in .pkg is used as the folder name as it is; any other name is
                // passed through Path.ChangeExtension with an empty extension.
                if( Path.GetExtension(_filename) == ".pkg")
                { 
                    foldername = _filename;
                }
                else
                {
                    foldername = Path.ChangeExtension(_filename, "");
                }

                // An existing output folder is renamed to <name>_gms_bak, after emptying any older
                // backup, so the previous package survives one more build.
                if (Directory.Exists(foldername))
                {
                    if (Directory.Exists(foldername + "_gms_bak"))
                    {
                        Utils.CleanDirectory(foldername + "_gms_bak");
                    }
                    Directory.Move(foldername, foldername + "_gms_bak");

                    ForceDirectories(foldername);
                }
                else
                {
                    ForceDirectories(foldername);
                }

                Command.ExecuteCommandSync(pubToolsPath, "img_create --oformat pkg+subitem studio_game.gp4 \"" + foldername + "\"");

                // Only top-level files of the output folder go into the manifest.
                DirectoryInfo d = new DirectoryInfo(foldername);
                foreach (FileInfo file in d.GetFiles())
                    Program.Manifest.Add(file.FullName);
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
                Console.WriteLine("Igor complete.");
            }
        }

		/// <summary>
		/// Packaging needs a fresh tree under outputFolder/app. The order is: compile, move the
		/// compiler's new files into app/games, copy the runner or YYC .elf as eboot.bin, copy the
		/// SDK modules, layer sce_sys, then build the pkg. With package_launch set, the pkg is also
		/// installed on the devkit and started.
		/// </summary>
		public override void Package()
		{
			string dstDir;
			string pubToolsPath = Path.Combine(Pref_PS4ToolsDir, "Tools", "Publishing Tools", "bin", "orbis-pub-cmd");
			string targetMachinePath = Path.Combine(Pref_PS4ToolsDir, "Tools", "Target Manager Server", "bin", "orbis-ctrl");

			string libdir;

			string runnerExePath = Pref_PS4Runner;

			string outputFolder = BuildEnv.GetVariable("outputFolder");
			string projectName = BuildEnv.Macros["project_name"] as string;

			Command.ExecuteCommandSync(Path.Combine(Pref_PS4ToolsDir, "Tools", "Target Manager Server", "bin", "orbis-ctrl.exe"), "-info", false);

			// Wiping the output folder first means the later before/after comparison sees only
			// files from this compile.
			Utils.CleanDirectory(outputFolder);
            ForceDirectories(Path.Combine(outputFolder, "app"));
            ForceDirectories(Path.Combine(outputFolder, "app", "ps4"));
            ForceDirectories(Path.Combine(outputFolder, "app", "games"));
            ForceDirectories(Path.Combine(outputFolder, "app", "sce_sys"));
            ForceDirectories(Path.Combine(outputFolder, "app", "sce_module"));

            dstDir = Path.Combine(outputFolder, "app", "games");

			string[] filesBeforeBuild = Directory.GetFiles(outputFolder, "*", SearchOption.AllDirectories); // at this stage, it should contain small pngs of the exif screenshot

			Compile("", true);

			Console.WriteLine("Igor complete.");

			// Removing the earlier snapshot leaves just the files the compile produced; the app
			// folders are still empty at this point, so nothing of theirs is picked up.
			List<string> filesToMove = new List<string>(Directory.GetFiles(outputFolder, "*", SearchOption.AllDirectories));

			foreach (var i in filesBeforeBuild)
				filesToMove.Remove(i);

			if (Program.Runtime == "YYC")
			{
					// For YYC the msbuild .elf replaces the runner, so it becomes eboot.bin below.
					runnerExePath = BuildYYC();
	
					foreach (string file in filesToMove)
					{
						// For example, C:\out\game.win gives "game.win", which moves to
						// C:\out\app\games\game.win.
						string relativePath = file.Substring(outputFolder.Length + 1).Replace(@"\", "/");
					    // A failed delete of the destination is ignored, and the move is tried
					    // regardless.
					    try
					    {
					        File.Delete(Path.Combine(dstDir, relativePath));
					    }
					    catch (Exception)
					    {
					    }

					    Utils.Move(file, Path.Combine(dstDir, relativePath));
					}
			}
			else
			{
				foreach (string file in filesToMove)
				{
					string relativePath = file.Substring(outputFolder.Length + 1).Replace(@"\", "/");
				    try
				    {
				        File.Delete(Path.Combine(dstDir, relativePath));
				    }
				    catch (Exception)
				    {
				    }
				    Utils.Move(file, Path.Combine(dstDir, relativePath));
				}

				// Without YYDebug the debug symbols file is dropped from the package; File.Delete
				// does nothing if it is absent.
				if (!Program.YYDebug)
				{
					File.Delete(Path.Combine(dstDir, "game.yydebug"));
				}
			}

			Console.Out.WriteLine("-----------------------------------------------------------");
			Console.Out.WriteLine("packaging " + dstDir);
			Console.Out.WriteLine("-----------------------------------------------------------");

			libdir = Path.GetDirectoryName(runnerExePath);
			if (!File.Exists(Path.Combine(libdir, "basic_p.sb"))) // not a real ps4 runner?  probably a dev PS4Python runner...
				libdir = Path.Combine(libdir, "..", "PS4");

			string optionsDir = Path.Combine(BuildEnv.GetVariable("projectDir"), "options", "PS4");
			string configuration = BuildEnv.GetVariable("config");

			Directory.CreateDirectory(Path.Combine(outputFolder, "app"));
			// Overwrite is allowed, since eboot.bin is the fixed entry name listed in the gp4.
			File.Copy(runnerExePath, Path.Combine(outputFolder, "app", "eboot.bin"), true);

			// These three SDK modules are the only files placed in app/sce_module.
			File.Copy(Path.Combine(Pref_PS4SDKDir, "target", "sce_module", "libc.prx"), Path.Combine(outputFolder, "app", "sce_module", "libc.prx"), true);
			File.Copy(Path.Combine(Pref_PS4SDKDir, "target", "sce_module", "libSceFios2.prx"), Path.Combine(outputFolder, "app", "sce_module", "libSceFios2.prx"), true);
			File.Copy(Path.Combine(Pref_PS4SDKDir, "target", "sce_module", "libSceNpToolkit2.prx"), Path.Combine(outputFolder, "app", "sce_module", "libSceNpToolkit2.prx"), true);

			// Same sce_sys layering as Run: base options, project options, parent configurations,
			// then the current configuration.
			Utils.CopyDirectory(Path.Combine(BuildEnv.MacroExpand("${base_options_dir}", null), "ps4", "sce_sys"), Path.Combine(outputFolder, "app", "sce_sys"));

			if (Directory.Exists(Path.Combine(Path.GetDirectoryName(BuildEnv.GetVariable("projectPath")), "options", "ps4", "sce_sys")))
			{
				Utils.CopyDirectory(Path.Combine(Path.GetDirectoryName(BuildEnv.GetVariable("projectPath")), "options", "ps4", "sce_sys"), Path.Combine(outputFolder, "app", "sce_sys"));
			}

			if (configuration != GetDefaultConfigurationPath())
			{
				List<String> configParents = new List<string>();
				if (BuildEnv.HasVariable("configParents"))
				{
					string s = BuildEnv.GetVariable("configParents");
					if (s != null)
						configParents = new List<string>(s.Split(','));
				}
				configParents.Add(configuration);
				foreach (String parentConfig in configParents)
				{
					if (parentConfig != GetDefaultConfigurationPath())
					{
						if (Directory.Exists(Path.Combine(Path.GetDirectoryName(BuildEnv.GetVariable("projectPath")), "options", "ps4", parentConfig, "sce_sys")))
						{
							Utils.CopyDirectory(Path.Combine(Path.GetDirectoryName(BuildEnv.GetVariable("projectPath")), "options", "ps4", parentConfig, "sce_sys"), Path.Combine(outputFolder, "app", "sce_sys"));
						}
					}
				}
			}

			// Thumbnail cache files are removed so they are not listed in the gp4 file set.
			Utils.DeleteFiles(Path.Combine(outputFolder, "app", "sce_sys"), "thumbs.db", true);
			Utils.DeleteFiles(Path.Combine(outputFolder, "app", "ps4"), "thumbs.db", true);

			// targetFile names the folder that MakePS4Package fills and that the launch step
			// searches for *.pkg.
			string _filename = BuildEnv.GetVariable("targetFile");

			PrePackageStep();

			MakePS4Package(_filename, outputFolder, optionsDir);

            PostPackageStep();

			// With no package_launch variable nothing is launched; if it exists it must parse as a
			// boolean, or Boolean.Parse throws.
			if ((!BuildEnv.HasVariable("package_launch")) ? false : Boolean.Parse(BuildEnv.GetVariable("package_launch")))
			{
				// Exactly one .pkg is required, because the install and launch work on a single
				// file.
				string[] files = Directory.GetFiles(_filename, "*.pkg");
				if (files.Length == 0)
				{
					Console.WriteLine("Package file not found in " + _filename);
					Program.Exit(1);
				}
				else if (files.Length > 1)
				{
					Console.WriteLine("Multiple package files found in " + _filename + " - don't know which to use");
					Program.Exit(1);
				}
				string pkgFile = files[0];

				StringBuilder psoutput = new StringBuilder();
				Command.ExecuteCommandSyncGetOutput(pubToolsPath, "img_info \"" + pkgFile + "\"", psoutput);

				string imgInfo = psoutput.ToString();

				// Multiline mode lets ^ and $ match each output line, so a line such as "Title ID:
				// XXXX00000" yields "XXXX00000"; the ID must consist only of word characters.
				Match titleIdMatch = Regex.Match(imgInfo, @"^\s*Title ID:\s*(\w+)\s*$",RegexOptions.IgnoreCase | RegexOptions.Multiline);
				if (!titleIdMatch.Success)
				{
					// On a failed match the full img_info output is echoed, prefixed with "> ", to
					// show what the tool printed.
					foreach( string line in Regex.Split(imgInfo, "\r\n|\r|\n"))
						Console.WriteLine("> " + line);
					Console.WriteLine("Title ID not found in img_info output");
					Program.Exit(1);
				}

				string titleId = titleIdMatch.Groups[1].Value;

				// The pkg is installed on the target before the app is spawned by its title ID.
				Command.ExecuteCommandSync(targetMachinePath, "pkg-install \"" + pkgFile + "\"");
				Command.ExecuteCommandSync(targetMachinePath, "spawn-app \"" + titleId + "\"");
			}
		}

		/// <summary>
		/// Builds the asset compiler arguments for a configuration and runtime. The order is:
		/// common options, /m and /tgt (plus /llvmSource for YYC), /nodnd /cfg /o /sh /optionsini,
		/// /cvm for non-YYC, and finally /baseproject and the project path. For example, "Default"
		/// without YYC gives /m=ps4 and /cfg="Default" with /cvm.
		/// </summary>
		public static string GetBuildOptions(String active_config, String runtime)
		{
			// convert from "Default" to "/cfg "Default""
			String option_cfg = String.Format("/cfg=\"{0}\"", active_config);

			string runTarget = "ps4";
			if (runtime == "YYC")
			{
				runTarget = "llvm-ps4";
			}

			// The format arguments are reversed, so {1} puts runTarget after /m= and {0} puts the
			// target mask after /tgt=.
			string option_mask = String.Format("/m={1} /tgt={0}", Targets.TargetMask["ps4"], runTarget);
			if (runtime == "YYC")
			{
				option_mask += String.Format(" /llvmSource=\"{0}/yyc/\" ", BuildEnv.variables["runtimeLocation"]);
			}

			String option_show = "True";

			// Igor can be run from anywhere, this allows Igor to operate on the project directly
			// until it is taught how to package from an IDE-free project archive.
			string basePath = Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "BaseProject", "BaseProject.yyp");

			string option_build = String.Format("/nodnd {0} /o=\"{1}\" /sh={2} /optionsini=\"{3}\" ", 
				option_cfg, 
				BuildEnv.GetVariable("outputFolder"), 
				option_show,
				Path.Combine(BuildEnv.GetVariable("outputFolder"), "options.ini"));

			if (runtime != "YYC")
			{
				option_build += " /cvm ";
			}

			string option_res = String.Format("{0} \"{1}\"",
				"/baseproject=\"" + basePath + "\"",
				BuildEnv.GetVariable("projectPath"));

			return Program.CommonBuildOptions + " " + option_mask + " " + option_build + option_res;
		}

		/// <summary>
		/// Always true, since the constructor needs the SDK and tools paths from the local
		/// settings.
		/// </summary>
		public override bool RequiresLocalSettings()
		{
			return true;
		}
	}
}
