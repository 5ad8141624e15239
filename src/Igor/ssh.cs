/*
 * Runs shell commands and copies files either on this machine or on a remote host over SSH, behind
 * the abstract SSH type whose static s_putty instance the code calls back into. LocalSSH wraps
 * each command in /bin/bash -c with single-quote escaping and copies with cp, rsync or File.Copy.
 * RealSSH uses Renci.SshNet clients that are connected only while a reference count is above zero.
 * Its Connect must run before any command: it stores the credentials, has SetupPPK make sure a key
 * pair exists locally and its public half is in the remote authorized_keys, then loads the OpenSSH
 * private key and records the home folder from pwd. Async runs return an ISSHAsyncResult plus a
 * reader, and on the remote side MergedReadStream interleaves stdout and stderr into that reader.
 */
namespace Igor {
  using System;
  using System.Text;
  using System.IO;
  using System.Diagnostics;
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading;
  using System.Threading.Tasks;
  using Renci.SshNet;

  /// <summary>
  /// Runs everything on this machine, so host, user and password are never used; commands go to
  /// /bin/bash -c inside single quotes and copies are plain file operations.
  /// </summary>
  internal class LocalSSH : SSH {
    public override void CacheKey(String _host, String _user, String _pass) {
    }

    /// <summary>
    /// The arguments are ignored; homedir is set from the trimmed output of pwd run through
    /// s_putty.
    /// </summary>
    public override void Connect(String _username, String _hostname, String _password) {
      StringBuilder homedirString = new StringBuilder();
      s_putty.plink_get_output("pwd", homedirString, true);
      homedir = homedirString.ToString().Trim();
    }

    /// <summary>
    /// Puts a backslash before each double quote, so a"b becomes a\"b, and passes every other
    /// character through; the result is built by concatenating one character at a time.
    /// </summary>
    public static string EscapeQuotes(string _toescape) {
      string result = "";
      for (int i = 0; i < _toescape.Length; i++) {
        if (_toescape[i] == '"') {
          result += "\\" + _toescape[i];
        } else {
          result += _toescape[i];
        }
      }
      return result;
    }

    /// <summary>
    /// Makes text usable inside a single-quoted bash string: each ' becomes '\'' which closes the
    /// quote, adds an escaped quote and reopens it. Example: it's becomes it'\''s, so bash -c 'cd ~
    /// &amp;&amp; echo it'\''s' runs echo it's.
    /// </summary>
    public static string EscapeSingleQuotes(string _toescape) {
      string result = "";
      for (int i = 0; i < _toescape.Length; i++) {
        if (_toescape[i] == '\'') {
          result += @"'\''";
        } else {
          result += _toescape[i];
        }
      }
      return result;
    }



    /// <summary>
    /// The whole command is quoted once for bash -c, so pipes and &amp;&amp; inside it still work,
    /// and it runs after cd ~; fail_on_error is passed straight to Command.
    /// </summary>
    public override int plink(String command, bool fail_on_error = true) {
      return Command.ExecuteCommandSync("/bin/bash", "-c 'cd ~ && " + EscapeSingleQuotes(command) + "'", fail_on_error);
    }

    public override int plink_get_output(String command, StringBuilder result, bool fail_on_error = true) {
      return Command.ExecuteCommandSyncGetOutput("/bin/bash", "-c 'cd ~ && " + EscapeSingleQuotes(command) + "'", result, fail_on_error);
    }

    /// <summary>
    /// script is a local path; it is escaped for bash by Utils.BashEscapeString, then single-quote
    /// escaped for the outer -c quoting, made executable for the owner and run with ~ as working
    /// folder. Only the result of the run is returned, not the chmod's.
    /// </summary>
    public override int plink_script(String script, bool fail_on_error = true) {
      string override_script = EscapeSingleQuotes(Utils.BashEscapeString(script));
      Command.ExecuteCommandSync("/bin/bash", "-c 'chmod u+x " + override_script + "'", fail_on_error);
      return Command.ExecuteCommandSync("/bin/bash", "-c 'cd ~ && "+ override_script + "'", fail_on_error);
    }

    /// <summary>
    /// Same two steps as plink_script, with the run's output appended to result.
    /// </summary>
    public override int plink_script_get_output(string script, StringBuilder result, bool fail_on_error = true) {
      string override_script = EscapeSingleQuotes(Utils.BashEscapeString(script));
      Command.ExecuteCommandSync("/bin/bash", "-c 'chmod u+x " + override_script + "'", fail_on_error);
      return Command.ExecuteCommandSyncGetOutput("/bin/bash", "-c 'cd ~ && " + override_script + "'", result, fail_on_error);
    }

    /// <summary>
    /// Starts bash without waiting and hands back a reader over a MemoryStream that the output
    /// callback fills while the caller reads from it.
    /// </summary>
    public override ISSHAsyncResult plink_run_async(string command, out StreamReader _stream) {
      string home_str = "";
      // The cd ~ prefix is added only on Mac here, while plink and plink_get_output always add it.
      if (Program.s_runningOnMac) {
        home_str = "cd ~ && ";
      }

      ManualResetEvent exit_event = new ManualResetEvent(false);

      MemoryStream ms = new MemoryStream();
      // The synchronized wrapper reads under the same lock on ms that the writes below take.
      _stream = new StreamReader(Stream.Synchronized(ms));
      // End of the data written so far; only read or changed under the lock on ms.
      long writePosition = 0L;

      StringBuilder sb = new StringBuilder();
      // Each callback's text is written followed by \r\n, so a null _output still gives the reader
      // an empty line; the _bError flag is not looked at, so stdout and stderr end up in the same
      // reader.
      Process result = Command.ExecuteCommandASync("/bin/bash", "-c '" + home_str + EscapeSingleQuotes(command) + "'", (_output, _bError) => {
        // stdout and stderr call back on their own threads, so sb is shared under the lock too.
        lock (ms) {
          sb.Clear();

          if (_output != null) { sb.Append(_output); }
          sb.Append("\r\n");

          byte[] outBuffer = Encoding.UTF8.GetBytes(sb.ToString());
          // Writes go at writePosition while ms.Position belongs to the reader. Example: 10 bytes
          // written and 4 read leaves Position 4; writing ok\r\n seeks to 10, writes 4 bytes, sets
          // writePosition to 14 and puts Position back to 4.
          long readPosition = ms.Position;
          ms.Position = writePosition;
          ms.Write(outBuffer, 0, outBuffer.Length);
          writePosition = ms.Position;
          ms.Position = readPosition;
        }
      }, "");

      // Signals the wait handle handed to LocalProcessResult once the process ends.
      result.Exited += (object sender, EventArgs args) => {
        exit_event.Set();
      };

      return new LocalProcessResult(result, exit_event);
    }

    /// <summary>
    /// File.GetAttributes throws if local does not exist. A recursive copy of a folder goes through
    /// rsync -ap using the absolute path of local; any other case uses cp, with -r when recursive.
    /// fail_on_error is always true.
    /// </summary>
    public override int pscp(String local, String remote, bool recursive = false) {
      FileAttributes fileAttributes = File.GetAttributes(local);
      if (recursive && (fileAttributes & FileAttributes.Directory) == FileAttributes.Directory) {
        // rsync acts differently based on whether src ends with a slash, for some horrifying reason
        string src = Path.GetFullPath(local);
        string dest = remote;
        return Command.ExecuteCommandSync("rsync", $"-ap \"{src}\" \"{dest}\"", true);
      } else {
        return Command.ExecuteCommandSync("cp", (recursive ? "-r" : "") + $" \"{local}\" \"{remote}\"", true); 
      }
    }

    /// <summary>
    /// Both paths are on this machine; local is overwritten and 1 is returned after the copy.
    /// </summary>
    public override int pscp_from(String remote, String local) {
      File.Copy(remote, local, true);
      return (1);
    }

    /// <summary>
    /// workingFolder is ignored; the copy overwrites outputfile.
    /// </summary>
    public override int pscp_from_host(string workingFolder, string inputfile, string outputfile) {
      File.Copy(inputfile, outputfile, true);
      return (1);
    }

    /// <summary>
    /// workingFolder is ignored; the copy overwrites outputfile.
    /// </summary>
    public override int pscp_to_host(string workingFolder, string inputfile, string outputfile) {
      File.Copy(inputfile, outputfile, true);
      return (1);
    }

  }

  /// <summary>
  /// IAsyncResult plus the exit code of the command once it has finished; reading
  /// CompletedSynchronously always throws NotImplementedException.
  /// </summary>
  internal abstract class ISSHAsyncResult : IAsyncResult {
    public abstract bool IsCompleted { get; }
    public abstract WaitHandle AsyncWaitHandle { get; }
    public abstract object AsyncState { get; }
    public bool CompletedSynchronously => throw new NotImplementedException();
    public abstract int ExitCode { get; }
  }

  /// <summary>
  /// Answers from the Process: IsCompleted is HasExited, AsyncState is the Process itself, and
  /// ExitCode reads Process.ExitCode, which throws until the process has exited.
  /// </summary>
  internal class LocalProcessResult : ISSHAsyncResult {
    private Process m_proc;
    private WaitHandle m_waitHandle;
    public LocalProcessResult(Process _proc, WaitHandle _waitHandle) {
      this.m_proc = _proc;
      this.m_waitHandle = _waitHandle;
    }
    public override WaitHandle AsyncWaitHandle {
      get {
        return m_waitHandle;
      }
    }
    public override bool IsCompleted {
      get {
        return m_proc.HasExited;
      }
    }
    public override object AsyncState {
      get {
        return m_proc;
      }
    }
    public override int ExitCode { 
      get {
        return m_proc.ExitCode;
      }
    }
  }


  /// <summary>
  /// Wraps an SshCommand and the IAsyncResult from its BeginExecute; ExitCode reads ExitStatus,
  /// which is only meaningful once the command has completed, and AsyncState always throws.
  /// </summary>
  internal class RealSSHResult : ISSHAsyncResult {
    SshCommand ssh_command;
    IAsyncResult ssh_result;
    public RealSSHResult(SshCommand _ssh_command, IAsyncResult _ssh_result) {
      ssh_command = _ssh_command;
      ssh_result = _ssh_result;
    }
    public override WaitHandle AsyncWaitHandle {
      get {
        return ssh_result.AsyncWaitHandle;
      }
    }
    public override bool IsCompleted {
      get {
        return ssh_result.IsCompleted;
      }
    }
    public override object AsyncState {
      get {
        throw new System.NotImplementedException();
      }
    }
    public override int ExitCode { 
      get {
        return ssh_command.ExitStatus;
      }
    }
  }

  /// <summary>
  /// Runs commands over one shared SshClient session and copies files with a separate ScpClient,
  /// both set up by Connect.
  /// </summary>
  internal class RealSSH : SSH {
    SshClient m_client;
    /// <summary>
    /// Number of callers currently holding the session; the client connects when it goes from 0 to
    /// 1 and disconnects when it goes from 1 to 0.
    /// </summary>
    int m_client_connectCount;
    ScpClient m_scpClient;
    /// <summary>
    /// These are static, so every instance shares them; the static CheckHostKey handler reads
    /// hostname from here.
    /// </summary>
    static string password = "";
    static string username = "";
    static string hostname = "";

    /// <summary>
    /// The post-increment compares the old count, so only the first caller connects. If Connect
    /// throws, the count has already been raised, which the finally blocks in callers undo by
    /// releasing.
    /// </summary>
    void ClientAcquireConnection() {
      lock (this) {
        if (m_client_connectCount++ == 0) {
          m_client.Connect();
        }
      }
    }
    /// <summary>
    /// Throws on a release with no matching acquire; the last release disconnects the session.
    /// </summary>
    void ClientReleaseConnection() {
      lock (this) {
        if (m_client_connectCount == 0) {
          throw new System.InvalidOperationException("Mismatched call to Igor.RealSSH.ClientReleaseConnection()");
        }
        m_client_connectCount--;
        if (m_client_connectCount == 0) {
          m_client.Disconnect();
        }
      }
    }

    /// <summary>
    /// Trusts a host's key on first use: it is added to known_hosts in the user's folder, and a
    /// later connection to that host that shows another key is refused.
    /// </summary>
    static void CheckHostKey(object _sender, Renci.SshNet.Common.HostKeyEventArgs _e) {
      string known_hosts = Path.Combine(BuildEnv.GetVariable("userDir"), "known_hosts");
      string entry = hostname + " " + _e.HostKeyName + " " + Convert.ToBase64String(_e.HostKey);
      // Entries have the form host keytype base64, and lines are matched only on the host prefix,
      // so just the first entry for a host is compared.
      string known = (File.Exists(known_hosts) ? File.ReadAllLines(known_hosts) : new string[0]).FirstOrDefault(l => l.StartsWith(hostname + " "));
      if (known == null) {
        File.AppendAllText(known_hosts, entry + "\n");
      } else if (known != entry) {
        Console.WriteLine(Program.IDEErrorString + "The host key of {0} differs from the one in {1}; refusing to connect", hostname, known_hosts);
      }
      // A key seen for the first time is recorded and trusted; one that differs from the stored
      // entry is refused, which makes the connection fail.
      _e.CanTrust = known == null || known == entry;
    }

    /// <summary>
    /// Only makes sure ~/.ssh exists on the remote, through s_putty; SetupPPK calls this before it
    /// reads or writes authorized_keys there.
    /// </summary>
    public override void CacheKey(String _host, String _user, String _pass) {
      s_putty.plink("mkdir -p ~/.ssh", true);
    }
    /// <summary>
    /// The first pair of clients logs in by keyboard-interactive or password auth and is in place
    /// while SetupPPK runs; once the key loads, both are replaced by clients that log in with it.
    /// </summary>
    public override void Connect(String _username, String _hostname, String _password) {
      username = _username;
      hostname = _hostname;
      password = _password;

      var kbAuth = new KeyboardInteractiveAuthenticationMethod(username);
      // Answers every prompt whose text contains Password:, in any case, with the stored password;
      // other prompts are left without a response.
      kbAuth.AuthenticationPrompt += new EventHandler<Renci.SshNet.Common.AuthenticationPromptEventArgs>((_sender, _e) => {
	foreach (var prompt in _e.Prompts) {
	  if (prompt.Request.IndexOf("Password:", StringComparison.InvariantCultureIgnoreCase) != -1) {
	    prompt.Response = password;
	  }
	}
      });

      var passwordAuth = new PasswordAuthenticationMethod(username, password);
      var connInfo = new ConnectionInfo(hostname, username, new AuthenticationMethod[] { kbAuth, passwordAuth });
      m_client = new SshClient(connInfo);
      m_scpClient = new ScpClient(connInfo);
      m_client.HostKeyReceived += CheckHostKey;
      m_scpClient.HostKeyReceived += CheckHostKey;

      // SetupPPK sets ssh_key_path, which the loop below opens.
      SetupPPK(hostname, username, password);
      IPrivateKeySource key = null;
      int attemptIdx = 0;
      // On the first NotSupportedException from PrivateKeyFile, the OpenSSH key, the .ppk and on
      // Mac or Linux the .pub are deleted and SetupPPK runs again to make new ones; a second
      // failure prints an error and exits. Other exceptions are not caught here.
      while (key == null) {
      try {
          key = new PrivateKeyFile(ssh_key_path);
        } catch (NotSupportedException) {
          if (attemptIdx == 0) {
            // Cannot open existing key, delete it and try regenerating
            File.Delete(ssh_key_path);
            File.Delete(Path.Combine(BuildEnv.GetVariable("userDir"), "evdaren.ppk"));
            if (Program.s_runningOnMac || Program.s_runningOnLinux) {
              File.Delete(Path.Combine(BuildEnv.GetVariable("userDir"), "evdaren.ppk.pub"));
            }
            SetupPPK(hostname,username,password);
            key = null;
          } else {
            Console.WriteLine(Program.IDEErrorString + "Unable to load the private key from {0}", ssh_key_path);
            Program.Exit(-1);
          }
          ++attemptIdx;
        }
      }
      // These are new client objects, so the host key check has to be attached to them again.
      m_client = new SshClient(hostname, username, key);
      m_scpClient = new ScpClient(hostname, username, key);
      m_client.HostKeyReceived += CheckHostKey;
      m_scpClient.HostKeyReceived += CheckHostKey;

      StringBuilder homedirString = new StringBuilder();
      s_putty.plink_get_output("pwd", homedirString, true);
      homedir = homedirString.ToString().Trim();
    }



    /// <summary>
    /// Prints the command, runs it on the shared session and returns its exit status. A non-zero
    /// status with fail_on_error is thrown, then caught below like a connection error, printed as a
    /// warning and turned into -1. The finally releases the session on every path.
    /// </summary>
    public override int plink(String command, bool fail_on_error=true) {
      int iResult = -1;
      try {
	ClientAcquireConnection();
	Console.Out.WriteLine(command);
	var result = m_client.RunCommand(command);
	if (fail_on_error && result.ExitStatus != 0) {
	  throw new Exception(string.Format("ssh command '{0}' failed.\r{1}", command, result.Error));
	}
	iResult = result.ExitStatus;
      } catch (Exception e) {
	Console.WriteLine("WARNING: Unable to connect to remote client: " + e.Message);
      } finally {
	ClientReleaseConnection();
      }
      return iResult;
    }

    /// <summary>
    /// The session acquired here is released by the BeginExecute callback when the command ends,
    /// not on return, so it stays open while the command runs. If starting fails, it is released at
    /// once and both the result and _stream are null.
    /// </summary>
    public override ISSHAsyncResult plink_run_async(string command, out StreamReader _stream) {
      RealSSHResult result = null;
      _stream = null;
      try {
        ClientAcquireConnection();
        Console.Out.WriteLine(command);
        SshCommand cmd = m_client.CreateCommand(command);
        result = new RealSSHResult(cmd, cmd.BeginExecute((IAsyncResult => {
            ClientReleaseConnection();
        })));
        var mergedStream = new RealSSH.MergedReadStream(new List<Stream> { cmd.OutputStream, cmd.ExtendedOutputStream });
        _stream = new StreamReader(mergedStream);
      } catch (Exception e) {
            Console.WriteLine("WARNING: Unable to connect to remote client:{0}", e.ToString());
            ClientReleaseConnection();
      }

      return result;
    }

    /// <summary>
    /// Appends stdout, and stderr only when stdout is empty or whitespace and stderr is not.
    /// fail_on_error is not checked: the exit status is returned, or -1 if the run threw.
    /// </summary>
    public override int plink_get_output(String command, StringBuilder result, bool fail_on_error=true) {
      int iResult = -1;
      try {
	ClientAcquireConnection();
	Console.Out.WriteLine(command);
	var cmd = m_client.RunCommand(command);
	result.Append(cmd.Result);
	if (String.IsNullOrWhiteSpace(cmd.Result) && !String.IsNullOrWhiteSpace(cmd.Error)) {
	  result.Append(cmd.Error);
	}
	iResult= cmd.ExitStatus;
      } catch (Exception e) {
	Console.WriteLine("WARNING: Unable to connect to remote client: " + e.Message);
      } finally {
	ClientReleaseConnection();
      }

      return iResult;
    }

    /// <summary>
    /// Uploads the local script to a hidden file in homedir named after it (build.sh becomes
    /// homedir/.build.sh), makes it executable, runs it and removes it. homedir must already be set
    /// by Connect; a failed rm only prints a warning because plink catches it.
    /// </summary>
    public override int plink_script(String command, bool fail_on_error = true) {
      string remote_path = homedir + "/." + Path.GetFileName(command);
      pscp(command, remote_path);
      plink("chmod u+x " + remote_path, fail_on_error);
      int result = plink(remote_path, fail_on_error);
      plink("rm " + remote_path);
      return result;
    }

    public override int plink_script_get_output(String command, StringBuilder result, bool fail_on_error = true) {
      string remote_path = homedir + "/." + Path.GetFileName(command);
      pscp(command, remote_path);
      plink("chmod u+x " + remote_path, fail_on_error);
      int res = plink_get_output(remote_path, result, fail_on_error);
      plink("rm " + remote_path);
      return res;
    }

    /// <summary>
    /// For a recursive copy of a folder path with no trailing separator, remote is created by mkdir
    /// -p and the target becomes remote/&lt;folder name&gt;, so src sent to /tmp/x goes to
    /// /tmp/x/src; with a trailing separator, the target stays remote. The SCP client connects
    /// around each upload, outside the reference count, and errors surface as exceptions.
    /// </summary>
    public override int pscp(String local, String remote, bool recursive = false) {
      Console.Out.WriteLine("pscp " + local + " " + remote);
      if (recursive) {
        DirectoryInfo directoryinfo = new DirectoryInfo(local);
        if (!local.EndsWith(Path.DirectorySeparatorChar.ToString()) && !local.EndsWith(Path.AltDirectorySeparatorChar.ToString())) {
          plink("mkdir -p " + remote);
          remote += '/';
          remote += directoryinfo.Name;
        }
        m_scpClient.Connect();
        try {
          m_scpClient.Upload(directoryinfo, remote);
        } finally {
          m_scpClient.Disconnect();
        }
      } else {
        m_scpClient.Connect();
        try {
          m_scpClient.Upload(new FileInfo(local), remote);
        } finally {
          m_scpClient.Disconnect();
        }
      }
      return 0;
    }

    /// <summary>
    /// The SCP client connects first; FileInfo.Delete does nothing when the local file is missing,
    /// so a first download also works.
    /// </summary>
    public override int pscp_from(string remote, string local) {
      m_scpClient.Connect();
      Console.Out.WriteLine("pscp " + remote+ " " + local);
      FileInfo local_info = new FileInfo(local);
      // The download writes over an existing file without shortening it.
      local_info.Delete();
      try {
        m_scpClient.Download(remote, local_info);
      } finally {
        m_scpClient.Disconnect();
      }
      return 0;
    }

    /// <summary>
    /// workingFolder is ignored; this is pscp_from with the same paths.
    /// </summary>
    public override int pscp_from_host(string workingFolder, string inputfile, string outputfile) {
      return pscp_from(inputfile, outputfile);
    }

    /// <summary>
    /// workingFolder is ignored; this is a non-recursive pscp.
    /// </summary>
    public override int pscp_to_host(string workingFolder, string inputfile, string outputfile) {
      return pscp(inputfile, outputfile);
    }

    /// <summary>
    /// Read-only stream interleaving several sources: each source has its own buffer and at most
    /// one outstanding ReadAsync, and Read returns whatever buffered bytes are ready, in list
    /// order, blocking only when there are none. Length, Position, Seek, SetLength, Write and Flush
    /// all throw.
    /// </summary>
    private class MergedReadStream : Stream {
      private List<BufferedStream> streams;

      public MergedReadStream(List<Stream> streams) {
        this.streams = new List<BufferedStream>();
        foreach (Stream s in streams) {
          this.streams.Add(new BufferedStream(s));
        }
      }

      public override bool CanRead => true;
      public override bool CanSeek => false;
      public override bool CanWrite => false;
      public override long Length => throw new System.NotImplementedException();
      public override long Position { 
        get => throw new System.NotImplementedException(); 
        set => throw new System.NotImplementedException(); 
      }

      public override void Flush() {
        throw new System.NotImplementedException();
      }

      /// <summary>
      /// Though declared async void and never awaited, it runs to the end before returning, since
      /// each await is on a task WaitAny has just reported done. The first wait uses the given
      /// timeout and later ones use zero: with -1 ms it blocks until one read finishes, then
      /// collects any others already finished. Each finished count becomes read_buffer_used, and
      /// both arrays are shifted left together so their indexes stay paired.
      /// </summary>
      private async void WaitForReadTasks(TimeSpan timeout) {
        int taskCount = streams.Count((s) => { return s.read_task != null; });
        Task<int>[] tasks = new Task<int>[taskCount];
        BufferedStream[] tasks_to_stream = new BufferedStream[taskCount];
        int taskIdx = 0;
        foreach (BufferedStream f in streams) {
          if (f.read_task != null) {
            tasks[taskIdx] = f.read_task;
            tasks_to_stream[taskIdx] = f;
            taskIdx += 1;
          }
        }

        while (tasks.Length > 0) {
          var completed_task_idx = Task.WaitAny(tasks, timeout);
          if (completed_task_idx < 0) { // No tasks completed in the specified timeout
            break;
          }
          timeout = TimeSpan.Zero;
          var stream = tasks_to_stream[completed_task_idx];
          stream.read_buffer_used = await stream.read_task;
          stream.read_task = null;
          Array.Copy(tasks, completed_task_idx + 1, tasks, completed_task_idx, tasks.Length - completed_task_idx - 1);
          Array.Resize(ref tasks, tasks.Length - 1); 
          Array.Copy(tasks_to_stream, completed_task_idx + 1, tasks_to_stream, completed_task_idx, tasks_to_stream.Length - completed_task_idx - 1);
          Array.Resize(ref tasks_to_stream, tasks_to_stream.Length - 1);
        }
      }

      /// <summary>
      /// Copies from each buffer in list order until count is filled, then moves that buffer's
      /// remainder to its front. Example: count 10, with 6 bytes from stdout and 8 from stderr,
      /// takes all 6, then 4 from stderr, leaving 4 at its front. Returns 0 when every buffer is
      /// empty.
      /// </summary>
      private int ReadFromBuffers(byte[] buffer, int offset, int count) {
        int totalRead= 0;

        foreach (BufferedStream f in streams) {
          if (count > 0 && f.read_buffer_used > 0) {
            int readCount = Math.Min(f.read_buffer_used, count);
            Array.Copy(f.read_buffer, 0, buffer, offset, readCount);
            offset += readCount;
            count -= readCount;
            int newUsed = f.read_buffer_used - readCount;
            Array.Copy(f.read_buffer, readCount, f.read_buffer, 0, newUsed);
            f.read_buffer_used = newUsed;
            totalRead += readCount;      
          }
        }
        return totalRead;
      }

      /// <summary>
      /// Reads that have already finished are collected first, and any buffered bytes are returned
      /// without blocking.
      /// </summary>
      public override int Read(byte[] buffer, int offset, int count) {
        WaitForReadTasks(TimeSpan.Zero);

        int totalRead = ReadFromBuffers(buffer, offset, count);
        if (totalRead > 0) { return totalRead; } // If we read any bytes then we're done!

        // Otherwise wait until we do have something to read, if necessary starting reads
        var issued = new List<BufferedStream>();
        // Only a source with no pending read and an empty buffer gets a new ReadAsync of count
        // bytes, with its buffer grown to at least count; a pending read keeps its buffer.
        foreach (BufferedStream f in streams) {
          if (f.read_task == null && f.read_buffer_used == 0) {
            if (f.read_buffer == null) {
              f.read_buffer = new byte[count];
            } else if (f.read_buffer.Length < count) {
              Array.Resize(ref f.read_buffer, count);
            }
            f.read_length = count;
            f.read_task = f.source.ReadAsync(f.read_buffer, 0, count);
            issued.Add(f);
          }
        }
        WaitForReadTasks(TimeSpan.FromMilliseconds(-1)); // Wait until one of the tasks we just issued has completed.
        // A source with nothing to give completes at once with 0 bytes; a read just issued to the other gets a moment
        // too, or the last output of a finished command stays behind in it.
        if (issued.Any(f => f.read_task != null) && streams.All(f => f.read_buffer_used == 0)) WaitForReadTasks(TimeSpan.FromMilliseconds(100));

        // Can still return 0, which a StreamReader treats as end of stream, for instance once
        // every source has returned 0 bytes.
        return ReadFromBuffers(buffer, offset, count);
      }

      public override long Seek(long offset, SeekOrigin origin) {
        throw new System.NotImplementedException();
      }

      public override void SetLength(long value) {
        throw new System.NotImplementedException();
      }

      public override void Write(byte[] buffer, int offset, int count) {
        throw new System.NotImplementedException();
      }

      /// <summary>
      /// Per-source state: read_buffer holds read_buffer_used bytes from its front, and read_task
      /// is the one pending ReadAsync into read_buffer. This nested type, not
      /// System.IO.BufferedStream, is what the list holds.
      /// </summary>
      private class BufferedStream {
        public Stream source;
        public byte[] read_buffer;
        public int read_buffer_used;
        public Task<int> read_task;
        public int read_length;

        public BufferedStream(Stream source) {
          this.source = source;
          read_buffer = null;
          read_buffer_used = 0;
          read_task = null;
        }
      }
    }
  }

  /// <summary>
  /// Shared contract for local and remote hosts; s_putty is the instance in use, through which
  /// SetupPPK and the Connect methods run commands. Every command and copy returns an int status.
  /// </summary>
  internal abstract class SSH {
    public static SSH s_putty;
    public abstract void Connect(string _username, string _hostname, string _password);

    /// <summary>
    /// Home folder from pwd, set by Connect; RealSSH builds its uploaded script paths on it.
    /// </summary>
    public string homedir = "";

    public abstract void CacheKey(string _host, string _user, string _pass);
    public abstract int plink(string command, bool fail_on_error = true);
    public abstract int plink_script(string command, bool fail_on_error = true);
    public abstract int plink_script_get_output(string command, StringBuilder result, bool fail_on_error = true);
    public abstract int plink_get_output(string command, StringBuilder result, bool fail_on_error = true);
    public abstract int pscp(string local, string remote, bool recursive = false);
    public abstract int pscp_from(string remote, string local);
    public abstract int pscp_to_host(string workingFolder, string inputfile, string outputfile);
    public abstract int pscp_from_host(string workingFolder, string inputfile, string outputfile);
    /// <summary>
    /// key_path receives the .ppk path and ssh_key_path the OpenSSH private key path; both are set
    /// by SetupPPK.
    /// </summary>
    public static string key_path = "";
    public static string ssh_key_path = "";

    public abstract ISSHAsyncResult plink_run_async(string command, out StreamReader _stream);

    

    /// <summary>
    /// Makes sure a key pair exists in userDir and its public key is listed in
    /// ~/.ssh/authorized_keys on the host reached through s_putty, then refreshes the OpenSSH copy.
    /// Mac and Linux read the .pub file, Windows asks yyputtygen.exe for the public key in OpenSSH
    /// form. Setup is needed when there is no public key, authorized_keys cannot be read, or it
    /// does not contain the key.
    /// </summary>
    public static void SetupPPK(string _hostname, string _username, string _password) {
    
      string cur_ppk_path = Path.Combine(BuildEnv.GetVariable("userDir"), "evdaren.ppk");

      // Generate the key if necessary
      bool need_to_setup_key = false;
      StringBuilder sb = new StringBuilder();
      int result = 0;
      if (Program.s_runningOnMac || Program.s_runningOnLinux) {
        if (File.Exists(cur_ppk_path + ".pub")) {
          sb.Append(File.ReadAllText(cur_ppk_path + ".pub"));
        } else {
          need_to_setup_key = true;
        }
      } else {
        result = Command.ExecuteCommandSyncGetOutput(Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "bin", "putty", "yyputtygen.exe"),
                                                     "\"" + cur_ppk_path + "\" -O public-openssh", sb, false);
        if (result != 0) {
          need_to_setup_key = true;
        }
      }
      // Called before authorized_keys is read so that ~/.ssh already exists.
      s_putty.CacheKey(_hostname, _username, _password);
      if (!need_to_setup_key) {
        string public_key = sb.ToString().Trim();
        sb.Clear();
        result = s_putty.plink_get_output("cat ~/.ssh/authorized_keys", sb, false);
        if (result != 0) {
          need_to_setup_key = true;
        }
        else if (sb.ToString().IndexOf(public_key) < 0) {
          need_to_setup_key = true;
        }
      }
      if (need_to_setup_key) {
        Console.WriteLine("Need to setup the key!");
        // An existing private key is kept and only a missing one is generated; on Mac and Linux
        // ssh-keygen writes a PEM RSA key with an empty passphrase and the .pub beside it.
        if (!File.Exists(cur_ppk_path)) {
          Console.WriteLine("Generating key");
          if (Program.s_runningOnMac || Program.s_runningOnLinux) {
            result = Command.ExecuteCommandSync("ssh-keygen", "-m PEM -t rsa -f \"" + cur_ppk_path + "\" -N ''", true);
          } else {
            result = Command.ExecuteCommandSync(Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "bin", "putty", "yyputtygen.exe"),
                                                "-t rsa -o \"" + cur_ppk_path + "\"", true);
          }
          Console.WriteLine("Generating key exitcode {0}", result);
        }
        sb.Clear();
        Console.WriteLine("Get public key");
        if (Program.s_runningOnMac || Program.s_runningOnLinux) {
          sb.Append(File.ReadAllText(cur_ppk_path + ".pub"));
        } else {
          result = Command.ExecuteCommandSyncGetOutput(Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "bin", "putty", "yyputtygen.exe"), 
                                                       "\"" + cur_ppk_path + "\" -O public-openssh", sb, false);
        }
        
        Console.WriteLine("Got public key exitcode {0}", result);
        string public_key = sb.ToString().Trim();
        // Only the exit status of cat is used: 0 means the file exists, so the key is appended
        // with >>, otherwise the file is created with >.
        result = s_putty.plink_get_output("cat ~/.ssh/authorized_keys", sb, false);
        if (result == 0) {
          s_putty.plink(String.Format("echo '{0}' >> ~/.ssh/authorized_keys", public_key));
        } else {
          s_putty.plink(String.Format("echo '{0}' > ~/.ssh/authorized_keys",public_key));
        }
      }

      ssh_key_path = Path.Combine(BuildEnv.GetVariable("userDir"), "evdaren"); // For Sharpmake we need to have a key in OpenSSH Format
      // Refreshed when missing or older than the .ppk, so a regenerated key also replaces this
      // copy; on Mac and Linux the key is already PEM and is copied, on Windows yyputtygen.exe
      // exports it.
      if (!File.Exists(ssh_key_path) || File.GetLastWriteTimeUtc(ssh_key_path) < File.GetLastWriteTimeUtc(cur_ppk_path)) {
        if (Program.s_runningOnMac || Program.s_runningOnLinux) {
          File.Copy(cur_ppk_path, ssh_key_path, true);
        } else {
          sb.Clear();
          Console.WriteLine("Get private key");
          result = Command.ExecuteCommandSyncGetOutput(Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "bin", "putty", "yyputtygen.exe"), 
                                                       "\"" + cur_ppk_path + "\" -O private-openssh -o \"" + ssh_key_path + "\"", sb, false);
          Console.WriteLine("Got private key exitcode {0}",result);
        }
      }
      key_path = cur_ppk_path;
    }

    
  }
}
