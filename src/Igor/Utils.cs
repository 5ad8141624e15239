using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Igor
{
	/// <summary>
	/// File, zip, naming and user-step helpers shared by all builders.
	/// </summary>
	static class Utils
	{
		/// <summary>
		/// One POSIX shell word that can be joined to more text: a backslash goes before each
		/// character other than a letter, a digit or one of _ . / - + , :, so a plain path comes back
		/// unchanged (it is also used inside double quotes and as an scp path) and a leading ~ still
		/// expands.
		/// </summary>
		public static string BashEscapeString(string _text)
		{
			if (_text.Length == 0) return "''";
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < _text.Length; i++)
			{
				char c = _text[i];
				if (c == '\n') sb.Append("'\n'");
				else if (char.IsLetterOrDigit(c) || "_./-+,:".IndexOf(c) >= 0 || (c == '~' && i == 0)) sb.Append(c);
				else sb.Append('\\').Append(c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Deletes the folder and everything in it; false when it could not be deleted.
		/// </summary>
		public static bool CleanDirectory(string _dir)
		{
			try
			{
				if (Directory.Exists(_dir))
				{
					Directory.Delete(_dir, true);
				}
				return true;
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				return false;
			}
		}

		/// <summary>
		/// Replaces each character that is not a letter, digit, '_', '[' or ']' with '_'.
		/// </summary>
		public static string MakeValidName(string _name)
		{
			return new string(_name.Select(c => (char.IsLetterOrDigit(c) || c == '_' || c == '[' || c == ']') ? c : '_').ToArray());
		}

		public static string MakeValidNameNoSquareBrackets(string _name)
		{
			return MakeValidName(_name).Replace('[', '_').Replace(']', '_');
		}

		/// <summary>
		/// Decrypts base64 text (a 16-byte IV, then AES-CBC data) with a key made from _key by SHA-256.
		/// </summary>
		public static string Decrypt(string _cipher, string _key)
		{
			byte[] data = Convert.FromBase64String(_cipher);
			using (Aes aes = Aes.Create())
			{
				aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(_key));
				aes.IV = data.Take(16).ToArray();
				return Encoding.UTF8.GetString(aes.DecryptCbc(data.Skip(16).ToArray(), aes.IV));
			}
		}

		/// <summary>
		/// The user's script for a step: &lt;projectDir&gt;/&lt;step&gt;.sh (.bat on Windows).
		/// </summary>
		private static string UserStepScript(string _stepName)
		{
			string projectDir = BuildEnv.HasVariable("projectDir") ? BuildEnv.GetVariable("projectDir") : Path.GetDirectoryName(BuildEnv.GetVariable("projectPath"));
			return Path.Combine(projectDir, _stepName + (OperatingSystem.IsWindows() ? ".bat" : ".sh"));
		}

		/// <summary>
		/// Runs the user's script for the step in the project folder, if there is one; a failing
		/// script stops the build.
		/// </summary>
		public static void RunUserCmdStep(string _stepName)
		{
			string script = UserStepScript(_stepName);
			if (File.Exists(script))
			{
				Console.WriteLine("Running " + script);
				if (OperatingSystem.IsWindows())
				{
					Command.ExecuteCommandSync("cmd.exe", "/c \"" + script + "\"", true, Path.GetDirectoryName(script));
				}
				else
				{
					Command.ExecuteCommandSync("/bin/bash", BashEscapeString(script), true, Path.GetDirectoryName(script));
				}
			}
		}

		/// <summary>
		/// Sends the user's script for the step to the remote folder and runs it there.
		/// </summary>
		public static void RunRemoteUserCmdStep(string _remoteBasePath, string _stepName)
		{
			string script = UserStepScript(_stepName);
			if (File.Exists(script))
			{
				string remoteScript = _remoteBasePath + "/" + Path.GetFileName(script);
				SSH.s_putty.pscp(script, remoteScript);
				SSH.s_putty.plink_script(remoteScript, true);
			}
		}

		public static void UnzipFolder(string _zipFile, string _destDir)
		{
			ExtractZipFile(_zipFile, _destDir);
		}

		/// <summary>
		/// Zips the folder's contents to _zipFile, replacing it.
		/// </summary>
		public static void ZipFolder(string _zipFile, string _srcDir)
		{
			MakeZipFile(_srcDir, _zipFile);
		}

		/// <summary>
		/// Extracts every entry, overwriting; Unix permission bits are kept.
		/// </summary>
		public static void ExtractZipFile(string _zipFile, string _destDir)
		{
			Directory.CreateDirectory(_destDir);
			ZipFile.ExtractToDirectory(_zipFile, _destDir, true);
		}

		/// <summary>
		/// Zips the folder's contents; files ending in _storeExtension are stored uncompressed.
		/// </summary>
		public static void MakeZipFile(string _srcDir, string _zipFile, string _storeExtension = "")
		{
			if (File.Exists(_zipFile))
			{
				File.Delete(_zipFile);
			}
			using (ZipArchive zip = ZipFile.Open(_zipFile, ZipArchiveMode.Create))
			{
				foreach (string file in Directory.GetFiles(_srcDir, "*", SearchOption.AllDirectories))
				{
					string name = Path.GetRelativePath(_srcDir, file).Replace('\\', '/');
					bool store = !string.IsNullOrEmpty(_storeExtension) && file.EndsWith(_storeExtension, StringComparison.OrdinalIgnoreCase);
					zip.CreateEntryFromFile(file, name, store ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
				}
			}
		}

		public static void DeleteFiles(string _dir, string _pattern = "*", bool _recursive = true)
		{
			if (!Directory.Exists(_dir)) return;
			foreach (string file in Directory.GetFiles(_dir, _pattern, _recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
			{
				File.Delete(file);
			}
		}

		public static void ForceDirectories(string _dir)
		{
			Directory.CreateDirectory(_dir);
		}

		/// <summary>
		/// Extracts game.yydebug from the zip into outputFolder and returns its path, or null when
		/// the zip has none.
		/// </summary>
		public static string ExtractYYDebugFile(string _zipFile)
		{
			string target = Path.Combine(BuildEnv.GetVariable("outputFolder"), "game.yydebug");
			if (!File.Exists(_zipFile)) return null;
			using (ZipArchive zip = ZipFile.OpenRead(_zipFile))
			{
				ZipArchiveEntry entry = zip.Entries.FirstOrDefault(e => e.Name == "game.yydebug");
				if (entry == null) return null;
				entry.ExtractToFile(target, true);
			}
			return target;
		}

		/// <summary>
		/// Tells the IDE that runs this program to attach its debugger to the game at
		/// _host:debuggerPort with the given .yydebug file. The file may not exist yet (PS4 hands
		/// it over before compiling), so it is not checked; the third argument of some callers
		/// changes nothing.
		/// </summary>
		public static void LaunchIDEDebugger(string _host, string _yydebugFile, bool _needFile = false)
		{
			string port = BuildEnv.HasVariable("debuggerPort") ? BuildEnv.GetVariable("debuggerPort") : "";
			Console.WriteLine("Launching debugger: " + _host + ":" + port + " \"" + _yydebugFile + "\"");
		}

		/// <summary>
		/// Replaces each ${key} in the file with its value from _vars. _expandMacros also
		/// expands the global macros; _removeUnknown drops placeholders that nothing replaced.
		/// </summary>
		public static void FileExpandEnvironmentVariables(string _file, YYDictionary<string, string> _vars, bool _expandMacros = false, bool _removeUnknown = false)
		{
			string text = File.ReadAllText(_file);
			foreach (var pair in _vars)
			{
				text = text.Replace("${" + pair.Key + "}", pair.Value);
			}
			if (_expandMacros)
			{
				text = BuildEnv.MacroExpand(text);
			}
			if (_removeUnknown)
			{
				text = Regex.Replace(text, @"\$\{[A-Za-z0-9_]+\}", "");
			}
			File.WriteAllText(_file, text);
		}

		public static string FileGetMD5(string _file)
		{
			using (FileStream stream = File.OpenRead(_file))
			{
				return Convert.ToHexString(MD5.HashData(stream)).ToLowerInvariant();
			}
		}

		/// <summary>
		/// Copies the folder's tree over _dst, leaving out _excludePath and what is under it.
		/// </summary>
		public static void CopyDirectory(string _src, string _dst, string _excludePath = null)
		{
			string exclude = string.IsNullOrEmpty(_excludePath) ? null : Path.GetFullPath(_excludePath);
			Directory.CreateDirectory(_dst);
			foreach (string file in Directory.GetFiles(_src))
			{
				if (exclude != null && Path.GetFullPath(file) == exclude) continue;
				File.Copy(file, Path.Combine(_dst, Path.GetFileName(file)), true);
			}
			foreach (string dir in Directory.GetDirectories(_src))
			{
				if (exclude != null && Path.GetFullPath(dir) == exclude) continue;
				CopyDirectory(dir, Path.Combine(_dst, Path.GetFileName(dir)), _excludePath);
			}
		}

		/// <summary>
		/// Copies the folder's tree, then expands ${key} from _vars in every text file copied.
		/// </summary>
		public static void CopyDirectoryExpand(string _src, string _dst, YYDictionary<string, string> _vars)
		{
			CopyDirectory(_src, _dst);
			foreach (string file in Directory.GetFiles(_dst, "*", SearchOption.AllDirectories))
			{
				if (!File.ReadAllBytes(file).Contains((byte)0))
				{
					FileExpandEnvironmentVariables(file, _vars);
				}
			}
		}

		/// <summary>
		/// Copies each entry of _src into _env as _prefix + key = the value's text.
		/// </summary>
		public static void AddDictionaryToEnv(YYDictionary<string, string> _env, YYDictionary<string, object> _src, string _prefix)
		{
			foreach (var pair in _src)
			{
				_env[_prefix + pair.Key] = Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Adds each option of the project's extensions as YYEXTOPT_&lt;extension&gt;_&lt;option&gt; = value.
		/// </summary>
		public static void AddExtensionDataToEnv(YYDictionary<string, string> _env)
		{
			List<string> lines = new List<string>();
			Program.GameOptions.ProcessExtensionOptions(ref lines);
			string extension = "";
			foreach (string line in lines)
			{
				int eq = line.IndexOf('=');
				if (line.StartsWith("[")) extension = line.Trim('[', ']');
				else _env["YYEXTOPT_" + extension + "_" + line.Substring(0, eq)] = line.Substring(eq + 1);
			}
		}

		/// <summary>
		/// Starts the runtime's web server on _folder and returns it once it listens. The port "0"
		/// lets the server choose; the port it listens on comes back in _actualPort. Loopback is
		/// always allowed besides _allowedIps (addresses or subnets joined with ';'). The server is
		/// stopped when this program ends.
		/// </summary>
		public static Process RunWebServer(string _folder, string _port, string _allowedIps, bool _enableDebugProxy, ref int _actualPort)
		{
			string server = Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "html5", OperatingSystem.IsWindows() ? "GMWebServer.exe" : "GMWebServer");
			string allowed = string.Join(";", new[] { IPAddress.Loopback.ToString(), IPAddress.IPv6Loopback.ToString(), _allowedIps }.Where(s => !string.IsNullOrEmpty(s)));
			string args = "-root " + BashEscapeString(_folder) + " -port " + BashEscapeString(_port) + " -allow " + BashEscapeString(allowed) + (_enableDebugProxy ? " -debugproxy" : "");
			int port = -1;
			ManualResetEventSlim listening = new ManualResetEventSlim();
			Process process = Command.ExecuteCommandASync(server, args, (line, isError) =>
			{
				Match match = Regex.Match(line ?? "", @"^Listening on port (\d+)");
				if (match.Success)
				{
					port = int.Parse(match.Groups[1].Value);
					listening.Set();
				}
				else if (line != null)
				{
					Console.WriteLine(line);
				}
			});
			Stopwatch started = Stopwatch.StartNew();
			while (!listening.Wait(100))
			{
				if (process.HasExited || started.Elapsed.TotalSeconds > Program.Timeout)
				{
					if (!process.HasExited) process.Kill(true);
					throw new Exception("GMWebServer.exe did not start successfully");
				}
			}
			AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
			{
				if (!process.HasExited) process.Kill(true);
				process.WaitForExit();
			};
			_actualPort = port;
			return process;
		}

		/// <summary>
		/// The path without surrounding blanks and trailing separators.
		/// </summary>
		public static string TrimDirectoryPath(string _path)
		{
			string path = _path.Trim();
			while (path.Length > 1 && (path.EndsWith("/") || path.EndsWith("\\")))
			{
				path = path.Substring(0, path.Length - 1);
			}
			return path;
		}

		/// <summary>
		/// Moves the file to _dst, making _dst's folder first and replacing a file there.
		/// </summary>
		public static void Move(string _src, string _dst)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_dst));
			File.Move(_src, _dst, true);
		}

		/// <summary>
		/// Copies the folder's tree (the files matching _filter, all when it is empty) over _dst,
		/// with each space in a file or folder name made '_'.
		/// </summary>
		public static void CopyDirectorySpaceToUnderbar(string _src, string _dst, string _filter)
		{
			foreach (string file in Directory.GetFiles(_src, string.IsNullOrEmpty(_filter) ? "*" : _filter, SearchOption.AllDirectories))
			{
				string target = Path.Combine(_dst, Path.GetRelativePath(_src, file).Replace(' ', '_'));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target, true);
			}
		}

		/// <summary>
		/// Copies only the files that end in _extension from the folder's tree to _dst.
		/// </summary>
		public static void CopyDirectoryOnlyExtension(string _src, string _dst, string _extension)
		{
			Directory.CreateDirectory(_dst);
			foreach (string file in Directory.GetFiles(_src, "*" + _extension))
			{
				File.Copy(file, Path.Combine(_dst, Path.GetFileName(file)), true);
			}
			foreach (string dir in Directory.GetDirectories(_src))
			{
				CopyDirectoryOnlyExtension(dir, Path.Combine(_dst, Path.GetFileName(dir)), _extension);
			}
		}

		public static bool IsDirectoryEmpty(string _dir)
		{
			return !Directory.EnumerateFileSystemEntries(_dir).Any();
		}

		/// <summary>
		/// The files in the folder that match the pattern, as one comma-separated list; "" when
		/// there are none.
		/// </summary>
		public static string GetFilesInDirectoryMatchingPatternAsString(string _dir, string _pattern)
		{
			return Directory.Exists(_dir) ? string.Join(",", Directory.GetFiles(_dir, _pattern).OrderBy(f => f)) : "";
		}

		/// <summary>
		/// Deletes the file, retrying for up to five seconds while another process still holds it.
		/// </summary>
		public static void WaitAndDeleteFile(string _file)
		{
			for (int i = 0; ; i++)
			{
				try
				{
					File.Delete(_file);
					return;
				}
				catch (IOException) when (i < 50)
				{
					Thread.Sleep(100);
				}
			}
		}
	}
}
