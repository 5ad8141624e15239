/*
 * Copies files to and from a remote host by running the PuTTY pscp and plink tools under the
 * working folder's bin/putty directory. Each argument is wrapped by QuoteArgument, so passwords
 * and paths with spaces or quotes reach the tools intact. An upload is followed by a remote md5
 * check.
 */
using System;
using System.IO;
using System.Text;

namespace Igor
{
	internal class Remote
	{
		public static int pscp_to_host(string workingFolder, string username, string password, string hostname, string inputfile, string outputfile)
		{
			string md5 = Utils.FileGetMD5(inputfile);
			// With -batch, pscp does not wait for interactive input, so a prompt fails the call
			// instead of blocking it.
			int ret = Command.ExecuteCommandSync(Path.Combine(workingFolder, "bin", "putty", "pscp"), "-batch -q -pw " + QuoteArgument(password) + " " + QuoteArgument(inputfile) + " " + QuoteArgument(username + "@" + hostname + ":" + outputfile), false);
			StringBuilder returnedMD5 = new StringBuilder();
			// The remote path is single-quoted for the remote shell, and the whole command is then
			// quoted again for the local command line; cut keeps the text after '=' in md5's
			// output.
			Command.ExecuteCommandSyncGetOutput(Path.Combine(workingFolder, "bin", "putty", "plink"), "-batch -pw " + QuoteArgument(password) + " " + QuoteArgument(username + "@" + hostname) + " " + QuoteArgument(" md5 " + QuoteRemoteShell(outputfile) + " | cut -d'=' -f2 ") + " ", returnedMD5);
			if (returnedMD5.ToString().Trim() != md5)
			{
				// A mismatch is only printed, and the returned value is still pscp's.
				Console.WriteLine("md5 mismatch! {0} != {1}", returnedMD5.ToString(), md5);
			}
			return ret;
		}

		public static int pscp_from_host(string workingFolder, string username, string password, string hostname, string inputfile, string outputfile)
		{
			return Command.ExecuteCommandSync(Path.Combine(workingFolder, "bin", "putty", "pscp"), "-batch -q -pw " + QuoteArgument(password) + " " + QuoteArgument(username + "@" + hostname + ":" + inputfile) + " " + QuoteArgument(outputfile), false);
		}

		private static string QuoteArgument(string value)
		{
			// Follows Windows argument rules: backslashes are held back until the next character
			// decides how many to emit.
			StringBuilder sb = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in value ?? string.Empty)
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}
				if (c == '"')
					sb.Append('\\', backslashes * 2 + 1);
				else
					sb.Append('\\', backslashes);
				backslashes = 0;
				sb.Append(c);
			}
			// Trailing backslashes are doubled so they don't escape the closing quote: C:\dir\
			// becomes "C:\dir\\".
			sb.Append('\\', backslashes * 2);
			sb.Append('"');
			return sb.ToString();
		}

		private static string QuoteRemoteShell(string value)
		{
			// Each ' closes the quoted span, adds an escaped quote and reopens the span, so it's
			// becomes 'it'\''s'.
			return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
		}

	}
}
