/*
 * Runs the macOS side of the build: it executes shell commands on a Mac, copies files to and from
 * it, installs helper disk images, launches and watches the desktop runner, signs .app bundles and
 * packages them as zip or dmg, and builds, runs or archives iOS and tvOS Xcode projects. When
 * Program.s_runningOnMac is set, commands go to a local bash. Otherwise they go through
 * SSH.s_putty, and most helpers funnel into RunCommandOnMac. Shared state is s_TargetOptions,
 * loaded lazily from the "targetOptions" build variable and read later for the device type and
 * passwords. s_projectName is set by the Create*Executable methods. The send-and-run methods need
 * their setup, upload and rsync steps done before PodInstall and xcodebuild.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace Igor
{
    /// <summary>
    /// Stateless apart from the static fields below, so every caller in the process shares the
    /// cached target options and project name.
    /// </summary>
    internal class
        MacUtils
    {
        /// <summary>
        /// Cache of the target device options. Several entry points fill it from the
        /// "targetOptions" JSON variable when it is still null, and the send-and-run methods fall
        /// back to BuildEnv.GetDevice. Nothing shown resets it, so the first value loaded stays for
        /// the rest of the process.
        /// </summary>
        static private YYDictionary<string, object> s_TargetOptions = null;
        /// <summary>
        /// Read-only view of the cached target options for other classes; it is null until one of
        /// the lazy loaders here has run.
        /// </summary>
        static public         YYDictionary<string, object>          s_pubTargetOptions { get { return s_TargetOptions; } }

        /// <summary>
        /// When not running on a Mac and this is null or empty, RunCommandOnMac returns an empty
        /// string without running anything.
        /// </summary>
        public static string  hostname = null;

        /// <summary>
        /// Local runs stream output live through bash -c, which is not a login shell, unlike
        /// RunCommandOnMac. Remote runs fall back to RunCommandOnMac, so their output arrives only
        /// after the command finishes.
        /// </summary>
        public static void
        RunCommandOnMac_StreamOutput(
            string workingFolder,
            string command,
            bool should_throw = true)
        {
            // The remote path has no streaming variant, so it delegates and returns before the
            // local streaming call.
            if (!Program.s_runningOnMac)
            {
                RunCommandOnMac(workingFolder, command, should_throw);
                return;
            }
            Console.WriteLine("Streaming command...");
            // The command is quote-escaped and wrapped in double quotes so bash receives it as a
            // single -c argument.
            Command.ExecuteCommandSyncStream("/bin/bash", "-c \"" + LocalSSH.EscapeQuotes(command) + "\"");
        }

        /// <summary>
        /// Returns the trimmed command output. Locally it runs bash -l -c and returns whatever was
        /// captured. Remotely it wraps the command the same way, runs it through plink and, when
        /// should_throw is true, throws on a nonzero exit code. should_throw is consulted only on
        /// the remote branch.
        /// </summary>
        public static string
        RunCommandOnMac(
            string workingFolder,
            string command,
            bool should_throw = true)
        {
            if (Program.s_runningOnMac)
            {
                StringBuilder output = new StringBuilder();
                // The -l flag makes bash a login shell, so profile files such as the Homebrew
                // shellenv line written by SetUpBrewShellEnv are read before the command runs.
                Command.ExecuteCommandSyncGetOutput("/bin/bash", "-l -c \"" + LocalSSH.EscapeQuotes(command) + "\"", output);
                return output.ToString().Trim();
            }

            // With no host configured the remote branch returns an empty string, so callers that
            // parse the output (for example the JSON device list) see empty text rather than an
            // exception.
            if (string.IsNullOrEmpty(hostname))
            {
                return "";
            }

            // For example the command uname -m becomes bash -l -c "uname -m", so the remote side
            // also gets a login shell.
            command = String.Format("bash -l -c \"{0}\"", LocalSSH.EscapeQuotes(command));

            // Lazy one-time load of the target options; it only happens when the variable exists,
            // so the field can stay null.
            if (null == s_TargetOptions && BuildEnv.HasVariable("targetOptions"))
            {
                s_TargetOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("targetOptions"));
            }
            Console.WriteLine("RunCommandOnMac " + command);

            StringBuilder sb = new StringBuilder();

            // Runs the wrapped command over plink and collects its output in sb. The exit code
            // decides whether to throw below.
            int exitCode = SSH.s_putty.plink_get_output(command, sb, true);
            if (0 != exitCode && should_throw)
            {
                Console.WriteLine(sb.ToString());
                // Format slots are command {0}, output {1} and exit code {2}, so the message reads
                // command, then code, then output. The output is also printed first, so it shows
                // even if the exception text is truncated.
                throw new Exception(String.Format("Error running command '{0}', exitcode={2}\n{1}\n", command, sb.ToString(), exitCode));
            }

            return sb.ToString().Trim();
        }

        // MUST NOT end in '/'
        private static readonly string DmgWorkingDirectory = "install";

        /// <summary>
        /// Copies a whole local folder to the Mac. The trailing "/" added to the source makes pscp
        /// work on the folder rather than a single file. Target options are loaded first, as in the
        /// other copy helpers.
        /// </summary>
        public static void
        CopyRecursivelyToMac(
            string workingFolder,
            string _source,
            string _dest)
        {
            if (null == s_TargetOptions && BuildEnv.HasVariable("targetOptions"))
            {
                s_TargetOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("targetOptions"));
            }

            SSH.s_putty.pscp(_source + "/", _dest, true);
        }

        /// <summary>
        /// Builds the remote iOS output folder. Spaces become underscores after the moniker is
        /// appended, so spaces in either part are replaced, and every "~/" becomes the SSH home
        /// directory. For example "~/My Out" with moniker M gives homedir + "/My_Out/M".
        /// </summary>
        public static string
        iosGetOutputDir(YYDictionary<string, object> PlatformOptions)
        {
            return (((PlatformOptions["option_ios_output_dir"] as string) + "/" + iOSBuilder.IOS_PATH_MONIKER).Replace(" ", "_").Replace("~/", SSH.s_putty.homedir + "/"));
        }
        /// <summary>
        /// tvOS version of iosGetOutputDir with the same space and "~/" rewriting, using the tvOS
        /// option key and moniker.
        /// </summary>
        public static string
        tvosGetOutputDir(YYDictionary<string, object> PlatformOptions)
        {
            return (((PlatformOptions["option_tvos_output_dir"] as string) + "/" + tvOSBuilder.TVOS_OUTPUT_MONIKER).Replace(" ", "_").Replace("~/", SSH.s_putty.homedir + "/"));
        }

        /// <summary>
        /// Installs the runner dmg on the mac, checking it against its MD5 checksum
        /// </summary>
        public static void
        InstallRunnerOnMac(
            string workingFolder,
            string outputFolder,
            string remote_install_path,
            YYDictionary<string, object> platformOptions)
        {
            // The install works as a loop with the generated script: each run prints a status, and
            // the loop either uploads the dmg or stops.
            Console.WriteLine("InstallRunnerOnMac");
            // The dmg shipped in the local working folder's mac subfolder is both hashed and, on
            // request, uploaded.
            string local_dmg = Path.Combine(workingFolder, "mac", "Mac-YoYoRunner-Release.dmg");

            // These keys are substituted into the copied install_dmg.sh, so the script sees the
            // install folder, dmg name, local MD5 and App Store flag.
            YYDictionary<string, string> install_options = new YYDictionary<string, string>();
            install_options["YYMacInstallDir"] = remote_install_path;
            install_options["YYMacDMGName"] = "Mac-YoYoRunner-Release.dmg";
            // The MD5 is computed from the local file so the Mac-side script can compare it with
            // whatever dmg is already installed there.
            install_options["YYMacDMGMD5"] = Utils.FileGetMD5(local_dmg);
            // platformOptions must hold a boxed bool under this key, otherwise the cast throws
            // before anything is copied.
            install_options["YYMacForAppStore"] = ((bool)platformOptions["option_mac_build_app_store"] ? "1" : "0");

            // The template is copied into outputFolder first and the expansion edits only that
            // copy, so the template under workingFolder stays unexpanded for later runs.
            File.Copy(Path.Combine(workingFolder, "mac", "install_dmg.sh"), Path.Combine(outputFolder, "install_dmg.sh"), true);
            Utils.FileExpandEnvironmentVariables(Path.Combine(outputFolder, "install_dmg.sh"), install_options);

            // Loop exits: a nonzero exit, empty output, "Done" or any unrecognised output ends it,
            // as does a failed upload. "CopyDMG" uploads the dmg and runs the script again. No
            // case throws.
            bool dmg_complete = false;

            while (!dmg_complete)
            {
                StringBuilder sb = new StringBuilder();
                // The whole expanded script is sent and run on the Mac each iteration, and its
                // output is collected in sb.
                int exit_code = SSH.s_putty.plink_script_get_output(Path.Combine(outputFolder, "install_dmg.sh"), sb, true);
                if (0 != exit_code)
                {
                    dmg_complete = true;
                    continue;
                }

                string output = sb.ToString().Trim();

                if (output.Length == 0)
                {
                    dmg_complete = true;
                    continue;
                }

                // This is a substring match anywhere in the output, and "Done" is tested before
                // "CopyDMG", so output containing both counts as finished.
                if (output.IndexOf("Done") >= 0)
                {
                    dmg_complete = true;
                }
                else
                if (output.IndexOf("CopyDMG") >= 0)
                {
                    // After a successful upload the loop repeats, so the script runs again and can
                    // now find and verify the dmg.
                    if (SSH.s_putty.pscp(local_dmg, remote_install_path + "/Mac-YoYoRunner-Release.dmg", false) != 0)
                    {
                        dmg_complete = true; // Errror
                    }
                }
                else
                {
                    dmg_complete = true; // Output error file
                }
            }
        }

        /// <summary>
        /// Installs the packaging helper app from its dmg with the same script-driven loop as
        /// InstallRunnerOnMac. Here only the last non-empty output line decides the next step, and
        /// it must match exactly.
        /// </summary>
        public static void
        InstallAppOvenOnMac(
            string workingFolder,
            string outputFolder,
            string remote_install_path)
        {
            Console.WriteLine("InstallApplicationOvenOnMac");
            string local_dmg = Path.Combine(workingFolder, "mac", "Application-Oven-1.0.dmg");

            YYDictionary<string, string> install_options = new YYDictionary<string, string>();
            install_options["YYMacInstallDir"] = remote_install_path;
            install_options["YYMacDMGName"] = "Application-Oven-1.0.dmg";
            // The local MD5 lets the Mac-side script decide whether its existing dmg can be
            // reused.
            install_options["YYMacDMGMD5"] = Utils.FileGetMD5(local_dmg);

            // The expanded copy lives in outputFolder; the template in workingFolder is left
            // untouched.
            File.Copy(Path.Combine(workingFolder, "mac", "install_app_oven.sh"), Path.Combine(outputFolder, "install_app_oven.sh"), true);
            Utils.FileExpandEnvironmentVariables(Path.Combine(outputFolder, "install_app_oven.sh"), install_options);

            bool dmg_complete = false;

            while (!dmg_complete)
            {
                StringBuilder sb = new StringBuilder();
                // Nonzero exit from the script ends the loop without an error being raised.
                int exit_code = SSH.s_putty.plink_script_get_output(Path.Combine(outputFolder, "install_app_oven.sh"), sb, true);
                if (0 != exit_code)
                {
                    dmg_complete = true;
                    continue;
                }

                // Keeps only the last non-blank line. For example "Checking\nCopyDMG\n\n" gives
                // "CopyDMG"; empty output gives "", which falls to the else branch.
                string[] sb_split = sb.ToString().Split('\n');
                string output = "";
                foreach (string line in sb_split)
                {
                    if (line.Trim().Length > 0)
                    {
                        output = line.Trim();
                    }
                }

                // Exact comparison: unlike the runner installer, "Done." or "Done with warnings"
                // would not count.
                if (output == "Done")
                {
                    Console.WriteLine("DONE");
                    dmg_complete = true;
                }
                else
        if (output == "CopyDMG")
                {
                    Console.WriteLine("COPY DMG");
                    // A successful upload lets the loop rerun the script, which should now find
                    // the dmg in place.
                    if (SSH.s_putty.pscp(local_dmg, remote_install_path + "/Application-Oven-1.0.dmg", false) != 0)
                    {
                        Console.WriteLine("Failed to copy DMG");
                        dmg_complete = true; // Errror
                    }
                }
                else
                {
                    // Prints the unexpected last line so the script's own error text is visible
                    // before the loop ends.
                    Console.WriteLine("ERR??? Last line is: '{0}'", output);
                    dmg_complete = true; // Output error file
                }
            }
        }

        /// <summary>
        /// Runs locally. It echoes a log file with tail while a process runs, then scans the log
        /// for errors and optionally deletes it. The caller must pass a process that eventually
        /// exits, because the wait below has no timeout.
        /// </summary>
        public static void
        ObserveProcessOutput(
                Process   runnerProcess,
                string    outputFile,
                string    errorSource,
                bool      _deleteOnExit = true)
        {
            // ok so we're running on the Mac, so we can just run tail on the file
            //
            Process tailPathProc = new Process();
            tailPathProc.StartInfo.FileName = "/bin/bash";
            // tail -F follows the file by name and keeps retrying if it is replaced. Its stdout is
            // not redirected, so lines go straight to this console.
            tailPathProc.StartInfo.Arguments = " -c \"tail -F " + Utils.BashEscapeString(outputFile) + "\"";
            tailPathProc.StartInfo.RedirectStandardOutput = false;
            tailPathProc.StartInfo.UseShellExecute = false;
            tailPathProc.Start();

            // Polls every 500 ms until the watched process exits; this blocks the calling thread
            // for the whole run.
            while (!runnerProcess.HasExited)
            {
                Thread.Sleep(500);
            }
            // The tail process never exits by itself, so it is killed once the watched process has
            // ended.
            if (!tailPathProc.HasExited)
            {
                tailPathProc.Kill();
            }
            // check for errors in the Runner log file
            //
            Program.ErrorOutputParser errParser = new Program.ErrorOutputParser(errorSource);
            // The parser is labelled with errorSource ("Runner" from RunOnMac) and reads the whole
            // log after the run has finished.
            errParser.ParseFile(outputFile);
            //
            if (_deleteOnExit)
            {
                // Only IOException is caught here; any other exception from File.Delete propagates
                // to the caller.
                try
                {
                    File.Delete(outputFile);
                }
                catch (IOException)
                {
                    Console.WriteLine("WARNING: Unable to delete '" + outputFile + "'");
                }
            }
        }

        /// <summary>
        /// Runs the packaged game on the Mac. Locally it launches the runner app with open, waits
        /// for it and parses its log. Remotely it kills any old runner, uploads the game zip,
        /// starts it with open and tails the remote log. Returns the exit code of open (local) or
        /// of the upload or launch (remote).
        /// </summary>
        public static int
        RunOnMac(
            string		workingFolder,
            string		_zip,
            string		remote_install_path,
            BaseTargetBuilder builder)
        {
            Console.WriteLine("RunOnMac");
            // Runs on both branches, so the install folder exists before anything is written to
            // it.
            SSH.s_putty.plink("mkdir -p \"" + remote_install_path + "\"", true);

            // Used only on the remote branch; the local branch picks its runner path from the
            // runner_path macro.
            string remote_exe = remote_install_path + "/YoYo Runner.app";

            if (Program.s_runningOnMac)
            {
                // Debug runs disable app sleep so the runner keeps running in the background while
                // attached; the setting is reset near the end.
                string appSleepStr = Program.IsDebug ? "true" : "false";
                RunCommandOnMac(workingFolder, "defaults write com.zenlarel.macyoyorunner NSAppSleepDisabled -bool " + appSleepStr, false);

                // If the expanded macro does not end in ".app" (checked case-insensitively), the
                // bundled runner is used. For example "C:/runner/Runner.exe" falls back to
                // workingFolder/mac/"YoYo Runner.app".
                string runner_path = BuildEnv.MacroExpand(BuildEnv.Macros["runner_path"] as string);
                if (Path.GetExtension(runner_path).ToLowerInvariant() != ".app")
                {
                    // it's not a real .app, so just use the built one
                    runner_path = Path.Combine(workingFolder, "mac", "YoYo Runner.app");
                }

                // need to use mac paths
                string data_win = Path.Combine(Path.GetDirectoryName(_zip), "game.ios");
                // One log file next to the zip receives both the debug output and the normal
                // output, so a single tail and a single parse cover both.
                string runner_log = Path.Combine(Path.GetDirectoryName(_zip), "debug.log");
                string debug_options = " -debugoutput \"" + runner_log + "\" -output \"" + runner_log + "\"";
                //
                builder.PostRunStep();
                //

                string cmdLine = " --args -game \"" + data_win + "\"" + debug_options + (Program.BuildType.ToLower() == "run" ? " -runTest" : "");

                // Overwrites the log with a marker line so tail and the error parser do not see a
                // previous run's text. It goes through plink even on the local branch.
                SSH.s_putty.plink("echo Starting... >" + Utils.BashEscapeString(runner_log), true);

                // Snapshot of existing runner processes, used below to tell which process this
                // launch created.
                Process[] initialMacRunners = Process.GetProcessesByName("Mac_Runner");
                Process runner_process = new Process ();
                runner_process.StartInfo.FileName = "open";
                // -n forces a new app instance even if one is already open, and everything after
                // --args is passed to the game.
                runner_process.StartInfo.Arguments = "-n -a \"" + runner_path + "\"" + cmdLine;
                runner_process.StartInfo.RedirectStandardOutput = false;
                runner_process.StartInfo.RedirectStandardError = false;
                runner_process.StartInfo.UseShellExecute = false;
                runner_process.EnableRaisingEvents = true;
                runner_process.Start();
                // open returns once it has launched the app, so this waits for open, not for the
                // game; the game process is found afterwards.
                runner_process.WaitForExit();

                Console.WriteLine(runner_process.StartInfo.Arguments);
                Console.WriteLine("Igor complete.");

                // wait for the runner process to exit, could be manually.
                var runners = Process.GetProcessesByName("Mac_Runner")
                                      .Where(r => initialMacRunners.FirstOrDefault(p => p.Id == r.Id) == null)
                                      .ToList();

                // The log is followed, parsed and deleted only when exactly one new runner
                // appeared; with zero or several new ones these steps are skipped and the log
                // stays.
                if (runners.Count == 1)
                {
                    ObserveProcessOutput(
                            runners[0],
                            runner_log,
                            "Runner",
                            true);
                }

                // reset app sleep
                if (Program.IsDebug)
                {
                    // Restores app sleep for debug runs; the exit code is not checked.
                    RunCommandOnMac(workingFolder, "defaults write com.zenlarel.macyoyorunner NSAppSleepDisabled -bool false", false);
                }

                // This is the exit code of the open command, so a failure to launch throws, while
                // a game that exits with an error does not.
                if (0 != runner_process.ExitCode)
                {
                    throw new Exception(String.Format(Program.IDEErrorString + "Error running command '{0}', exitcode={1}\n", runner_process.StartInfo.FileName + " " + runner_process.StartInfo.Arguments, runner_process.ExitCode));
                }

                return runner_process.ExitCode;
            }

            // Remote branch: the runner is identified by its process name on the Mac.
            string process_name = "Mac_Runner";

            // The killall result is ignored and overwritten below; it only clears a runner left
            // from an earlier run.
            int exitCode = SSH.s_putty.plink(" killall \"" + process_name + "\"", false);

            string runner_log_file = remote_install_path + "/debug.log";

            string log_file_options = " -debugoutput \"" + runner_log_file + "\" -output \"" + runner_log_file + "\"";
            // The game path is the zip's file name inside remote_install_path, and "-runTest" is
            // added when the build type is "run" in any letter case.
            string args = " --args -game \"" + remote_install_path + "/" + Path.GetFileName(_zip) + "\"" + log_file_options + (Program.BuildType.ToLower() == "run" ? " -runTest" : "");

            // Starts the remote log fresh before the upload so the tail below begins from this
            // run.
            SSH.s_putty.plink("echo Starting... >" + Utils.BashEscapeString(runner_log_file), true);

            // PostRunStep runs whether or not the upload succeeded; the game is launched only if
            // it did.
            exitCode = SSH.s_putty.pscp(_zip, remote_install_path + "/" + Path.GetFileName(_zip), false);
            builder.PostRunStep();
            if (exitCode == 0)
            {
                // The launch exit code replaces the upload code as the value returned.
                exitCode = SSH.s_putty.plink("open -a \"" + remote_exe + "\"" + args, true);
            }

            Console.WriteLine("Igor complete.");
            
            StreamReader ssh_output = null;
            // Tails the remote log asynchronously and echoes everything available until the remote
            // command completes; if no runner was returned, the method returns straight away.
            var cmdRunner = SSH.s_putty.plink_run_async("tail -F \"" + runner_log_file + "\"", out ssh_output);
            if (cmdRunner != null)
            {
                Stopwatch watch = new Stopwatch();
                // ReadToEnd drains whatever has arrived so far, and the loop repeats until the
                // tail command reports completion.
                while (!cmdRunner.IsCompleted)
                {
                    Console.Write(ssh_output.ReadToEnd());
                    if (watch.ElapsedMilliseconds > 500)
                    {
                        System.Threading.Thread.Sleep(1);
                        watch.Reset();
                    }
                }
            }


            return exitCode;
        }

        /// <summary>
        /// Uploads the game zip, its ini and any icon or background images to the Mac, unlocks the
        /// keychain and runs the packaging helper's CreatePKG command. The result is only logged.
        /// </summary>
        public static void
        CreateMacExecutable(
            string		workingFolder,
            string		_zip,
            string		_ini,
            YYDictionary<string, object>		PlatformOptions,
            string		remote_install_path,
            string		password)
        {
            Console.WriteLine("CreateMacExecutable");

            // The unexpanded value is kept as the remote app directory used in all the paths
            // below.
            string remote_install_appdir = remote_install_path;
            remote_install_path = BuildEnv.MacroExpand(remote_install_path, null);
            // The backslash escapes the space in the app name for the shell command built later;
            // it is a shell path, not a quoted string.
            string app_oven_app = remote_install_appdir + "/Application\\ Oven.app";

            if (Program.s_runningOnMac)
            {
                // On a Mac the helper app from the local working folder is used rather than the
                // copy installed into the remote folder.
                app_oven_app = workingFolder + "/mac/Application\\ Oven.app";
            }

            int exitCode = 0;

            if (exitCode == 0)
            {
                // The zip is renamed to the project name. For example project_name "MyGame" gives
                // remote_install_appdir + "/MyGame.zip".
                SSH.s_putty.pscp_to_host(workingFolder, _zip, remote_install_appdir + "/" + (BuildEnv.Macros["project_name"] as string) + ".zip");
            }

            if (exitCode == 0)
            {
                // ChangeExtension swaps the extension, so "MyGame.zip" becomes "MyGame.ini" and
                // the ini sits next to the zip.
                SSH.s_putty.pscp_to_host(workingFolder, _ini, remote_install_appdir + "/" + Path.ChangeExtension((BuildEnv.Macros["project_name"] as string) + ".zip", ".ini"));
            }

            string overrideIcon = BuildEnv.MacroExpand(PlatformOptions["option_mac_splash_png"] as string, null);
            // We don't currently have a routine to translate paths between target platforms
			// Here, the path will be in a 'C:/' type that doesn't exist on the target platform
			// Weakly replacing all '\' => '/' works because we don't have the same problem for linux and mac (only windows)
            overrideIcon = overrideIcon.Replace('\\', '/');
            // Exists checks the local file, so a missing or unexpanded splash image is simply not
            // uploaded.
            if (File.Exists(overrideIcon))
            {
                SSH.s_putty.pscp_to_host(workingFolder, overrideIcon, remote_install_appdir + "/" + Path.GetFileName(overrideIcon));
            }

            // Unlike the splash option, these two image options may be absent, hence the
            // ContainsKey guards.
            if (PlatformOptions.ContainsKey("option_mac_icon_png"))
            {
                string overrideMacIcon = BuildEnv.MacroExpand(PlatformOptions["option_mac_icon_png"] as string, null);
                overrideMacIcon = overrideMacIcon.Replace('\\', '/');
                if (File.Exists(overrideMacIcon))
                {
                    SSH.s_putty.pscp_to_host(workingFolder, overrideMacIcon, remote_install_appdir + "/" + Path.GetFileName(overrideMacIcon));
                }
            }

            if (PlatformOptions.ContainsKey("option_mac_installer_background_png"))
            {
                string overrideInstallerBackground = BuildEnv.MacroExpand(PlatformOptions["option_mac_installer_background_png"] as string, null);
                overrideInstallerBackground = overrideInstallerBackground.Replace('\\', '/');
                if (File.Exists(overrideInstallerBackground))
                {
                    SSH.s_putty.pscp_to_host(workingFolder, overrideInstallerBackground, remote_install_appdir + "/" + Path.GetFileName(overrideInstallerBackground));
                }
            }


            // Escaped space, as with the helper app path, because it is spliced unquoted into the
            // shell command below.
            string remote_exe = remote_install_appdir + "/YoYo\\ Runner.app";

            // Locally the unlock command takes no password, but CreatePKG still receives one as
            // its last argument, so a fixed non-empty value is passed.
            if (Program.s_runningOnMac)
            {
                // don't need the password on the Mac
                password = "DummyPassword";
            }

            // With && the packaging step runs only if the keychain unlock succeeds. Arguments are
            // the output base path, the runner app and the quoted password.
            int result = SSH.s_putty.plink(MacUtils.GetSecurityUnlockCommand(password) + " && " + app_oven_app + "/Contents/MacOS/Application\\ Oven CreatePKG " + remote_install_appdir + "/" + Utils.BashEscapeString(BuildEnv.Macros["project_name"] as string) + " " + remote_exe + " " + QuoteShellArgument(password), true);
            // ignore result because there could be warnings and termination because we didn't sign
            Console.WriteLine("App Oven Result: " + result);
        }

        /// <summary>
        /// Locally it uses the -u form with no password; remotely it passes the password,
        /// single-quoted by QuoteShellArgument.
        /// </summary>
        public static string
        GetSecurityUnlockCommand(string _password)
        {
            if (Program.s_runningOnMac)
            {
                return "security unlock-keychain -u";
            }
            else
            {
                return "security unlock-keychain -p " + QuoteShellArgument(_password);
            }
        }

        /// <summary>
        /// Wraps a value in single quotes for bash and turns each embedded quote into '\''. For
        /// example it's becomes 'it'\''s', and null becomes ''.
        /// </summary>
        private static string QuoteShellArgument(string _value)
        {
            return "'" + (_value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Signs an .app on the Mac. It first checks that a certificate matches the identity
        /// (throwing if none does), then runs codesign with the keychain unlocked. On exit code 139
        /// it retries with the identity found by GetCodeSigningIdentity. Finally it throws on a
        /// nonzero code or on known error phrases in the output.
        /// </summary>
        public static void
        SignMacApp(string output_file, string _password, string macsigningid)
        {
            // One buffer collects codesign output; it is cleared before the retry so only the last
            // attempt is examined.
            StringBuilder output = new StringBuilder();
            // The unlock and the lookup are joined with &&, so a failed unlock also counts as no
            // certificate found.
            if (SSH.s_putty.plink(MacUtils.GetSecurityUnlockCommand(_password) + " && security find-certificate -c " + QuoteShellArgument(macsigningid), false) != 0)
            {
                throw new Exception(String.Format(Program.IDEErrorString + "Could not find matching certificate for {0}, please check your 'Signing Identifier' in your macOS Options", macsigningid));
            }

            // Here the unlock and codesign are joined with ';', so codesign runs even if the
            // unlock fails. -f replaces any existing signature and --deep signs nested code too.
            int result = SSH.s_putty.plink_get_output(MacUtils.GetSecurityUnlockCommand(_password) + "; codesign -f -s " + Utils.BashEscapeString(macsigningid) + " --no-strict --deep " + Utils.BashEscapeString(output_file), output, true);

            // Apple ID might not be the specific identifier that matches a certificate that's why we should try again
            // with 'X.509 Certificate Common Name'
            if (result == 139)
            {
                // If the lookup throws or finds nothing, the result stays 139 and falls through to
                // the checks below.
                string common_name = string.Empty;
                try
                {
                    common_name = GetCodeSigningIdentity(macsigningid, _password);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Unable to find code signing identity for '" + macsigningid + "', " + e.Message);
                }

                if (!string.IsNullOrEmpty(common_name))
                {
                    output.Clear();
                    // The retry quotes the found identity with QuoteShellArgument, while the first
                    // attempt used BashEscapeString on the configured one.
                    result = SSH.s_putty.plink_get_output(MacUtils.GetSecurityUnlockCommand(_password) + "; codesign -f -s " + QuoteShellArgument(common_name) + " --no-strict --deep " + Utils.BashEscapeString(output_file), output, true);
                }
            }

            // The checks below run in order, and each throws with the full codesign output
            // appended.
            string codesign_output = output.ToString();

            // Mono and codesign bug. https://github.com/mono/mono/issues/7705
            // Known issue. It's ok.
            if (result != 0 &&
                !(codesign_output.IndexOf("Warning: unable to build chain to self-signed root") >= 0))
            {
                throw new Exception(Program.IDEErrorString + "Error codesigning .app (" + result.ToString() + "):" + codesign_output);
            }

            // These phrase checks apply even when the exit code was 0, so a zero result with one
            // of these messages still fails.
            if (codesign_output.IndexOf("Code Sign error:") >= 0 || codesign_output.IndexOf("CodeSign error:") >= 0)
            {
                throw new Exception(Program.IDEErrorString + "Error codesigning .app:" + codesign_output);
            }
            if (codesign_output.IndexOf("ambiguous") >= 0)
            {
                throw new Exception(Program.IDEErrorString + "Error codesigning .app:" + codesign_output);
            }
            if (codesign_output.IndexOf("no identity found") >= 0)
            {
                throw new Exception(Program.IDEErrorString + "Error codesigning .app:" + codesign_output);
            }
            // This message gets its own hint because it comes from the keychain refusing access
            // rather than from the identity itself.
            if (codesign_output.IndexOf("User interaction is not allowed") >= 0)
            {
                throw new Exception(Program.IDEErrorString + "Error codesigning .app (you may need to allow access to the key in Keychain Access on your Mac):" + codesign_output);
            }
        }

        /// <summary>
        /// Lists code-signing identities and returns the token after the "N)" index on the first
        /// line containing _identityName. Returns an empty string if the command fails or nothing
        /// matches.
        /// </summary>
        static string GetCodeSigningIdentity(string _identityName, string _password)
        {
            StringBuilder output = new StringBuilder();
            if (SSH.s_putty.plink_get_output(
                MacUtils.GetSecurityUnlockCommand(_password) + " && security find-identity -p codesigning",
                output, true) == 0)
            {
                StringReader sr = new StringReader(output.ToString());
                string strLine = string.Empty;
                // Only lines that contain the given name are examined; the first such line with an
                // index token decides the result.
                while ((strLine = sr.ReadLine()) != null)
                {
                    if (!strLine.Contains(_identityName))
                    {
                        continue;
                    }

                    // Splitting on single spaces yields empty tokens for repeated spaces, which is
                    // why blank tokens are skipped below.
                    string[] split = strLine.Split(' ');
                    for (int i = 0; i < split.Length; i++)
                    {
                        // Usually looks like "1) XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX "Apple Development: Name (TEAMID)""
                        // We don't validate hash with [0-F]{40}$
                        if (Regex.IsMatch(split[i], "[0-9]*\\)"))
                        {
                            // Adding 1 here to skip '1)' or '2)' match
                            for (int j = i + 1; j < split.Length; j++)
                            {
                                // For a line "  1) ABC123 \"Dev: Name (T)\"" the tokens are "",
                                // "", "1)", "ABC123", …; "1)" matches the regex, so "ABC123" is
                                // returned. The pattern is unanchored and [0-9]* may match
                                // nothing, so any token containing ")" matches.
                                if (!string.IsNullOrWhiteSpace(split[j]))
                                {
                                    return split[j];
                                }
                            }
                        }
                    }
                }
            }
            // Also reached when the name appears only on lines with no token containing ")".
            return string.Empty;
        }

        /// <summary>
        /// Gets the built .app from the Mac. It optionally signs it, then either zips it and
        /// downloads the zip to _fname, or builds a dmg with the copied scripts and downloads that.
        /// Afterwards it may reveal the result in Finder. The signing step runs before packaging so
        /// the archive holds the final bundle.
        /// </summary>
        public static void
        CopyAPPFromMacTo(
            string		workingFolder,
            string		outputFolder,
            string		_fname,
            YYDictionary<string, object>	PlatformOptions,
            string		password,
            bool		isZip = true,
            string      targetAppName = null)
        {
            Console.WriteLine("CopyAPPFromMacTo");

            // The "as" cast binds before ??, so a null targetAppName falls back to the
            // display-name option.
            string appName = targetAppName ?? PlatformOptions["option_mac_display_name"] as string;
            string output_dir = PlatformOptions["option_mac_output_dir"] as string;
            // output_dir keeps "~/" for the script options (passed escaped), while the expanded
            // copy below is used for paths handed to pscp and open.
            output_dir = output_dir + "/" + MacBuilder.MAC_OUTPUT_MONIKER;

            string output_dir_expanded = output_dir.Replace("~/", SSH.s_putty.homedir + "/");
            // Full remote bundle path, for example homedir/out/M/"My Game".app; the unquoted name
            // is used here and for the downloaded files.
            string remote_app = output_dir_expanded + "/" + appName + ".app";

            Console.WriteLine("Igor Debug: " + Utils.BashEscapeString(output_dir));
            Console.WriteLine("Igor Debug: " + appName);
            YYDictionary<string, string> pkg_options = new YYDictionary<string, string>();
            // These values are substituted into zip_app.sh or dmg_app.sh. The dmg working folder
            // is the output folder plus DmgWorkingDirectory.
            pkg_options["YYMacOutputDir"] = Utils.BashEscapeString(output_dir);
            pkg_options["YYMacDisplayName"] = appName;
            pkg_options["YYDMGInstallDir"] = Utils.BashEscapeString(output_dir + "/" + DmgWorkingDirectory);
            pkg_options["YYMacIconsetName"] = "dmg_icon";
            pkg_options["YYMacInstallerBackgroundName"] = "installer_background.png";

            if (isZip)
            {
                string zipAppShPath = Path.Combine(workingFolder, "mac", "zip_app.sh");
                Console.WriteLine("Debug Igor: installzipshpath: " + zipAppShPath);
                File.Copy(zipAppShPath, Path.Combine(outputFolder, "zip_app.sh"), true);

                // Spins in 1 ms steps until the copied script is visible; there is no timeout.
                while (!File.Exists(Path.Combine(outputFolder, "zip_app.sh")))
                {
                    Thread.Sleep(1);
                }

                Utils.FileExpandEnvironmentVariables(Path.Combine(outputFolder, "zip_app.sh"), pkg_options);

                // Signing is skipped for App Store builds and when Apple sign-in is enabled.
                // Otherwise the app is signed with the configured identity, or its existing
                // _CodeSignature folder is removed.
                if (!(bool)PlatformOptions["option_mac_build_app_store"])
                {
                    if (!PlatformOptions.ContainsKey("option_mac_apple_sign_in") || !(bool)PlatformOptions["option_mac_apple_sign_in"])
                    {
                        if (PlatformOptions.ContainsKey("option_mac_signing_identity") && !string.IsNullOrEmpty(PlatformOptions["option_mac_signing_identity"] as string))
                        {
                            SignMacApp(remote_app, password, PlatformOptions["option_mac_signing_identity"] as string);
                        }
                        else
                        {
                            // cd ~ first, then remove the old signature folder; the result is
                            // ignored because the folder may not exist.
                            SSH.s_putty.plink("cd ~; rm -r '" + remote_app + "/Contents/_CodeSignature'", false);
                        }
                    }
                }

                // The script runs only after the signing step so the zip it produces contains the
                // final bundle.
                SSH.s_putty.plink_script(Path.Combine(outputFolder, "zip_app.sh"), true);

                string remote_file = remote_app + ".zip";

                // The script leaves the zip next to the .app, so the download path is the bundle
                // path plus ".zip".
                SSH.s_putty.pscp_from_host(workingFolder, remote_file, _fname);

            }
            else
            {
                Console.WriteLine("Debug Igor: Package as dmg and SSH back to windows.");

                // Names with a space are wrapped in single quotes before substitution so the dmg
                // script treats them as one word; remote_app and the local file name keep the bare
                // name.
                if (pkg_options["YYMacDisplayName"].Contains(' '))
                {
                    pkg_options["YYMacDisplayName"] = "'" + pkg_options["YYMacDisplayName"] + "'";
                }

                string dmgAppShPath = Path.Combine(workingFolder, "mac", "dmg_app.sh");
                string createDmgPath = Path.Combine(workingFolder, "mac", "create-dmg");
                string supportFolder = Path.Combine(workingFolder, "mac", "support");
                File.Copy(dmgAppShPath, Path.Combine(outputFolder, "dmg_app.sh"), true);
                File.Copy(createDmgPath, Path.Combine(outputFolder, "create-dmg"), true);
                // The dmg script needs create-dmg and its support templates next to it; all are
                // staged in outputFolder before uploading.
                Utils.CopyDirectory(supportFolder, Path.Combine(outputFolder, "support"));

                // Waits, without a timeout, until the script, tool and both support templates are
                // present locally.
                while (!File.Exists(Path.Combine(outputFolder, "dmg_app.sh"))
                    || !File.Exists(Path.Combine(outputFolder, "create-dmg"))
                    || !File.Exists(Path.Combine(outputFolder, "support", "eula-resources-template.xml"))
                    || !File.Exists(Path.Combine(outputFolder, "support", "template.applescript")))
                {
                    Thread.Sleep(1);
                }
                
                // Both parts are escaped separately and joined, giving the escaped output folder
                // plus "/install", the folder the mkdir calls below create.
                string dmg_working_dir = pkg_options["YYMacOutputDir"] + Utils.BashEscapeString($"/{DmgWorkingDirectory}");
                SSH.s_putty.plink("mkdir -p " + dmg_working_dir, true);
                // Creates install, install/dmg_icon.iconset and install/support on the Mac so the
                // uploads below have somewhere to go.
                SSH.s_putty.plink("mkdir -p " + dmg_working_dir + Utils.BashEscapeString($"/{pkg_options["YYMacIconsetName"]}.iconset"), true);
                SSH.s_putty.plink("mkdir -p " + dmg_working_dir + Utils.BashEscapeString($"/support"), true);

                // Uploads use the expanded home path because pscp receives a literal path rather
                // than a shell word.
                SSH.s_putty.pscp_to_host(null, outputFolder + "/support/eula-resources-template.xml", output_dir_expanded + $"/{DmgWorkingDirectory}/support/eula-resources-template.xml");
                SSH.s_putty.pscp_to_host(null, outputFolder + "/support/template.applescript", output_dir_expanded + $"/{DmgWorkingDirectory}/support/template.applescript");
                SSH.s_putty.pscp_to_host(null, outputFolder + "/create-dmg", output_dir_expanded + $"/{DmgWorkingDirectory}/create-dmg");
                // The dmg script is expanded only after the support files are in place; the two
                // extra flags change how substitution is done in ways not visible here.
                Utils.FileExpandEnvironmentVariables(Path.Combine(outputFolder, "dmg_app.sh"), pkg_options, true, false);

                // Same signing choice as the zip branch: no App Store build, no Apple sign-in,
                // then sign or strip.
                if (!(bool)PlatformOptions["option_mac_build_app_store"])
                {
                    if (!PlatformOptions.ContainsKey("option_mac_apple_sign_in") || !(bool)PlatformOptions["option_mac_apple_sign_in"])
                    {
                        if (PlatformOptions.ContainsKey("option_mac_signing_identity") && !string.IsNullOrEmpty(PlatformOptions["option_mac_signing_identity"] as string))
                        {
                            SignMacApp(remote_app, password, PlatformOptions["option_mac_signing_identity"] as string);
                        }
                        else
                        {
                            SSH.s_putty.plink("cd ~; rm -r '" + remote_app + "/Contents/_CodeSignature'", false);
                        }
                    }
                }

                // Runs the dmg script on the Mac; it is expected to write appName.dmg into the
                // expanded output folder.
                SSH.s_putty.plink_script(Path.Combine(outputFolder, "dmg_app.sh"), true);

                // The dmg is first downloaded into outputFolder under the app name, then copied
                // over _fname.
                string local_file = Path.Combine(outputFolder, appName + ".dmg");
                string remote_file = output_dir_expanded + "/" + appName + ".dmg";

                SSH.s_putty.pscp_from_host(workingFolder, remote_file, local_file);

                File.Copy(Path.Combine(outputFolder, appName + ".dmg"), _fname, true);
            }

            // TryParse always writes its out value (false on failure), so the initial assignment
            // has no effect. Files are revealed when the setting is missing or unparsable, or is
            // "true". For example "" reveals and "false" does not.
            bool openInExplorer = Program.s_runningOnMac;
            if(!bool.TryParse(BuildEnv.GetPlatformSetting("cloud.General Settings.Compiling.OpenPackagesInExplorer", ""), out openInExplorer) || openInExplorer)
            {
                // Locally the downloaded file itself is revealed; remotely the output folder on
                // the Mac is revealed.
                string openLoc = Program.s_runningOnMac ? _fname : output_dir_expanded;
                SSH.s_putty.plink("cd ~; open -R " + Utils.BashEscapeString(openLoc), true);
            }
        }

        public static string
        GetMacYYCAppName()
        {
            // The project name is made valid and escaped before ".app" is added, so the result can
            // be spliced straight into a shell command.
            return (Utils.BashEscapeString(Utils.MakeValidName(BuildEnv.Macros["project_name"] as string)) + ".app"); // has to be a bundle
        }

        /// <summary>
        /// Removes the application package from device without cleaning derived files
        /// </summary>
        public static void
        iosMinimalClean(
            string		workingFolder,
            YYDictionary<string, object>		PlatformOptions,
            string		remote_install_path)
        {
            // Loads the target options if needed, though the uninstall below does not read them.
            if (null == s_TargetOptions && BuildEnv.HasVariable("targetOptions"))
            {
                s_TargetOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("targetOptions"));
            }

            string bundle_name = PlatformOptions["option_ios_bundle_name"] as string;

            // Check for iOS 17 device with 'devicectl' first, fall back to 'simctl'
            string listDevicesResult = RunCommandOnMac(workingFolder, "xcrun xcdevice list 2>&1", false);

            // Finds the first physical, available iPhone-platform device in the xcdevice JSON
            // list; otherwise it falls back to uninstalling from the booted simulator.
            bool devicePresent = false;
            string iphoneDeviceId = null;
            try
            {
                // stderr is merged into the output, so warnings make the text invalid JSON and
                // throw; empty output deserialises to null and the foreach throws. Both are caught
                // and lead to the simulator path.
                var deviceList = JsonConvert.DeserializeObject<List<YYDictionary<string, object>>>(listDevicesResult);
                foreach (var device in deviceList)
                {
                    // A present key must hold a boxed bool or the cast throws, which the catch
                    // below also absorbs.
                    bool isSimulator          = device.ContainsKey("simulator") && (bool)device["simulator"];
                    bool isAvailable          = device.ContainsKey("available") && (bool)device["available"];
                    bool isIPhoneOSPlatform = device.ContainsKey("platform") && device["platform"] as string == "com.apple.platform.iphoneos";

                    if (!isSimulator && isAvailable && isIPhoneOSPlatform)
                    {
                        devicePresent = true;
                        iphoneDeviceId = device.ContainsKey("identifier") ? device["identifier"] as string : null;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to parse device list: " + ex.Message);
            }

            // A matching device with no identifier also falls back to the simulator path.
            if (devicePresent && !string.IsNullOrEmpty(iphoneDeviceId))
            {
                RunCommandOnMac(workingFolder, "xcrun devicectl device uninstall app --device " + iphoneDeviceId + " " + Utils.BashEscapeString(bundle_name), false);
            }
            else
            {
                // "booted" targets whichever simulator is running; failures are ignored because
                // should_throw is false.
                RunCommandOnMac(workingFolder, "xcrun simctl uninstall booted " + bundle_name, false);
            }

        }

        /// <summary>
        /// Starts a local devicectl tunnel that forwards debuggerPort to the target device. It
        /// waits up to 5 s for output containing "Ready", "Tunnel" or "started". Returns false on
        /// the remote path and for the fixed device ID checked below.
        /// </summary>
        private static bool OpeniOSTunnel(string remote_install_path, string debuggerPort)
        {
            // Set from the output callback, which may run on another thread; the wait loop below
            // polls it.
            bool bTunnelOpen = false;
            long tunnelTimeoutMs = 5000;
            string iosTargetDevice = BuildEnv.GetVariable("targetDevice");

            // This exact ID skips the tunnel and returns false, so the caller falls back to the
            // debug IP.
            if (iosTargetDevice == "00000000-0000000000000000") 
            {
                Console.WriteLine("Skipping tunnel for fake device");
                return false;
            }

            if (Program.s_runningOnMac)
            {
                string appPath = "xcrun";
                string args = $"devicectl device tunnel {iosTargetDevice} --tunnel {debuggerPort}:{debuggerPort}";

                Process tunnelCmd = Command.ExecuteCommandASync(
                    appPath,
                    args,
                    ((_output, _bError) =>
                    {
                        // Any line containing one of the three words counts as success; the stream
                        // flag is ignored, so stderr lines count too.
                        if (!string.IsNullOrEmpty(_output) && (_output.Contains("Ready") || _output.Contains("Tunnel") || _output.Contains("started")))
                        {
                            bTunnelOpen = true;
                        }
                    }));


                if (tunnelCmd != null)
                {
                    var stopwatch = Stopwatch.StartNew();
                    // Polls every 10 ms and stops on success, on the process exiting, or after
                    // 5000 ms.
                    while (stopwatch.ElapsedMilliseconds < tunnelTimeoutMs && !tunnelCmd.HasExited && !bTunnelOpen)
                    {
                        Thread.Sleep(10);
                    }
                    // Dispose only releases the Process object; the tunnel process keeps running,
                    // which is why callers pkill it when finished.
                    tunnelCmd.Dispose();
                }
            }
            else 
            {
                return false;
            }

            // A timeout and an early exit are both reported the same way.
            if (!bTunnelOpen)
            {
                Console.WriteLine("Failed to open tunnel to device on port {0}", debuggerPort);
            }

            return bTunnelOpen;
        }

        public static void ReloadShellConfiguration(string configFile)
        {
            Console.WriteLine("Reloading shell configuration...");
            // Runs source in a login shell and prints its output; with should_throw true a remote
            // nonzero exit throws.
            Console.WriteLine(MacUtils.RunCommandOnMac("~/", $"source {configFile}", true));
        }

        public static void SetUpBrewShellEnv(string configFile) 
        {
            // The machine type chooses the Homebrew prefix: output containing "arm64" uses
            // /opt/homebrew, anything else /usr/local.
            string arch = RunCommandOnMac("~/", "uname -m", true);
            string brewPath = arch.Contains("arm64") ? "/opt/homebrew" : "/usr/local";

            // Ensure brew shellenv is sourced in the shell configuration file
            string setupCommand = $"if ! grep -q 'brew shellenv' {configFile}; then echo 'eval \"$({brewPath}/bin/brew shellenv)\"' >> {configFile}; fi";
            // The grep -q guard makes this repeatable: the eval line is appended only when no
            // "brew shellenv" line exists yet.
            MacUtils.RunCommandOnMac("~/", setupCommand, true);
            ReloadShellConfiguration(configFile);
        }

        /// <summary>
        /// Writes the shellenv line first so a login shell can find brew, then checks for brew and
        /// installs it only if missing.
        /// </summary>
        public static void InstallHomebrew(string configFile)
        {
            //Set up shell configuration file with hoomebrew
            SetUpBrewShellEnv(configFile);

            // Check if Homebrew is installed
            string brewCheck = MacUtils.RunCommandOnMac("~/", "command -v brew || echo 'not_installed'", true);
            // command -v prints the brew path if found; otherwise the || branch prints the marker
            // tested below.
            Console.WriteLine("Homebrew check output: " + brewCheck);

            if (brewCheck.Contains("not_installed"))
            {
                // Install Homebrew as a fallback
                Console.WriteLine("Installing Homebrew...");
                // Runs the public Homebrew install script through a nested bash, which
                // RunCommandOnMac wraps again in its own login shell.
                string brewInstallCommand = "/bin/bash -c \"$(curl -fsSL https://raw.githubusercontent.com/Homebrew/install/HEAD/install.sh)\"";
                // should_throw is true, so a failed install throws on the remote path before the
                // reload runs.
                Console.WriteLine(MacUtils.RunCommandOnMac("~/", brewInstallCommand, true));

                // Reload shell configuration to set Homebrew path
                ReloadShellConfiguration(configFile);
            }
            else
            {
                Console.WriteLine("Homebrew is already installed.");
            }
        }

        public static void InstallCocoaPods(string configFile)
        {
            //Check if homebrew is installed
            InstallHomebrew(configFile);

            // Same presence check as for brew; the marker is printed only when pod is not on the
            // PATH.
            string podCheck = MacUtils.RunCommandOnMac("~/", "command -v pod || echo 'not_installed'", true);
            if (podCheck.Contains("not_installed"))
            {
                Console.WriteLine("CocoaPods not found, installing via Homebrew...");
                // Install failures are printed but do not throw.
                Console.WriteLine(MacUtils.RunCommandOnMac("~/","brew install cocoapods", false));
            }

            // Ensure Pod path is available
            ReloadShellConfiguration(configFile);
        }


        /// <summary>
        /// True unless the output contains the marker. Any version text, or empty output when no
        /// host is set, counts as installed.
        /// </summary>
        public static bool IsCocoaPodsInstalled()
        {
            string execCommand = "pod --version || echo 'not_installed'";
            string shellResult = MacUtils.RunCommandOnMac("~/", execCommand, true);
            Console.WriteLine("Trying to get CocoaPods version: " + shellResult);
            return !shellResult.Contains("not_installed");
        }

        /// <summary>
        /// Runs pod install in the project folder on the Mac. It first picks a shell profile by
        /// CPU, installs or upgrades CocoaPods and makes sure LANG is UTF-8. Returns false for an
        /// unknown CPU or any exception, and true otherwise, whatever pod printed.
        /// </summary>
        public static bool PodInstall(YYDictionary<string, object> _platformOptions, string _projectName, string _outputDirKey, string _pathMoniker)
        {
            // Same rewriting as iosGetOutputDir (spaces to underscores, "~/" to home) but with a
            // caller-chosen key and moniker, followed by macro expansion.
            string output_dir     = BuildEnv.MacroExpand(((_platformOptions[_outputDirKey] as string) + "/" + _pathMoniker).Replace(" ", "_").Replace("~/", SSH.s_putty.homedir + "/"));
            string projectName    = Utils.MakeValidNameNoSquareBrackets(_projectName);
            // The Podfile is expected in the project subfolder that the send step rsyncs into.
            string pathToPodFile  = output_dir + "/" + projectName;


            try
            {
                //figure out CPU ARCH type
                string cpuArch = MacUtils.RunCommandOnMac("~/", "uname -m || sysctl -n hw.machine", true);
                Console.WriteLine("User's bash CPU architecture : " + cpuArch);

                string shellFileForUser;
                //set shell file
                if (cpuArch.Contains("x86_64"))
                {
                    shellFileForUser = "~/.bash_profile";
                }
                else if (cpuArch.Contains("arm64"))
                {
                    shellFileForUser = "~/.profile";
                }
                else
                {
                    Console.WriteLine("Mac Unknown Achitecture");
                    return false;
                }

                // Make sure the shell configuration file exists
                MacUtils.RunCommandOnMac("~/", "touch " + shellFileForUser, true);
                Console.WriteLine("User's shell configuration file: " + shellFileForUser);

                // Check if CocoaPods is installed
                if (!IsCocoaPodsInstalled())
                {
                    InstallCocoaPods(shellFileForUser);
                }
                else
                {
                    Console.WriteLine("CocoaPods is already installed, will attempt to update...");
                    //Update cocoapods to most recent
                    Console.WriteLine(MacUtils.RunCommandOnMac("~/", "brew upgrade cocoapods", false)); 
                }

                //Ensure that UTF-8 is set in bashrc
                string localeAddToBashRc = "grep -q 'export LANG=en_US.UTF-8' " + shellFileForUser + " && echo 'exists' || echo 'not_exists'";
                // Checks whether the export line is already in the profile, printing "exists" or
                // "not_exists".
                string localeStatus = MacUtils.RunCommandOnMac("~/", localeAddToBashRc, true);
                if (localeStatus.Contains("not_exists"))
                {
                    // Appended only once, so repeated runs do not add duplicate export lines.
                    MacUtils.RunCommandOnMac("", "echo 'export LANG=en_US.UTF-8' >> " + shellFileForUser, true);
                }

                // Perform pod install
                Console.WriteLine("Command 'pod install' will now run. On its first run, this process may require several minutes.");
                string execCommand = String.Format("cd {0}; pod install", Utils.BashEscapeString(pathToPodFile));
                // should_throw is false so the output can be checked for the repo-update hint
                // rather than throwing.
                string shellResult = MacUtils.RunCommandOnMac(pathToPodFile, execCommand, false);


                // When pod's output mentions --repo-update, the install is retried with that flag,
                // this time throwing on failure, which the catch below turns into false.
                if (shellResult.Contains("--repo-update"))
                {
                    Console.WriteLine("Outdated pod version detected performing an update. This process may require several minutes.");
                    execCommand = String.Format("cd {0}; pod install --repo-update", Utils.BashEscapeString(pathToPodFile));
                    shellResult = MacUtils.RunCommandOnMac(pathToPodFile, execCommand, true);
                }

                Console.WriteLine("Finished running 'pod install' with result:\n" + shellResult);



            }
            catch (Exception ex)
            {
                Console.WriteLine("Pod install failed: {0}", ex.ToString());
                return false;

            }

            return true;
        }

        /// <summary>
        /// Sends the generated iOS project to the Mac and builds and runs it there. Unless this is
        /// a rerun it stages the files, writes an xcconfig, rsyncs and optionally runs pod install.
        /// It then opens the project in Xcode, sets up debugging if needed and runs xcodebuild test
        /// against the device or simulator, retrying device runs while the device is locked.
        /// </summary>
        public static void
        iosSendAndRunXCode(
            string		workingFolder,
            string		_dir,
            string		_debugTargetIP,
            bool		bForYYC,
            string		_certificate,
            string		_platform,
            string      targetDevice,
            string      lastTargetDevice,
            bool		_suppressBuild,
            string		projectName,
            YYDictionary<string, object>	PlatformOptions,
            string      yydebugFile,
            string      remote_install_path,
            bool        _podfilePresent)
        {
            Console.WriteLine("SendAndRunXCode");

            // Target options come from the variable if present, otherwise from the last known iOS
            // device; a "type" entry must exist, because it is read without a check below.
            if (null == s_TargetOptions && BuildEnv.HasVariable("targetOptions"))
            {
                s_TargetOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("targetOptions"));
            }

            if (null == s_TargetOptions)
            {
                s_TargetOptions = BuildEnv.GetDevice("ios", false);
            }

            // we may also need to do this for download and install
            if (!_suppressBuild)
            {
                // Creates remote_install_path; skipped when the build is suppressed.
                iosInitialSetup(workingFolder, remote_install_path);
            }

            // Expansion happens after iosGetOutputDir, and "~/" is replaced again in case a macro
            // introduced one.
            string output_dir = BuildEnv.MacroExpand(iosGetOutputDir(PlatformOptions)).Replace("~/", SSH.s_putty.homedir + "/");

            StringBuilder sb = new StringBuilder();

            bool tunnel_open = false;

            // discover the XCode launch script
            string xcode_app_path = RunCommandOnMac(workingFolder, "xcode-select -p | sed 's/.app.*/.app/'", true);

			// Logs the local source folder and the remote output folder for diagnosing path
			// problems.
			Console.WriteLine("_dir is " + _dir);
			Console.WriteLine("output_dir is" + output_dir);
			
            // If we are switching between simulator and device we have to clean first
            string options = " ";
            // Changing the target device between runs adds a clean action, which only the
            // simulator destination below uses.
            if (lastTargetDevice != targetDevice)
            {
                options = " clean ";
            }

            // The procedure to send and build is different if we are rerunning the app (not sending)
            if (!Program.IsRerun)
            {
                // Creates the output folder, the FromPC staging folder and its project subfolder,
                // then removes any stale .app in the output folder.
                RunCommandOnMac(workingFolder, "mkdir -p " + Utils.BashEscapeString(output_dir), true);
                RunCommandOnMac(workingFolder, "mkdir -p " + Utils.BashEscapeString(output_dir) + "/" + projectName + "FromPC", true);
                RunCommandOnMac(workingFolder, "mkdir -p " + Utils.BashEscapeString(output_dir) + "/" + projectName + "FromPC/" + projectName, true);
                RunCommandOnMac(workingFolder, "rm -rf " + Utils.BashEscapeString(output_dir) + "/" + projectName + ".app", true);


                // generate xcodebuild script
                sb.Clear();

                // The xcconfig sets the signing identity. Without a Podfile it also puts build
                // products in output_dir/projectName.
                sb.AppendLine("CODE_SIGN_IDENTITY=" + _certificate);
                if (!_podfilePresent) {
                    sb.AppendLine("CONFIGURATION_BUILD_DIR=" + output_dir + "/" + projectName);
                }

                // The xcconfig is written into _dir so it is uploaded with the project and ends up
                // next to it after the rsync.
                Directory.CreateDirectory(_dir);
                File.WriteAllText(Path.Combine(_dir, "__yy_certificate.xcconfig"), sb.ToString());

                // Uploads land in the FromPC staging folder rather than the project folder itself.
                CopyRecursivelyToMac(workingFolder, _dir, output_dir + "/" + projectName + "FromPC/");

                // rsync -c compares checksums, so unchanged files keep their timestamps; -r
                // recurses and -l keeps symlinks. The trailing "/" copies the contents of FromPC
                // into the project folder.
                RunCommandOnMac(workingFolder, "rsync -c -r -l " + Utils.BashEscapeString(output_dir) + "/" + projectName + "FromPC/ "
                                            + Utils.BashEscapeString(output_dir) + "/" + projectName, true);
                
                // A failed pod install ends the method here, before Xcode is opened or anything is
                // built.
                if(_podfilePresent && !PodInstall(PlatformOptions, projectName, "option_ios_output_dir", iOSBuilder.IOS_PATH_MONIKER))
                {
                    return;
                }            
            }
            
            string idString = "";
            // Devices get a destination only when building; simulators always get one, prefixed by
            // " clean " if the device changed. For example platform "iOS" and id X gives " clean
            // -destination \"platform=iOS Simulator,id=X\"".
            if (s_TargetOptions["type"] as string == "platformdevice_type_device")
            {
                // Avoid building if rerunning the game
                if (!_suppressBuild)
                {
                    idString = "-destination \"platform=" + _platform + ",id=" + targetDevice + "\"";
                }
            }
            else // Simulator
            {
                // Adding 'clean' for simulators since they can't be mixed with a previous 'device' build.
                idString = options + "-destination \"platform=" + _platform + " Simulator,id=" + targetDevice + "\"";
            }

            // With CocoaPods the workspace must be opened and built, so the pods are included.
            string projectFile = _podfilePresent ? projectName + ".xcworkspace" : projectName + ".xcodeproj";

            sb.Clear();
            // A non-empty xcode-select result names the Xcode to open the project with; otherwise
            // open uses the default app.
            if (xcode_app_path.Length > 1)
            {
                RunCommandOnMac(workingFolder, "cd " + Utils.BashEscapeString(output_dir + "/" + projectName) + "; open  -a '" + xcode_app_path + "' " + Utils.BashEscapeString(projectFile), true);
            }
            else
            {
                RunCommandOnMac(workingFolder, "cd " + Utils.BashEscapeString(output_dir + "/" + projectName) + "; open " + Utils.BashEscapeString(projectFile), true);
            }

            if (!_suppressBuild)
            {
                // Wait for the xc* folder that XCode generates when it first opens the project.
                Console.WriteLine("Waiting for XCode to launch...");
                // Blocks remotely, checking every 2 s until Xcode has created its xc*data folder
                // inside the project; there is no timeout.
                RunCommandOnMac(workingFolder, "while [ ! -d  " + Utils.BashEscapeString(output_dir + "/" + projectName + "/" + projectFile) + "/xc*data ]; do sleep 2; done", true);
                Thread.Sleep(1000);

                // NOTE : 'targetOptions' here for Cloud Build iOS device uses device specific 'password' in Cloud Settings while local build uses 'targetOptions'.
                string mac_password = s_TargetOptions.ContainsKey("password") ? s_TargetOptions["password"] as string : "";
                if (s_TargetOptions.ContainsKey("encrypted_password"))
                {
                    mac_password = Utils.Decrypt(s_TargetOptions["encrypted_password"] as string, BuildEnv.License["email"]);
                }

                if (Program.IsDebug)
                {
                    string debuggerHost;
                    string debuggerPort = BuildEnv.GetVariable("debuggerPort");

                    RunCommandOnMac(workingFolder, "pkill -f 'xcrun devicectl device tunnel'", false);
                    tunnel_open = OpeniOSTunnel(remote_install_path, debuggerPort);
                    if (tunnel_open)
                    {
                        debuggerHost = "127.0.0.1";
                    }
                    else if (!string.IsNullOrEmpty(_debugTargetIP))
                    {
                        debuggerHost = _debugTargetIP;
                    }
                    else
                    {
                        Console.WriteLine("Try a different port, or enter the device IP Address in the iOS Device Editor");
                        Console.WriteLine("Igor complete.");
                        return;
                    }

                    Utils.LaunchIDEDebugger(debuggerHost, yydebugFile, false);
                }

                // Reruns skip compilation and only run the existing build.
                string command = Program.IsRerun ? "test-without-building" : "test";

                // Command for iOS device
                if (s_TargetOptions["type"] as string == "platformdevice_type_device")
                {
                    // Device runs loop while the error says to unlock the device; any other
                    // exception is rethrown after the finally prints its message.
                    bool on_retrypoint = true;

                    // errors cause a retried
                    while (on_retrypoint)
                    {
                        // Reset each pass, so the finally prints an empty line on success or retry
                        // and the message only when rethrowing.
                        string err = "";

                        try
                        {
                            StreamReader shellStream = null;
                            ISSHAsyncResult cmdresult = null;
                            if (!_podfilePresent) {
                                // Without a Podfile, xcodebuild finds the project in the cd'd
                                // folder and uses the uploaded xcconfig, destination and scheme.
                                cmdresult = SSH.s_putty.plink_run_async("cd " + Utils.BashEscapeString(output_dir + "/" + projectName) + "/; " +
                                                                                "security unlock-keychain -p " + QuoteShellArgument(mac_password) + "; " +
                                                                                "xcodebuild -allowProvisioningUpdates -allowProvisioningDeviceRegistration " +
                                                                                "-xcconfig \"" + Utils.BashEscapeString(output_dir + "/" + projectName) + "/__yy_certificate.xcconfig\" " + idString + " " +
                                                                                "-scheme " + projectName + " " + command, out shellStream);
                            } else {
                                // Same command with -workspace added so CocoaPods targets are
                                // built.
                                cmdresult = SSH.s_putty.plink_run_async("cd " + Utils.BashEscapeString(output_dir + "/" + projectName) + "/; " +
                                                                                "security unlock-keychain -p " + QuoteShellArgument(mac_password) + "; " +
                                                                                "xcodebuild -allowProvisioningUpdates -allowProvisioningDeviceRegistration " +
                                                                                "-workspace " + Utils.BashEscapeString(output_dir + "/" + projectName + "/" + projectFile) + " " +
                                                                                "-xcconfig \"" + Utils.BashEscapeString(output_dir + "/" + projectName) + "/__yy_certificate.xcconfig\" " + idString + " " +
                                                                                "-scheme " + projectName + " " + command, out shellStream);
                            }
                            // Output is read and echoed until the remote build ends; an exception
                            // from here lands in the catch and can trigger a retry.
                            var parser = new XCodeOutputReader(shellStream, cmdresult);
                            parser.Process(Console.Out);
                            // if we get here, then we succeeded.
                            on_retrypoint = false;
                        }
                        catch (Exception e)
                        {
                            // Cleared first, so only the unlock message below can set up another
                            // pass.
                            on_retrypoint = false;

                            // retries usually require an unlock on the device - also, this code only notifies first time
                            if (e.Message.Contains("Please unlock the device and try again"))
                            {
                                Console.WriteLine("Unlock the Device to run game");
                                on_retrypoint = true; // try again
                            }
                            else
                            {
                                err = e.Message;
                                throw;
                            }
                        }
                        finally
                        {
                            Console.WriteLine(err);
                        }
                    }
                }
                else // Command for iOS Simulator
                {
                    // Simulator runs have no retry loop; an exception goes straight to the caller.
                    StreamReader shellStream = null;
                    ISSHAsyncResult cmdresult = null;
                    if (!_podfilePresent) {
                        cmdresult = SSH.s_putty.plink_run_async("cd " + Utils.BashEscapeString(output_dir) + "/" + projectName + "; " +
                                                                        "security unlock-keychain -p " + QuoteShellArgument(mac_password) + ";" +
                                                                        "xcodebuild -allowProvisioningUpdates -allowProvisioningDeviceRegistration " +
                                                                        "-xcconfig \"" + Utils.BashEscapeString(output_dir) + "/" + projectName + "/__yy_certificate.xcconfig\" " + idString + " " +
                                                                        "-scheme " + projectName + " " + command, out shellStream);
                    } else {
                        // Workspace variant for projects with a Podfile, otherwise identical to
                        // the command above.
                        cmdresult = SSH.s_putty.plink_run_async("cd " + Utils.BashEscapeString(output_dir) + "/" + projectName + "; " +
                                                                        "security unlock-keychain -p " + QuoteShellArgument(mac_password) + ";" +
                                                                        "xcodebuild -allowProvisioningUpdates -allowProvisioningDeviceRegistration " +
                                                                        "-workspace " + Utils.BashEscapeString(output_dir + "/" + projectName + "/" + projectFile) + " " +
                                                                        "-xcconfig \"" + Utils.BashEscapeString(output_dir) + "/" + projectName + "/__yy_certificate.xcconfig\" " + idString + " " +
                                                                        "-scheme " + projectName + " " + command, out shellStream);
                    }

                    // Echoes the xcodebuild output for the simulator run until the remote command
                    // completes.
                    var parser = new XCodeOutputReader(shellStream, cmdresult);
                    parser.Process(Console.Out);
                }
            }

            // turn off tunneling if it's open
            if (tunnel_open)
            {
                // The tunnel process outlives OpeniOSTunnel, so it is killed by name here.
                // Failures are ignored.
                Console.WriteLine("Closing tunnel...");
                RunCommandOnMac(workingFolder, "pkill -f 'xcrun devicectl device tunnel'", false);
            }

            Console.WriteLine("Igor complete.");
        }

        /// <summary>
        /// Performs a one time creation of folder structure on mac's required for send and xcode builds
        /// </summary>
        public static void
        iosInitialSetup(
            string workingFolder,
            string remote_install_path)
        {
            // mkdir -p succeeds if the folder already exists, so calling this on every send is
            // harmless.
            Console.WriteLine("iosInitialSetup...");
            RunCommandOnMac(workingFolder, "mkdir -p " + remote_install_path, true);
        }

        /// <summary>
        /// Copies a single file or path as given, without the trailing "/" that
        /// CopyRecursivelyToMac adds, after loading target options if needed.
        /// </summary>
        public static void
        CopyToMac(
            string		workingFolder,
            string		_source,
            string		_dest)
        {
            if (null == s_TargetOptions && BuildEnv.HasVariable("targetOptions"))
            {
                s_TargetOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("targetOptions"));
            }
            SSH.s_putty.pscp(_source, _dest, false);
        }

        /// <summary>
        /// Sanitised name from the most recent Create*Executable call; null before either has run.
        /// </summary>
        static public string s_ProjectName { get { return s_projectName; } }

        private static string s_projectName = null;

        /// <summary>
        /// Creates an iOS build via XCode's --XCArchive functionality
        /// </summary>
        public static bool
        CreateiOSExecutable(
            string		workingFolder,
            string		_dir,
            YYDictionary<string, object>         PlatformOptions,
            string      projectName,
            bool        _suppressBuild,
            string		_certificate,
            bool        _podfilePresent)
        {
            // Supplies the plain keychain password; an encrypted password in s_TargetOptions
            // overrides it if the options were loaded earlier.
            YYDictionary<string, object> lastFoundAppleDevice = BuildEnv.GetDevice("ios", false);

            Console.WriteLine("CreateiOSExecutable");
            // The sanitised name is used for folders and the scheme, and is stored for
            // s_ProjectName.
            projectName = Utils.MakeValidName(projectName);
            s_projectName = projectName;
            // An empty bundle name stops the build before anything is sent to the Mac.
            if ((PlatformOptions["option_ios_bundle_name"] as string).Length == 0)
            {
                throw new Exception("No iOS package name set");
            }

            // discover the XCode launch script
            string xcode_app_path = RunCommandOnMac(workingFolder, "xcode-select -p | sed 's/.app.*/.app/'", true);

            // Unlike the send path, no macro expansion is applied here, only the "~/" rewrite.
            string output_dir = iosGetOutputDir(PlatformOptions).Replace("~/", SSH.s_putty.homedir + "/");

            // kill xcode
            RunCommandOnMac(workingFolder, "osascript -e 'tell app \"Xcode\" to quit'", true);

            // clean and make output directory
            RunCommandOnMac(workingFolder, "mkdir -p \"" + Utils.BashEscapeString(output_dir) + "\"", true);
            // Only the staging folder is created; the rsync below creates the project folder.
            RunCommandOnMac(workingFolder, "mkdir -p \"" + Utils.BashEscapeString(output_dir) + "/" + projectName + "FromPC\"", true);

            // generate xcodebuild script
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("CODE_SIGN_IDENTITY=" + _certificate);
            // Build products go straight into output_dir here, not into the project subfolder used
            // by the send path.
            sb.AppendLine("CONFIGURATION_BUILD_DIR=" + output_dir);

            Directory.CreateDirectory(_dir);
            // Written inside _dir so the upload below includes it.
            File.WriteAllText(Path.Combine(_dir, "__yy_certificate.xcconfig"), sb.ToString());

            // pscp dir path and .xcconfig file
            CopyRecursivelyToMac(workingFolder, _dir, output_dir + "/" + projectName + "FromPC/");

            // teleport it over to the project's 'native runner' folder. This where XCode target requires it
            RunCommandOnMac(workingFolder, "rsync -c -r -l " + Utils.BashEscapeString(output_dir) + "/" + projectName + "FromPC/ "
                                           + Utils.BashEscapeString(output_dir + "/" + projectName), true);

            // YEP We need to build an archive target now  "xcodebuild xcodebuild archive -project PROJECT -scheme SCHEME" and *xcarchive to project root

            if (!_podfilePresent)
            {
                // With a Podfile nothing is built or opened here. Without one, a full build
                // archives and opens the archive, and a suppressed build only opens the project.
                if (!_suppressBuild)
                {
                    // NOTE : 'targetOptions' here for Cloud Build iOS device uses device specific 'password' in Cloud Settings while local build uses 'targetOptions'.
                    string mac_password = lastFoundAppleDevice.ContainsKey("password") ? lastFoundAppleDevice["password"] as string : "";
                    // The null check is needed because this path does not load s_TargetOptions
                    // itself.
                    if (s_TargetOptions != null && s_TargetOptions.ContainsKey("encrypted_password"))
                    {
                        mac_password = Utils.Decrypt(s_TargetOptions["encrypted_password"] as string, BuildEnv.License["email"]);
                    }

                    StreamReader shellStream = null;

                    // The keychain is unlocked only when a password is set. Then xcodebuild
                    // archives the scheme for iphoneos using the uploaded xcconfig.
                    var result = SSH.s_putty.plink_run_async("cd " + Utils.BashEscapeString(output_dir + "/" + projectName) + "/; " +
                                            (string.IsNullOrWhiteSpace(mac_password) ? "" : "security unlock-keychain -p " + QuoteShellArgument(mac_password) + ";") +
                                            "xcodebuild -allowProvisioningUpdates -allowProvisioningDeviceRegistration -sdk iphoneos " +
                        "-allowProvisioningUpdates -xcconfig \"" + Utils.BashEscapeString(output_dir + "/" + projectName) + "/__yy_certificate.xcconfig\" -scheme " + projectName + " archive ; ", out shellStream);

                    // Blocks, echoing build output, until the archive command completes.
                    var parser = new XCodeOutputReader(shellStream, result);
                    parser.Process(Console.Out);

                    // trying to open an archive requires us to find the archive first.
                    sb.Clear();

                    // Finds every archive whose name starts with the project name, and ls -t sorts
                    // them newest first.
                    SSH.s_putty.plink_get_output("find ~/Library/Developer/Xcode/Archives -name '" + projectName + "*.xcarchive' -print0 | xargs -0 ls -d -t",
                                   sb, true);

                    string list_result = sb.ToString().Trim();

                    // No archive found means the build failed, so this throws.
                    if (0 == list_result.Length)
                    {
                        throw new Exception("could not find archive");
                    }

                    // there's probably a better way of doing this. :)
                    string archive_path = list_result.Split('\n')[0];

                    // Drops a trailing carriage return from the first line so the path can be
                    // quoted for open.
                    archive_path = archive_path.Replace("\r", "");

                    Console.WriteLine("Found archive " + archive_path);

                    // Note the opposite test from the send path: here an empty path means the
                    // default app, and anything else names Xcode explicitly.
                    if (xcode_app_path.Length < 1)
                    {
                        RunCommandOnMac(workingFolder, "cd " + Utils.BashEscapeString(output_dir) + "/" + projectName + "; open '" + archive_path + "'; ", true);
                    }
                    else
                    {
                        RunCommandOnMac(workingFolder, "cd " + Utils.BashEscapeString(output_dir) + "/" + projectName + "; open -a '" + xcode_app_path + "' '" + archive_path + "'; ", true);
                    }

                    Console.WriteLine("Package now open in Xcode Organizer on Mac.");
                }
                else
                {
                    // Open target project, if Xcode path is specified use that else use default.
                    if (xcode_app_path.Length < 1)
                    {
                        // Opens the project and blocks until Xcode has created its xc*data folder,
                        // checking every 2 s.
                        RunCommandOnMac(workingFolder, "cd " + Utils.BashEscapeString(output_dir + "/" + projectName) + "/; open " + projectName + ".xcodeproj; while [ ! -d  " + Utils.BashEscapeString(output_dir + "/" + projectName) + "/" + projectName + ".xcodeproj/xc*data ]; do sleep 2; done;", true);
                    }
                    else
                    {
                        RunCommandOnMac(workingFolder, "cd " + Utils.BashEscapeString(output_dir + "/" + projectName) + "/; open -a '" + xcode_app_path + "' " + projectName + ".xcodeproj; while [ ! -d  " + Utils.BashEscapeString(output_dir + "/" + projectName) + "/" + projectName + ".xcodeproj/xc*data ]; do sleep 2; done;", true);
                    }
                }
            }

            // False on every path that returns; failures are signalled by exceptions.
            return false;
        }

        /// <summary>
        /// Removes the application package from device without cleaning derived files
        /// </summary>
        public static void
        tvosMinimalClean(
            string		workingFolder,
            YYDictionary<string, object>		PlatformOptions,
            string		remote_install_path)
        {
            // tvOS counterpart of iosMinimalClean with the tvOS bundle option and appletvos
            // platform.
            if (null == s_TargetOptions && BuildEnv.HasVariable("targetOptions"))
            {
                s_TargetOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("targetOptions"));
            }

            // Used by both uninstall commands below; only the devicectl form escapes it.
            string bundle_name = PlatformOptions["option_tvos_bundle_name"] as string;


            // Check for iOS 17 device with 'devicectl' first, fall back to 'simctl'
            string listDevicesResult = RunCommandOnMac(workingFolder, "xcrun xcdevice list 2>&1", false);

            bool devicePresent = false;
            string appleTvDeviceId = null;
            try
            {
                // Invalid JSON or empty output throws or yields null, which the catch absorbs
                // before falling back to simctl.
                var deviceList = JsonConvert.DeserializeObject<List<YYDictionary<string, object>>>(listDevicesResult);
                foreach (var device in deviceList)
                {
                    bool isSimulator          = device.ContainsKey("simulator") && (bool)device["simulator"];
                    bool isAvailable          = device.ContainsKey("available") && (bool)device["available"];
                    bool isAppleTvOsPlatform  = device.ContainsKey("platform") && device["platform"] as string == "com.apple.platform.appletvos";

                    if (!isSimulator && isAvailable && isAppleTvOsPlatform)
                    {
                        devicePresent = true;
                        appleTvDeviceId = device.ContainsKey("identifier") ? device["identifier"] as string : null;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to parse device list: " + ex.Message);
            }

            // Uninstalls from the first available physical Apple TV, otherwise from the booted
            // simulator.
            if (devicePresent && !string.IsNullOrEmpty(appleTvDeviceId))
            {
                RunCommandOnMac(workingFolder, "xcrun devicectl device uninstall app --device " + appleTvDeviceId + " " + Utils.BashEscapeString(bundle_name), false);
            }
            else
            {
                RunCommandOnMac(workingFolder, "xcrun simctl uninstall booted " + bundle_name, false);
            }
        }

        /// <summary>
        /// tvOS counterpart of iosSendAndRunXCode. It uses the tvOS output folder, tvOS device
        /// fallback and tvOS Pod options, and single quotes in the destination string. The
        /// simulator command adds -workspace inline.
        /// </summary>
        public static void
        tvosSendAndRunXCode(
            string		workingFolder,
            string		_dir,
            string		_debugTargetIP,
            bool		bForYYC,
            string		_certificate,
            string		_platform,
            string      targetDevice,
            string      lastTargetDevice,
            bool		_suppressBuild,
            string		projectName,
            YYDictionary<string, object>	PlatformOptions,
            string      yydebugFile,
            string      remote_install_path,
            bool        _podfilePresent)
        {
            Console.WriteLine("SendAndRunXCode");

            // Lazy load, then fall back to the last known tvOS device so "type" can be read below.
            if (null == s_TargetOptions && BuildEnv.HasVariable("targetOptions"))
            {
                s_TargetOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("targetOptions"));
            }

            if (null == s_TargetOptions)
            {
                // GetDevice("tvos") provides the options when no targetOptions variable exists.
                s_TargetOptions = BuildEnv.GetDevice("tvos", false);
            }

            // we may also need to do this for download and install
            if (!_suppressBuild)
            {
                tvosInitialSetup(workingFolder, remote_install_path);
            }

            // Macro expansion after building the tvOS path, then "~/" rewriting for the SSH home.
            string output_dir = BuildEnv.MacroExpand(tvosGetOutputDir(PlatformOptions)).Replace("~/", SSH.s_putty.homedir + "/");

            StringBuilder sb = new StringBuilder();

            bool tunnel_open = false;

            // discover the XCode launch script
            string xcode_app_path = RunCommandOnMac(workingFolder, "xcode-select -p | sed 's/.app.*/.app/'", true);

			Console.WriteLine("_dir is " + _dir);
			Console.WriteLine("output_dir is" + output_dir);
			
            // If we are switching between simulator and device we have to clean first
            string options = " ";
            // Switching devices adds a clean action, used by the simulator destination only.
            if (lastTargetDevice != targetDevice)
            {
                options = " clean ";
            }

            // The procedure to send and build is different if we are rerunning the app (not sending)
            if (!Program.IsRerun)
            {
                // Prepares the staging folders and removes any stale .app, as on iOS.
                RunCommandOnMac(workingFolder, "mkdir -p " + Utils.BashEscapeString(output_dir), true);
                RunCommandOnMac(workingFolder, "mkdir -p " + Utils.BashEscapeString(output_dir) + "/" + projectName + "FromPC", true);
                RunCommandOnMac(workingFolder, "mkdir -p " + Utils.BashEscapeString(output_dir) + "/" + projectName + "FromPC/" + projectName, true);
                RunCommandOnMac(workingFolder, "rm -rf " + Utils.BashEscapeString(output_dir) + "/" + projectName + ".app", true);

                // generate xcodebuild script
                sb.Clear();

                sb.AppendLine("CODE_SIGN_IDENTITY=" + _certificate);
                if (!_podfilePresent) {
                    // Build products go to the project subfolder only when no Podfile is present.
                    sb.AppendLine("CONFIGURATION_BUILD_DIR=" + output_dir + "/" + projectName);
                }

                Directory.CreateDirectory(_dir);
                // The xcconfig must sit inside _dir so it travels with the upload.
                File.WriteAllText(Path.Combine(_dir, "__yy_certificate.xcconfig"), sb.ToString());

                // Staging upload, followed by an rsync that copies only changed files into the
                // project folder.
                CopyRecursivelyToMac(workingFolder, _dir, output_dir + "/" + projectName + "FromPC/");

                // teleport it over to the project's 'native runner' folder. This where XCode target requires it
                RunCommandOnMac(workingFolder, "rsync -c -r -l " + Utils.BashEscapeString(output_dir) + "/" + projectName + "FromPC/ "
                                               + Utils.BashEscapeString(output_dir) + "/" + projectName, true);
                
                // A failed pod install returns before Xcode is opened.
                if (_podfilePresent && !PodInstall(PlatformOptions, projectName, "option_tvos_output_dir", tvOSBuilder.TVOS_OUTPUT_MONIKER))
                {
                    return;
                }
            }
            
            string idString = "";
            // Device destination only when building. For example platform "tvOS" and id X gives
            // -destination 'platform=tvOS,id=X'.
            if (s_TargetOptions["type"] as string == "platformdevice_type_device")
            {
                // Avoid building if rerunning the game
                if (!_suppressBuild)
                {
                    idString = "-destination 'platform=" + _platform + ",id=" + targetDevice + "'";
                }
            }
            else // Simulator
            {
                // Adding 'clean' for simulators since they can't be mixed with a previous 'device' build.
                idString = options + "-destination 'platform=" + _platform + " Simulator,id=" + targetDevice + "'";
            }

            // Workspace when CocoaPods are used, otherwise the plain project.
            string projectFile = _podfilePresent ? projectName + ".xcworkspace" : projectName + ".xcodeproj";

            sb.Clear();
            // More than one character means xcode-select returned a usable app path.
            if (xcode_app_path.Length > 1)
            {
                RunCommandOnMac(workingFolder, "cd " + Utils.BashEscapeString(output_dir + "/" + projectName) + "; open  -a '" + xcode_app_path + "' " + Utils.BashEscapeString(projectFile), true);
            }
            else
            {
                RunCommandOnMac(workingFolder, "cd " + Utils.BashEscapeString(output_dir + "/" + projectName) + "; open " + Utils.BashEscapeString(projectFile), true);
            }

            // NOTE : The build uses 'targetOptions' in-general which uses device's specific 'password'.
            if (!_suppressBuild)
            {
                // Wait for the xc* folder that XCode generates when it first opens the project.
                Console.WriteLine("Waiting for XCode to launch...");
                // Waits, without a timeout, for Xcode to create its xc*data folder inside the
                // project.
                RunCommandOnMac(workingFolder, "while [ ! -d  " + Utils.BashEscapeString(output_dir + "/" + projectName + "/" + projectFile) + "/xc*data ]; do sleep 2; done", true);
                Thread.Sleep(1000);

                // NOTE : 'targetOptions' here for Cloud Build iOS device uses device specific 'password' in Cloud Settings while local build uses 'targetOptions'.
                string mac_password = s_TargetOptions.ContainsKey("password") ? s_TargetOptions["password"] as string : "";
                if (s_TargetOptions.ContainsKey("encrypted_password"))
                {
                    mac_password = Utils.Decrypt(s_TargetOptions["encrypted_password"] as string, BuildEnv.License["email"]);
                }

                // Same tunnel-or-IP choice as iOS; with neither available the method returns
                // early.
                if (Program.IsDebug)
                {
                    string debuggerHost;
                    string debuggerPort = BuildEnv.GetVariable("debuggerPort");

                    RunCommandOnMac(workingFolder, "pkill -f 'xcrun devicectl device tunnel'", false);
                    tunnel_open = OpeniOSTunnel(remote_install_path, debuggerPort);
                    if (tunnel_open)
                    {
                        debuggerHost = "127.0.0.1";
                    }
                    else if (!string.IsNullOrEmpty(_debugTargetIP))
                    {
                        debuggerHost = _debugTargetIP;
                    }
                    else
                    {
                        Console.WriteLine("Try a different port, or enter the device IP Address in the iOS Device Editor");
                        Console.WriteLine("Igor complete.");
                        return;
                    }

                    Utils.LaunchIDEDebugger(debuggerHost, yydebugFile, false);
                }


                // Reruns use test-without-building so the existing build is reused.
                string command = Program.IsRerun ? "test-without-building" : "test";

                // Command for tvOS device
                if (s_TargetOptions["type"] as string == "platformdevice_type_device")
                {
                    // Device runs retry only on the unlock message; other errors are rethrown.
                    bool on_retrypoint = true;

                    // errors cause a retried
                    while (on_retrypoint)
                    {
                        string err = "";

                        try
                        {
                            StreamReader shellStream = null;
                            ISSHAsyncResult cmdresult = null;
                            if (!_podfilePresent)
                            {
                                // Builds and tests from the project folder with the uploaded
                                // xcconfig and destination.
                                cmdresult = SSH.s_putty.plink_run_async("cd " + Utils.BashEscapeString(output_dir + "/" + projectName) + "/; " +
                                                                            "security unlock-keychain -p " + QuoteShellArgument(mac_password) + ";" +
                                                                            "xcodebuild -allowProvisioningUpdates -allowProvisioningDeviceRegistration " +
                                                                            "-xcconfig \"" + Utils.BashEscapeString(output_dir + "/" + projectName) + "/__yy_certificate.xcconfig\" " + idString + " " +
                                                                            "-scheme " + projectName + " " + command, out shellStream);
                            }
                            else
                            {
                                // Adds -workspace for Podfile projects.
                                cmdresult = SSH.s_putty.plink_run_async("cd " + Utils.BashEscapeString(output_dir + "/" + projectName) + "/; " +
                                                                            "security unlock-keychain -p " + QuoteShellArgument(mac_password) + ";" +
                                                                            "xcodebuild -allowProvisioningUpdates -allowProvisioningDeviceRegistration " +
                                                                            "-workspace " + Utils.BashEscapeString(output_dir + "/" + projectName + "/" + projectFile) + " " +
                                                                            "-xcconfig \"" + Utils.BashEscapeString(output_dir + "/" + projectName) + "/__yy_certificate.xcconfig\" " + idString + " " +
                                                                            "-scheme " + projectName + " " + command, out shellStream);
                            }

                            // Parses and echoes the build output; an exception here leads to the
                            // catch below.
                            var parser = new XCodeOutputReader(shellStream, cmdresult);
                            parser.Process(Console.Out);
                            // if we get here, then we succeeded.
                            on_retrypoint = false;
                        }
                        catch (Exception e)
                        {
                            on_retrypoint = false;

                            // retries usually require an unlock on the device - also, this code only notifies first time
                            if (e.Message.Contains("Please unlock the device and try again"))
                            {
                                Console.WriteLine("Unlock the Device to run game");
                                on_retrypoint = true; // try again
                            }
                            else
                            {
                                err = e.Message;
                                throw;
                            }
                        }
                        finally
                        {
                            Console.WriteLine(err);
                        }
                    }
                }
                else // Command for tvOS Simulator
                {
                    // One command covers both cases, inserting -workspace only when a Podfile is
                    // present.
                    StreamReader shellStream = null;
                    ISSHAsyncResult cmdresult = null;
                    {
                        cmdresult = SSH.s_putty.plink_run_async("cd " + Utils.BashEscapeString(output_dir) + "/" + projectName + "; " +
                                                                    "security unlock-keychain -p " + QuoteShellArgument(mac_password) + ";" +
                                                                    "xcodebuild -allowProvisioningUpdates -allowProvisioningDeviceRegistration " + (_podfilePresent ? "-workspace " + Utils.BashEscapeString(output_dir + "/" + projectName + "/" + projectFile) + " " : "") +
                                                                    "-xcconfig \"" + Utils.BashEscapeString(output_dir) + "/" + projectName + "/__yy_certificate.xcconfig\" " + idString + " " +
                                                                    "-scheme " + projectName + " " + command, out shellStream);

                    }

                    var parser = new XCodeOutputReader(shellStream, cmdresult);
                    parser.Process(Console.Out);
                }
            }

            if (tunnel_open)
            {
                // Kills the tunnel process started by OpeniOSTunnel, which is still running.
                Console.WriteLine("Closing tunnel...");
                RunCommandOnMac(workingFolder, "pkill -f 'xcrun devicectl device tunnel'", false);
            }

            Console.WriteLine("Igor complete.");
        }

        /// <summary>
        /// Performs a one time creation of folder structure on mac's required for send and xcode builds
        /// </summary>
        public static void
        tvosInitialSetup(
            string workingFolder,
            string remote_install_path)
        {
            // Creates the install folder; harmless if it already exists.
            Console.WriteLine("tvosInitialSetup...");
            RunCommandOnMac(workingFolder, "mkdir -p " + remote_install_path, true);
        }

        /// <summary>
        /// tvOS counterpart of CreateiOSExecutable. It archives with -sdk appletvos, and when no
        /// archive is found it returns false with a message instead of throwing.
        /// </summary>
        public static bool
        CreatetvOSExecutable(
            string		workingFolder,
            string		_dir,
            YYDictionary<string, object>             PlatformOptions,
            string      projectName,
            bool        _suppressBuild,
            string		_certificate,
            bool        _podfilePresent)
        {
            // Supplies the plain password from the last known tvOS device.
            YYDictionary<string, object> lastFoundAppleDevice = BuildEnv.GetDevice("tvos", false);
            Console.WriteLine("CreatetvOSExecutable");
            // Sanitised and stored for s_ProjectName before any remote work.
            projectName = Utils.MakeValidName(projectName);
            s_projectName = projectName;
            // An empty tvOS bundle name throws before anything runs on the Mac.
            if ((PlatformOptions["option_tvos_bundle_name"] as string).Length == 0 )
            {
                throw new Exception("No tvOS package name set");
            }

            // discover the XCode launch script
            string xcode_app_path = RunCommandOnMac(workingFolder, "xcode-select -p | sed 's/.app.*/.app/'", true);

            // No macro expansion here, only the "~/" rewrite.
            string output_dir = tvosGetOutputDir(PlatformOptions).Replace("~/", SSH.s_putty.homedir + "/");

            // kill xcode
            RunCommandOnMac(workingFolder, "osascript -e 'tell app \"Xcode\" to quit'", true);

            // clean and make output directory
            RunCommandOnMac(workingFolder, "mkdir -p \"" + Utils.BashEscapeString(output_dir) + "\"", true);
            RunCommandOnMac(workingFolder, "mkdir -p \"" + Utils.BashEscapeString(output_dir) + "/" + projectName + "FromPC\"", true);

            // generate xcodebuild script
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("CODE_SIGN_IDENTITY=" + _certificate);
            // Build products go straight into output_dir.
            sb.AppendLine("CONFIGURATION_BUILD_DIR=" + output_dir);

            Directory.CreateDirectory(_dir);
            // Kept inside _dir so it is uploaded with the project.
            File.WriteAllText(Path.Combine(_dir, "__yy_certificate.xcconfig"), sb.ToString());

            // pscp dir path and .xcconfig file
            CopyRecursivelyToMac(workingFolder, _dir, output_dir + "/" + projectName + "FromPC/");

            // teleport it over to the project's 'native runner' folder. This where XCode target requires it
            RunCommandOnMac(workingFolder, "rsync -c -r -l " + Utils.BashEscapeString(output_dir) + "/" + projectName + "FromPC/ "
                                           + Utils.BashEscapeString(output_dir + "/" + projectName), true);

            // YEP We need to build an archive target now  "xcodebuild xcodebuild archive -project PROJECT -scheme SCHEME" and *xcarchive to project root
            if (!_podfilePresent)
            {
                if (!_suppressBuild)
                {
                    // NOTE : 'targetOptions' here for Cloud Build iOS device uses device specific 'password' in Cloud Settings while local build uses 'targetOptions'.
                    string mac_password = lastFoundAppleDevice.ContainsKey("password") ? lastFoundAppleDevice["password"] as string : "";
                    // The null check covers callers that never loaded target options.
                    if (s_TargetOptions != null && s_TargetOptions.ContainsKey("encrypted_password"))
                    {
                        mac_password = Utils.Decrypt(s_TargetOptions["encrypted_password"] as string, BuildEnv.License["email"]);
                    }

                    StreamReader shellStream = null;

                    // Unlocks only with a non-blank password, then archives for appletvos.
                    var result = SSH.s_putty.plink_run_async("cd " + Utils.BashEscapeString(output_dir + "/" + projectName) + "/; " +
                                            (string.IsNullOrWhiteSpace(mac_password) ? "" : "security unlock-keychain -p " + QuoteShellArgument(mac_password) + ";") +
                                            "xcodebuild -allowProvisioningUpdates -allowProvisioningDeviceRegistration -sdk appletvos " +
                        "-allowProvisioningUpdates -xcconfig \"" + Utils.BashEscapeString(output_dir + "/" + projectName) + "/__yy_certificate.xcconfig\" -scheme " + projectName + " archive ; ", out shellStream);

                    var parser = new XCodeOutputReader(shellStream, result);
                    parser.Process(Console.Out);

                    // trying to open an archive requires us to find the archive first.
                    sb.Clear();

                    // Archives named after the project, newest first.
                    SSH.s_putty.plink_get_output("find ~/Library/Developer/Xcode/Archives -name '" + projectName + "*.xcarchive' -print0 | xargs -0 ls -d -t",
                                   sb, true);

                    string list_result = sb.ToString().Trim();

                    if (0 == list_result.Length)
                    {
                        // A missing archive returns false here, whereas the iOS version throws.
                        Console.WriteLine("Unable to find archive please fix any errors. ");
                        return false;
                    }

                    // there's probably a better way of doing this. :)
                    string archive_path = list_result.Split('\n')[0];

                    // Strips a carriage return left on the first listed path.
                    archive_path = archive_path.Replace("\r", "");

                    Console.WriteLine("Found archive " + archive_path);

                    if (xcode_app_path.Length < 1)
                    {
                        RunCommandOnMac(workingFolder, "cd " + Utils.BashEscapeString(output_dir) + "/" + projectName + "; open '" + archive_path + "'; ", true);
                    }
                    else
                    {
                        RunCommandOnMac(workingFolder, "cd " + Utils.BashEscapeString(output_dir) + "/" + projectName + "; open -a '" + xcode_app_path + "' '" + archive_path + "'; ", true);
                    }

                    Console.WriteLine("Package now open in Xcode Organizer on Mac.");
                }
                else
                {
                    // Open target project, if Xcode path is specified use that else use default.
                    if (xcode_app_path.Length < 1)
                    {
                        RunCommandOnMac(workingFolder, "cd " + Utils.BashEscapeString(output_dir + "/" + projectName) + "/; open " + projectName + ".xcodeproj; while [ ! -d  " + Utils.BashEscapeString(output_dir + "/" + projectName) + "/" + projectName + ".xcodeproj/xc*data ]; do sleep 2; done;", true);
                    }
                    else
                    {
                        RunCommandOnMac(workingFolder, "cd " + Utils.BashEscapeString(output_dir + "/" + projectName) + "/; open -a '" + xcode_app_path + "' " + projectName + ".xcodeproj; while [ ! -d  " + Utils.BashEscapeString(output_dir + "/" + projectName) + "/" + projectName + ".xcodeproj/xc*data ]; do sleep 2; done;", true);
                    }
                }
            }

            // Reached after success or a Podfile skip, so a false return does not by itself signal
            // failure.
            return false;
        }

    }
}
