using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace Igor
{
	/// <summary>
	/// Runs outside programs. The argument string is split into words the way a POSIX shell
	/// splits them (single quotes, double quotes, backslash), with no expansion.
	/// </summary>
	static class Command
	{
		/// <summary>
		/// Runs the program, echoing its output; a non-zero exit throws when failOnError is set.
		/// </summary>
		public static int ExecuteCommandSync(string file, string args, bool failOnError = false, string workingDir = "", YYDictionary<string, string> env = null)
		{
			return Run(file, args, failOnError, workingDir, env, (line, isError) =>
			{
				if (isError) Console.Error.WriteLine(line); else Console.WriteLine(line);
			});
		}

		/// <summary>
		/// Appends the program's output to output; stderr too unless includeStdErr is false.
		/// </summary>
		public static int ExecuteCommandSyncGetOutput(string file, string args, StringBuilder output, bool failOnError = false, bool includeStdErr = true)
		{
			return Run(file, args, failOnError, "", null, (line, isError) =>
			{
				if (isError && !includeStdErr) return;
				lock (output) output.AppendLine(line);
			});
		}

		/// <summary>
		/// Runs the program and copies its output to the console live; returns the exit code.
		/// </summary>
		public static int ExecuteCommandSyncStream(string file, string args)
		{
			return ExecuteCommandSync(file, args);
		}

		/// <summary>
		/// Starts the program and returns at once. onLine gets each line with whether it came
		/// from stderr, and null when a stream ends.
		/// </summary>
		public static Process ExecuteCommandASync(string file, string args = "", Action<string, bool> onLine = null, string workingDir = "")
		{
			return Start(file, SplitArguments(args ?? ""), workingDir, null, onLine);
		}

		private static int Run(string file, string args, bool failOnError, string workingDir, YYDictionary<string, string> env, Action<string, bool> onLine)
		{
			Process process = Start(file, SplitArguments(args ?? ""), workingDir, env, (line, isError) =>
			{
				if (line != null) onLine(line, isError);
			});
			process.WaitForExit();
			int exitCode = process.ExitCode;
			process.Dispose();
			if (failOnError && exitCode != 0)
			{
				throw new Exception(string.Format("command '{0} {1}' failed with exit status {2}", file, args, exitCode));
			}
			return exitCode;
		}

		/// <summary>
		/// Starts the program with the given words as its arguments, its output going to onLine.
		/// </summary>
		internal static Process Start(string file, IEnumerable<string> args, string workingDir, YYDictionary<string, string> env, Action<string, bool> onLine)
		{
			ProcessStartInfo info = new ProcessStartInfo(file);
			foreach (string arg in args)
			{
				info.ArgumentList.Add(arg);
			}
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			if (!string.IsNullOrEmpty(workingDir))
			{
				info.WorkingDirectory = workingDir;
			}
			if (env != null)
			{
				foreach (var pair in env)
				{
					info.Environment[pair.Key] = pair.Value;
				}
			}
			Process process = new Process { StartInfo = info, EnableRaisingEvents = true };
			process.OutputDataReceived += (sender, e) => onLine?.Invoke(e.Data, false);
			process.ErrorDataReceived += (sender, e) => onLine?.Invoke(e.Data, true);
			process.Start();
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			return process;
		}

		/// <summary>
		/// Splits a command line into words: 'x' is literal, "x" keeps its text with \" \\ \$ \`
		/// unescaped, and a backslash outside quotes takes the next character as it is.
		/// </summary>
		public static List<string> SplitArguments(string args)
		{
			List<string> words = new List<string>();
			StringBuilder word = new StringBuilder();
			bool inWord = false;
			for (int i = 0; i < args.Length; i++)
			{
				char c = args[i];
				if (char.IsWhiteSpace(c))
				{
					if (inWord) words.Add(word.ToString());
					word.Clear();
					inWord = false;
					continue;
				}
				inWord = true;
				if (c == '\'')
				{
					int end = args.IndexOf('\'', i + 1);
					if (end < 0) end = args.Length;
					word.Append(args, i + 1, end - i - 1);
					i = end;
				}
				else if (c == '"')
				{
					for (i++; i < args.Length && args[i] != '"'; i++)
					{
						if (args[i] == '\\' && i + 1 < args.Length && "\"\\$`".IndexOf(args[i + 1]) >= 0) i++;
						word.Append(args[i]);
					}
				}
				else if (c == '\\' && i + 1 < args.Length)
				{
					word.Append(args[++i]);
				}
				else
				{
					word.Append(c);
				}
			}
			if (inWord) words.Add(word.ToString());
			return words;
		}
	}
}
