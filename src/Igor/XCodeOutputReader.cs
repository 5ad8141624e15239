using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Igor
{
	/// <summary>
	/// Passes on the output of an xcodebuild command run with plink_run_async and fails when the
	/// build does.
	/// </summary>
	class XCodeOutputReader
	{
		private readonly StreamReader m_reader;
		private readonly ISSHAsyncResult m_asyncResult;

		public XCodeOutputReader(StreamReader _reader, ISSHAsyncResult _asyncResult)
		{
			m_reader = _reader;
			m_asyncResult = _asyncResult;
		}

		/// <summary>
		/// Writes the output to _writer until the command has ended; throws with xcodebuild's error
		/// lines when it exits non-zero or reports a FAILED step.
		/// </summary>
		public void Process(TextWriter _writer)
		{
			if (m_asyncResult == null || m_reader == null)
			{
				throw new Exception(Program.IDEErrorString + "xcodebuild could not be started on the Mac");
			}
			StringBuilder errors = new StringBuilder();
			string partial = "";
			bool failed = false;
			bool done = false;
			while (!done)
			{
				done = m_asyncResult.IsCompleted;
				string chunk = m_reader.ReadToEnd();
				if (chunk.Length == 0)
				{
					if (!done) Thread.Sleep(100);
					continue;
				}
				_writer.Write(chunk);
				string[] lines = (partial + chunk).Split('\n');
				partial = lines[lines.Length - 1];
				for (int i = 0; i < lines.Length - 1; i++)
				{
					string line = lines[i].TrimEnd('\r');
					if (line.Contains("error:") || line.Contains(" FAILED **"))
					{
						errors.AppendLine(line);
						failed |= line.Contains(" FAILED **");
					}
				}
			}
			if (failed || m_asyncResult.ExitCode != 0)
			{
				throw new Exception(Program.IDEErrorString + "xcodebuild failed (exit code " + m_asyncResult.ExitCode + ")\n" + errors);
			}
		}
	}
}
