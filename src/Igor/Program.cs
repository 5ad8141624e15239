using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Igor
{
	/// <summary>
	/// The start: Igor -options=&lt;build variables .json&gt; [flags] -- &lt;platform&gt; &lt;verb&gt;.
	/// Loads the build state, builds the asset compiler's command line, and runs the verb as a
	/// public method of the platform's builder.
	/// </summary>
	static class Program
	{
		public static string Runtime = "VM";
		public static string Config = "Default";
		public static string Device = null;
		public static string BuildType = "";
		public static bool IsDebug;
		public static bool YYDebug;
		public static bool IsRerun;
		public static int Verbose;
		public static int Timeout = 60;
		public static bool s_runningOnLinux = OperatingSystem.IsLinux();
		public static bool s_runningOnMac = OperatingSystem.IsMacOS();
		public static string IDEErrorString = "Error: ";
		public static string CommonBuildOptions = "";
		public static List<string> Manifest = new List<string>();
		public static GameOptionsData GameOptions = new GameOptionsData();

		/// <summary>
		/// The project's extensions (extensions/&lt;Name&gt;/&lt;Name&gt;.yy) and the ini lines their
		/// options give.
		/// </summary>
		public class GameOptionsData
		{
			public List<GMExtension> Extensions = new List<GMExtension>();

			/// <summary>
			/// Appends a [Name] section with name=value for each option in an extension's .yy.
			/// </summary>
			public void ProcessExtensionOptions(ref List<string> _lines)
			{
				foreach (GMExtension ext in Extensions)
				{
					YYDictionary<string, object> yy = BuildEnv.GetJsonOptions(Path.Combine(ext.ExtensionDir, ext.Name + ".yy"));
					if (!yy.ContainsKey("options") || !(yy["options"] is List<object> options) || options.Count == 0) continue;
					_lines.Add("[" + ext.Name + "]");
					foreach (YYDictionary<string, object> option in options.OfType<YYDictionary<string, object>>())
					{
						_lines.Add(option["name"] + "=" + Convert.ToString(option["value"], System.Globalization.CultureInfo.InvariantCulture));
					}
				}
			}
		}

		/// <summary>
		/// Gets output in chunks and reports each whole line that tells of an error to the IDE
		/// on stderr, prefixed with IDEErrorString and the source.
		/// </summary>
		public class ErrorOutputParser
		{
			private readonly string m_source;
			private string m_partial = "";

			public ErrorOutputParser(string _errorSource)
			{
				m_source = _errorSource;
			}

			public void ParseChunk(string _chunk)
			{
				string[] lines = (m_partial + _chunk).Split('\n');
				m_partial = lines[lines.Length - 1];
				for (int i = 0; i < lines.Length - 1; i++)
				{
					string line = lines[i].TrimEnd('\r');
					if (line.Contains("error", StringComparison.OrdinalIgnoreCase) && !line.StartsWith(IDEErrorString))
					{
						Console.Error.WriteLine(IDEErrorString + m_source + ": " + line);
					}
				}
			}

			/// <summary>
			/// Reports the error lines of a whole file, e.g. a runner's log; a missing file has none.
			/// </summary>
			public void ParseFile(string _path)
			{
				if (File.Exists(_path)) ParseChunk(File.ReadAllText(_path) + "\n");
			}
		}

		/// <summary>
		/// Runs the asset compiler command line (its program first), streaming its output; a
		/// failure ends the build.
		/// </summary>
		public static void ExecuteAssetCompiler(string _commandLine)
		{
			List<string> words = Command.SplitArguments(_commandLine);
			Console.WriteLine("Running asset compiler: " + _commandLine);
			ErrorOutputParser parser = new ErrorOutputParser("Asset Compiler");
			using (Process process = Command.Start(words[0], words.Skip(1), "", null, (line, isError) =>
			{
				if (line == null) return;
				lock (parser)
				{
					Console.WriteLine(line);
					parser.ParseChunk(line + "\n");
				}
			}))
			{
				process.WaitForExit();
				if (process.ExitCode != 0)
				{
					Console.WriteLine(IDEErrorString + "asset compiler failed with exit status " + process.ExitCode);
					Exit(process.ExitCode);
				}
			}
		}

		/// <summary>
		/// Ends the process; it never returns.
		/// </summary>
		public static void Exit(int _code)
		{
			Console.Out.Flush();
			Console.Error.Flush();
			Environment.Exit(_code);
		}

		/// <summary>
		/// The builder class and the asset compiler options of each platform this version has.
		/// </summary>
		private static Type BuilderFor(string _platform, out Func<string> _buildOptions)
		{
			switch (_platform)
			{
				case Modules.kLinux:
					_buildOptions = () => LinuxBuilder.GetBuildOptions(Config, Runtime);
					return typeof(LinuxBuilder);
				case Modules.kHTML5:
					_buildOptions = () => HTML5Builder.GetBuildOptions(Config);
					return typeof(HTML5Builder);
				case Modules.kPS4:
					_buildOptions = () => PS4Builder.GetBuildOptions(Config, Runtime);
					return typeof(PS4Builder);
				case Modules.kAndroid:
					_buildOptions = () => AndroidBuilder.GetBuildOptions(Config, Runtime);
					return typeof(AndroidBuilder);
				case Modules.kAmazonFire:
					_buildOptions = () => AmazonFireBuilder.GetBuildOptions(Config, Runtime);
					return typeof(AmazonFireBuilder);
				case Modules.kSwitch:
					_buildOptions = () => SwitchBuilder.GetBuildOptions(Config, Runtime);
					return typeof(SwitchBuilder);
				case Modules.kWindowsUWP:
					_buildOptions = () => WinUWPBuilder.GetBuildOptions(Config, Runtime);
					return typeof(WinUWPBuilder);
				case Modules.kMac:
					_buildOptions = () => MacBuilder.GetMacBuildOptions(Config, Runtime);
					return typeof(MacBuilder);
				case Modules.kIOS:
					_buildOptions = () => iOSBuilder.GetiOSBuildOptions(Config, Runtime);
					return typeof(iOSBuilder);
				case Modules.kTVOS:
					_buildOptions = () => tvOSBuilder.GettvOSBuildOptions(Config, Runtime);
					return typeof(tvOSBuilder);
			}
			_buildOptions = null;
			return null;
		}

		static int Main(string[] args)
		{
			string optionsFile = null;
			List<string> positional = new List<string>();
			bool afterDashes = false;
			foreach (string arg in args)
			{
				if (afterDashes || !arg.StartsWith("-"))
				{
					positional.Add(arg);
					continue;
				}
				string name = arg.TrimStart('-');
				string value = null;
				int eq = name.IndexOf('=');
				if (eq >= 0)
				{
					value = name.Substring(eq + 1);
					name = name.Substring(0, eq);
				}
				switch (name.ToLower())
				{
					case "": afterDashes = true; break;
					case "options": optionsFile = value; break;
					case "runtime": Runtime = value.ToUpper(); break;
					case "device": Device = value; break;
					case "debug": IsDebug = true; break;
					case "yydebug": YYDebug = true; break;
					case "rerun": IsRerun = true; break;
					case "timeout": Timeout = int.Parse(value); break;
					case "v": Verbose++; break;
					case "verbose": Verbose = value == null ? Verbose + 1 : int.Parse(value); break;
					default:
						Console.Error.WriteLine(IDEErrorString + "unknown option " + arg);
						return 1;
				}
			}

			if (positional.Count != 2)
			{
				Console.Error.WriteLine("Usage: Igor -options=<build variables .json> [-runtime=VM|YYC] [-device=<name>] [-debug] [-yydebug] [-rerun] [-timeout=<s>] [-v] -- <platform> <verb>");
				return 1;
			}
			if (optionsFile == null || !File.Exists(optionsFile))
			{
				Console.Error.WriteLine(IDEErrorString + "options file not found: " + optionsFile);
				return 1;
			}

			string platform = positional[0].ToLower();
			Type builderType = BuilderFor(platform, out Func<string> buildOptions);
			if (builderType == null)
			{
				Console.Error.WriteLine(IDEErrorString + "unknown platform " + positional[0]);
				return 1;
			}
			MethodInfo verb = builderType.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
				.FirstOrDefault(m => m.GetParameters().Length == 0 && m.ReturnType == typeof(void) && m.DeclaringType != typeof(object)
					&& string.Equals(m.Name, positional[1], StringComparison.OrdinalIgnoreCase));
			if (verb == null)
			{
				Console.Error.WriteLine(IDEErrorString + "unknown verb " + positional[1] + " for " + platform);
				return 1;
			}
			BuildType = verb.Name;

			try
			{
				LoadBuildState(optionsFile);
				if (BuildEnv.HasVariable("assetCompiler"))
				{
					BuildEnv.SetVariable("assetCompiler", "\"" + BuildEnv.GetVariable("assetCompiler") + "\" " + buildOptions());
				}
				object builder = Activator.CreateInstance(builderType);
				verb.Invoke(builder, null);
			}
			catch (Exception e)
			{
				if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
				Console.Error.WriteLine(IDEErrorString + e.Message);
				if (Verbose > 0) Console.Error.WriteLine(e);
				Exit(1);
			}

			foreach (string file in Manifest)
			{
				Console.WriteLine("Manifest: " + file);
			}
			Exit(0);
			return 0;
		}

		/// <summary>
		/// Loads the variables file and the files it names (macros, preferences, devices,
		/// license); a file that is not named leaves its set empty.
		/// </summary>
		private static void LoadBuildState(string _optionsFile)
		{
			BuildEnv.LoadVariables(_optionsFile);
			if (BuildEnv.HasVariable("config")) Config = BuildEnv.GetVariable("config");

			BuildEnv.Macros = new YYDictionary<string, object>();
			if (BuildEnv.HasVariable("macros") && !BuildEnv.LoadMacros(BuildEnv.GetVariable("macros")))
			{
				Exit(1);
			}

			BuildEnv.PlatformSettings = new YYDictionary<string, string>();
			if (BuildEnv.HasVariable("preferences"))
			{
				foreach (var pair in BuildEnv.GetJsonOptions(BuildEnv.GetVariable("preferences")))
				{
					BuildEnv.PlatformSettings[pair.Key] = Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture);
				}
			}

			BuildEnv.Devices = new YYDictionary<string, object>();
			if (BuildEnv.HasVariable("devices")) BuildEnv.LoadDevices(BuildEnv.GetVariable("devices"));

			BuildEnv.License = new YYDictionary<string, string>();
			if (BuildEnv.HasVariable("license")) BuildEnv.LoadLicense(BuildEnv.GetVariable("license"));

			string projectDir = BuildEnv.HasVariable("projectDir") ? BuildEnv.GetVariable("projectDir")
				: BuildEnv.HasVariable("projectPath") ? Path.GetDirectoryName(BuildEnv.GetVariable("projectPath")) : null;
			string extensions = projectDir == null ? null : Path.Combine(projectDir, "extensions");
			if (extensions != null && Directory.Exists(extensions))
			{
				foreach (string dir in Directory.GetDirectories(extensions).OrderBy(d => d))
				{
					string name = Path.GetFileName(dir);
					if (File.Exists(Path.Combine(dir, name + ".yy")))
					{
						GameOptions.Extensions.Add(new GMExtension { Name = name, ExtensionDir = dir });
					}
				}
			}

			string cache = BuildEnv.Macros.ContainsKey("project_cache_directory_name") ? BuildEnv.MacroExpand(BuildEnv.Macros["project_cache_directory_name"] as string) : "";
			if (cache != "" && !Path.IsPathRooted(cache) && BuildEnv.Macros.ContainsKey("asset_compiler_cache_directory"))
			{
				cache = Path.Combine(BuildEnv.Macros["asset_compiler_cache_directory"] as string, cache);
			}
			string output = BuildEnv.HasVariable("compile_output_file_name") ? BuildEnv.GetVariable("compile_output_file_name") : "";
			CommonBuildOptions = "/of=\"" + output + "\" /cd=\"" + cache + "\"";
		}

		/// <summary>
		/// Adds the code that the project's extensions inject into the HTML5 index page: each
		/// &lt;TAG&gt;text&lt;/TAG&gt; of an extension's HTML5CodeInjection is appended to _env[TAG].
		/// </summary>
		public static void HandleHTML5Extensions(YYDictionary<string, string> _env)
		{
			foreach (GMExtension ext in GameOptions.Extensions)
			{
				YYDictionary<string, object> yy = BuildEnv.GetJsonOptions(Path.Combine(ext.ExtensionDir, ext.Name + ".yy"));
				string code = yy.ContainsKey("HTML5CodeInjection") ? yy["HTML5CodeInjection"] as string : null;
				foreach (Match match in Regex.Matches(code ?? "", @"<(\w+)>(.*?)</\1>", RegexOptions.Singleline))
				{
					string tag = match.Groups[1].Value;
					_env[tag] = (_env.ContainsKey(tag) ? _env[tag] + "\n" : "") + match.Groups[2].Value.Trim();
				}
			}
		}

		/// <summary>
		/// Prints how long this run took, from the start of the process to the game's end.
		/// </summary>
		public static void WriteTimingStats()
		{
			Console.WriteLine("Total time: {0:F2}s", (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds);
		}

		/// <summary>
		/// Stops the build with the message when a configured path is not an existing folder, or,
		/// with _fileAllowed, not an existing file or folder.
		/// </summary>
		public static void CheckPath(string _path, string _message, bool _fileAllowed = false)
		{
			if (string.IsNullOrEmpty(_path) || !(Directory.Exists(_path) || (_fileAllowed && File.Exists(_path))))
			{
				Console.Error.WriteLine(IDEErrorString + _message + ": \"" + _path + "\"");
				Exit(1);
			}
		}

		/// <summary>
		/// Hands a file over: with _local it is moved into the folder _dest on this machine;
		/// otherwise _dest is the address of the device and the file stays where it
		/// is for the debugger that attaches there.
		/// </summary>
		public static void MoveFile(string _dest, string _file, bool _local)
		{
			if (_local)
			{
				Utils.Move(_file, Path.Combine(_dest, Path.GetFileName(_file)));
			}
			else
			{
				Console.WriteLine("Debug data for " + _dest + ": " + _file);
			}
		}

		/// <summary>
		/// Writes _dest as a zip that holds the file _src under the name _nameInside (a Store
		/// upload that wraps the package).
		/// </summary>
		public static void AddExpandFile(string _src, string _dest, string _nameInside)
		{
			File.Delete(_dest);
			using (ZipArchive zip = ZipFile.Open(_dest, ZipArchiveMode.Create))
			{
				zip.CreateEntryFromFile(_src, _nameInside);
			}
		}

		/// <summary>
		/// Copies the native code of each project extension whose .yy names a folder on the Mac
		/// (macSourceDir) into the sources of the Xcode project there:
		/// &lt;dir&gt;/&lt;bundle&gt;/&lt;bundle&gt;/Extensions/&lt;name&gt;.
		/// </summary>
		public static void HandleMacOsExtensions(string _remoteDir, string _bundleName)
		{
			CopyExtensionSourcesOnMac("macSourceDir", _remoteDir, _bundleName);
		}

		/// <summary>
		/// HandleMacOsExtensions for iOS: the extensions' iosSourceDir folders.
		/// </summary>
		public static void HandleiOSExtensions(string _remoteDir, string _bundleName)
		{
			CopyExtensionSourcesOnMac("iosSourceDir", _remoteDir, _bundleName);
		}

		/// <summary>
		/// HandleMacOsExtensions for tvOS: the extensions' tvosSourceDir folders.
		/// </summary>
		public static void HandleTvOSExtensions(string _remoteDir, string _bundleName)
		{
			CopyExtensionSourcesOnMac("tvosSourceDir", _remoteDir, _bundleName);
		}

		private static void CopyExtensionSourcesOnMac(string _sourceKey, string _remoteDir, string _bundleName)
		{
			foreach (GMExtension ext in GameOptions.Extensions)
			{
				YYDictionary<string, object> yy = BuildEnv.GetJsonOptions(Path.Combine(ext.ExtensionDir, ext.Name + ".yy"));
				string source = yy.ContainsKey(_sourceKey) ? yy[_sourceKey] as string : null;
				if (string.IsNullOrWhiteSpace(source)) continue;
				string dest = _remoteDir + "/" + _bundleName + "/" + _bundleName + "/Extensions/" + ext.Name;
				Console.WriteLine("Extension " + ext.Name + ": " + source + " -> " + dest);
				SSH.s_putty.plink("mkdir -p " + Utils.BashEscapeString(dest) + " && cp -R " + Utils.BashEscapeString(source) + "/. " + Utils.BashEscapeString(dest), true);
			}
		}
	}
}
