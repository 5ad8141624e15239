/*
 * Builds, runs, packages and cleans games for a Linux target machine, which is either this machine
 * or a host reached over SSH. The constructor picks the connection object in SSH.s_putty and works
 * out the install directory on the target. Every later step sends shell commands through plink or
 * plink_async and moves files with pscp or pscp_from. Compile writes options.ini and runs the
 * asset compiler. Run and Package then put the icon and splash into the asset zip, install the
 * runner or build the YYC makefile on the target, and assemble an AppImage or a plain folder or
 * zip. The target CPU type is probed once and cached in m_machineType, which IniFile, Run and
 * Package rely on before they branch on architecture.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;

namespace Igor
{
    class LinuxBuilder : BaseTargetBuilder
    {
        /// <summary>
        /// Returns "llvm-linux" when Program.Runtime is "YYC" and "linux" otherwise.
        /// GetBuildOptions uses the same mapping for its /m= switch.
        /// </summary>
        public override string MachineTypeName()
        {
            string MachineName = "linux";
            if (Program.Runtime == "YYC")
            {
                MachineName = "llvm-linux";
            }

            return MachineName;
        }


        /// <summary>
        /// Set to "localhost" when the device options have no hostname. Run passes it to
        /// LaunchIDEDebugger so the debugger knows which machine runs the game.
        /// </summary>
        private string Pref_LinuxHostName; // hostname we will run to
        /// <summary>
        /// The password and user name are only assigned when a hostname is configured. For local
        /// targets they stay null.
        /// </summary>
        private string Pref_LinuxPassword;
        private string Pref_LinuxUserName;
        /// <summary>
        /// Root folder on the target that holds the runner, the uploaded asset zip, debug.log and
        /// the yyc and vm work folders. Clean deletes this whole folder.
        /// </summary>
        private string linux_install_dir;
        /// <summary>
        /// Cached result of GetTargetMachineType, for example "x86_64", "aarch64", "arm" or
        /// "unknown". Callers fill it lazily when it is empty. All architecture checks compare its
        /// lowercased prefix with "arm" or "aarch", and any other value takes the x86-64 path.
        /// </summary>
        private string m_machineType;

        /// <summary>
        /// SDK root that is used as the chroot for x86-64 AppImage and YYC builds. It is the empty
        /// string when the platform setting is absent.
        /// </summary>
        private string steamrt_sdk_dir;

        /// <summary>
        /// Holds the "linux" device entry: hostname, username, password, encrypted_password and
        /// install_dir.
        /// </summary>
        private YYDictionary<string, object> TargetOptions;
        /// <summary>
        /// Read once here. Only WriteDesktopFile uses this field; the other methods reload the
        /// platform config into a local variable of the same name.
        /// </summary>
        private YYDictionary<string, object> PlatformOptions;

        /// <summary>
        /// The steps run in order. On a Linux host a LocalSSH based on HOME is installed first,
        /// then install_dir from the device options overrides the folder, and finally a configured
        /// hostname replaces the connection with a RealSSH. As a result, a Linux host with a
        /// hostname still builds on the remote machine.
        /// </summary>
        public LinuxBuilder()
        {
            steamrt_sdk_dir = BuildEnv.GetPlatformSetting("machine.Platform Settings.Linux.steamrt_sdk_dir", "");
            this.TargetOptions = BuildEnv.GetDevice("linux", false);

            this.PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));

            // because we need these paths before plink is constructed, we try and recover the hostname from either
            // SSH settings or the platformConfig.json (for local builds)

            if (Program.s_runningOnLinux)
            {
                // A local connection lets all the later plink and pscp calls run the same shell
                // commands on this machine.
                SSH.s_putty = new LocalSSH();
                string homedir = System.Environment.GetEnvironmentVariable("HOME");
                SSH.s_putty.homedir = homedir;
                Console.WriteLine("homedir : " + homedir);
                linux_install_dir = homedir + "/GameMakerStudio2";
            }

            // On a non-Linux host with no install_dir in the device options, the install dir is
            // ~/GameMakerStudio2 on the remote machine (set below once its home is known).
            if (TargetOptions.ContainsKey("install_dir"))
            {
                linux_install_dir = TargetOptions["install_dir"] as string;
            }

            YYDictionary<string, object> MainOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("mainConfig"));
            // No hostname means the target is the local machine, so no connection is created here.
            if (!TargetOptions.ContainsKey("hostname"))
            {
                this.Pref_LinuxHostName = "localhost";
            }
            else
            {
                string _hostName = TargetOptions["hostname"] as string;
                string _userName = TargetOptions["username"] as string;
                // A missing password becomes the empty string. If encrypted_password is present,
                // it takes precedence.
                string _password = (TargetOptions.ContainsKey("password")) ? (TargetOptions["password"] as string) : "";

                if (TargetOptions.ContainsKey("encrypted_password"))
                {
                    // The stored password is decrypted using the licence email as the key.
                    _password = Utils.Decrypt(TargetOptions["encrypted_password"] as string, BuildEnv.License["email"]);
                }

                this.Pref_LinuxHostName = _hostName;
                this.Pref_LinuxPassword = _password;
                this.Pref_LinuxUserName = _userName;

                // create plink
                SSH.s_putty = new RealSSH();
                // The connection object is created and connected before linux_install_dir is
                // resolved, because that step reads its homedir.
                SSH.s_putty.Connect(_userName, _hostName, _password);
                SSH.s_putty.CacheKey(this.Pref_LinuxHostName, this.Pref_LinuxUserName, this.Pref_LinuxPassword);

                // Replace changes every "~/" into the remote home followed by "/". For example,
                // "~/games" with homedir "/home/u" becomes "/home/u/games". When install_dir was
                // not given, the default folder under home is used.
                linux_install_dir = (linux_install_dir ?? "~/GameMakerStudio2").Replace("~/", SSH.s_putty.homedir + "/");
            }
        }

        /// <summary>
        /// Builds options.ini as a [Linux] section plus extension option lines and writes it into
        /// outputFolder. Because it also probes the target, Compile leaves m_machineType filled for
        /// Run and Package.
        /// </summary>
        public void IniFile()
        {
            Console.WriteLine("PlatformOptions");

            // These local copies hide the PlatformOptions field, so the config is re-read from
            // disk on every call.
            YYDictionary<string, object> PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
            YYDictionary<string, object> MainOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("mainConfig"));

            StringBuilder _sb = new StringBuilder();

            _sb.AppendLine("[Linux]");
            _sb.AppendLine("DisplayName=\"" + (PlatformOptions["option_linux_display_name"] as string) + "\"");
            // ToString lets a numeric app id in the main config be written out as text.
            _sb.AppendLine("AppId=\"" + (MainOptions["option_steam_app_id"]).ToString() +  "\"");
            // Only the file name is written and the directory is dropped. For example,
            // "C:\art\icon.png" is written as Icon="icon.png".
            _sb.AppendLine("Icon=\"" + Path.GetFileName(BuildEnv.MacroExpand(PlatformOptions["option_linux_icon"] as string)) + "\"");
            _sb.AppendLine("Splash=\"" + Path.GetFileName(BuildEnv.MacroExpand(PlatformOptions["option_linux_splash_screen"] as string)) + "\"");

            // This runs a remote uname on the first call, so it needs the connection made in the
            // constructor.
            if (string.IsNullOrEmpty(m_machineType))
            {
                m_machineType = GetTargetMachineType();
            }
            // The probe already trims its output. TrimEnd only removes trailing newlines from a
            // value cached by an earlier call.
            _sb.AppendLine("MachineType=\"" + m_machineType.TrimEnd('\n') + "\"");

            List<string> _opts = new List<string>();
            // Extension options arrive as ready-made ini lines and are appended after the Linux
            // keys.
            Program.GameOptions.ProcessExtensionOptions(ref _opts);
            foreach (string _opt in _opts)
            {
                _sb.AppendLine(_opt);
            }

            // write it out
            string outputFile = Path.Combine(BuildEnv.GetVariable("outputFolder"), "options.ini");
            // An old file is removed first, and CreateDirectory does nothing if outputFolder
            // already exists.
            if (File.Exists(outputFile))
            {
                File.Delete(outputFile);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(outputFile));
            File.WriteAllText(outputFile, _sb.ToString());
        }

        /// <summary>
        /// Writes options.ini and then builds the asset compiler command line. The order is: the
        /// base compiler command, /dbgp=port when debugging, /debug when YYDebug is set,
        /// /optionsini quoted, and the build-type arguments for _exe. Run and Compile pass false;
        /// Package passes true.
        /// </summary>
        public void Compile(bool _exe)
        {
            this.IniFile();

            YYDictionary<string, object> PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
            YYDictionary<string, object> MainOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("mainConfig"));

            Console.WriteLine("[Compile] Run asset compiler");

            // This is the same path IniFile just wrote, so the compiler reads the fresh options.
            string outputFile = Path.Combine(BuildEnv.GetVariable("outputFolder"), "options.ini");

            string compilerCommandLine = BuildEnv.GetVariable("assetCompiler");

            if (Program.IsDebug)
            {
                compilerCommandLine = compilerCommandLine + " /dbgp=" + BuildEnv.GetVariable("debuggerPort");
            }
            if (Program.YYDebug)
            {
                compilerCommandLine = compilerCommandLine + " /debug";
            }
            // The trailing space separates the quoted path from the build-type arguments appended
            // on the next line.
            compilerCommandLine = compilerCommandLine + @" /optionsini=""" + outputFile + @""" ";
            compilerCommandLine += BuildEnv.GetBuildTypeCommandline(_exe);

            // The pre- and post-build hooks surround only the asset compiler run, not the ini
            // writing.
            PreBuildStep();
            Program.ExecuteAssetCompiler(compilerCommandLine);
            PostBuildStep();
        }


        /// <summary>
        /// Unzips the asset zip into a sibling folder named after it, for example
        /// out/GameAssetsLinux.zip into out/GameAssetsLinux. It copies the icon to assets/icon.png,
        /// and the splash to assets/splash.png when splash display is on, then zips the folder back
        /// to the same path.
        /// </summary>
        private void CopyIconAndSplash(string _zipfile)
        {
            YYDictionary<string, object> PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));

            string icon = BuildEnv.MacroExpand(PlatformOptions["option_linux_icon"] as string);
            string splash = BuildEnv.MacroExpand(PlatformOptions["option_linux_splash_screen"] as string);

            // The flag is compared with the text "True", which is how a .NET boolean prints. A
            // string value "true" does not match.
            bool displaySplash = PlatformOptions.ContainsKey("option_linux_display_splash")
                && PlatformOptions["option_linux_display_splash"].ToString() == "True";

            string extractFolder = Path.Combine(Path.GetDirectoryName(_zipfile), Path.GetFileNameWithoutExtension(_zipfile));
            // A leftover extract folder is deleted so stale files from an earlier build do not end
            // up in the zip.
            if (Directory.Exists(extractFolder))
            {
                Directory.Delete(extractFolder, true);
            }
            Utils.UnzipFolder(_zipfile, extractFolder);

            // File.Copy without overwrite throws if assets/icon.png already exists in the
            // extracted zip.
            File.Copy(icon, Path.Combine(extractFolder, "assets", "icon.png"));

            if (displaySplash)
            {
                File.Copy(splash, Path.Combine(extractFolder, "assets", "splash.png"));
            }

            Utils.ZipFolder(_zipfile, extractFolder);
        }

        /// <summary>
        /// Picks runner.zip by architecture: "arm*" uses linux/armv7, "aarch*" uses linux/arm64,
        /// and anything else uses linux/runner.zip. It then creates the install folder, uploads the
        /// zip and execute.sh, and unpacks them. The folder must exist before the copies, and unzip
        /// must run before chmod on the runner it extracts.
        /// </summary>
        private void InstallRunnerOnLinux()
        {
            Console.WriteLine("InstallRunnerOnLinux");
            if (string.IsNullOrEmpty(m_machineType))
            {
                m_machineType = GetTargetMachineType();
            }
            string root = BuildEnv.GetVariable("runtimeLocation");
            string zippath = Path.Combine(root, "linux", "runner.zip");
            if (m_machineType.ToLower().StartsWith("arm"))
            {
                zippath = Path.Combine(root, "linux", "armv7", "runner.zip");
            }
            else if (m_machineType.ToLower().StartsWith("aarch"))
            {
                zippath = Path.Combine(root, "linux", "arm64", "runner.zip");
            }

            if (!Program.s_runningOnLinux)
            {
                string _linuxUser = TargetOptions["username"] as string;
                string _hostName = TargetOptions["hostname"] as string;
                string _linuxPass = TargetOptions.ContainsKey("password") ? (TargetOptions["password"] as string) : "";
                if (TargetOptions.ContainsKey("encrypted_password"))
                {
                    _linuxPass = Utils.Decrypt(TargetOptions["encrypted_password"] as string, BuildEnv.License["email"]);
                }
            }

            // With mkdir -p, an existing folder is not an error. BashEscapeString keeps paths with
            // spaces as one argument.
            plink("mkdir -p " + Utils.BashEscapeString(linux_install_dir), true);
            pscp(zippath, linux_install_dir + "/runner.zip");
            pscp(Path.Combine(root, "linux", "execute.sh"), linux_install_dir + "/execute.sh");
            plink("cd " + Utils.BashEscapeString(linux_install_dir) + "; chmod +x execute.sh", true);
            // unzip -o overwrites files left by an earlier install instead of prompting, which a
            // non-interactive session could not answer.
            plink("cd " + Utils.BashEscapeString(linux_install_dir) + "; unzip -o runner.zip", true);
            plink("chmod +x " + Utils.BashEscapeString(linux_install_dir + "/runner"), true);
        }

        /// <summary>
        /// Runs uname -m on the target. A non-zero exit returns "unknown", which later code treats
        /// as x86-64. For "aarch64" it asks getconf LONG_BIT: "64" keeps "aarch64", "32" gives
        /// "arm", which selects the armv7 runner. A failed or other answer also keeps "aarch64".
        /// </summary>
        private string GetTargetMachineType()
        {
            StringBuilder _builder = new StringBuilder();
            string command = "uname -m"; // uname -m gets the hardware name.  aarch64 means "not sure" between 32 bit ARM and 64 bit ARM, so need to find out the "LONG BIT" value as well

            int retval = SSH.s_putty.plink_get_output(command, _builder);
            if (retval != 0)
            {
                return "unknown";
            }
            // Trim removes the newline that the command prints, so the string comparisons below
            // can match exactly.
            string machineType = _builder.ToString().Trim();

            if ("aarch64" == machineType)
            {
                StringBuilder _longBitBuilder = new StringBuilder();
                command = "getconf LONG_BIT";
                retval = SSH.s_putty.plink_get_output(command, _longBitBuilder);
                if (retval == 0)
                { 
                    string longBitResult = _longBitBuilder.ToString().Trim();
                    if ("64" == longBitResult)
                    {
                        return "aarch64"; // 64 bit
                    }
                    else if ("32" == longBitResult)
                    {
                        return "arm"; // 32 bit, but we will abridge the hardware name here to be "arm"
                    }
                }

                // otherwise return the aarch64 default LONG BIT
                return machineType;
            }

            // Values other than aarch64, such as "x86_64" or "armv7l", are returned unchanged.
            return machineType;
        }

        // Managed here so that we can intercept various calls

        private void plink(string command, bool fail_on_error = true)
        {
            SSH.s_putty.plink(command, fail_on_error);
        }

        /// <summary>
        /// Starts the command, copies its output to the console until it completes, and then throws
        /// on a non-zero exit if fail_on_error is set. If plink_run_async returns null, it does
        /// nothing and raises no error.
        /// </summary>
        private void plink_async(string command, bool fail_on_error = true)
        {
            StreamReader result = null;
            ISSHAsyncResult asyncResult = SSH.s_putty.plink_run_async(command, out result);
            if (asyncResult != null)
            {
                Stopwatch stopwatch = new Stopwatch();
                bool done = false;
                while (!done)
                {
                    // The completion flag is set before the read, so one more ReadToEnd drains
                    // output written just before the process ended.
                    if (asyncResult.IsCompleted)
                        done = true;
                    Console.Write(result.ReadToEnd());
                    if (stopwatch.ElapsedMilliseconds > 500)
                    {
                        Thread.Sleep(1);
                        stopwatch.Reset();
                    }
                }
                // The exit code is only checked after the output loop, so the failing command's
                // output is printed before the exception.
                if (fail_on_error && asyncResult.ExitCode != 0)
                {
                    throw new Exception(string.Format("command '{0}' failed with exit status {1}", command, asyncResult.ExitCode));
                }
            }
        }

        private void pscp(string local, string remote, bool recursive = false)
        {
            // deal with the no-recursion case that pscp doesn't implement
            string filename = Path.GetFileName(local);
            if (filename.Contains("*"))
            {
                // Only files directly in the local folder match; GetFiles does not search
                // subfolders here.
                foreach (string _file in Directory.GetFiles(Path.GetDirectoryName(local), filename))
                {
                    pscp(_file, remote, recursive);
                }
                return;
            }

            // deal with the case where we specify a remote directory (no filename)
            if (remote.EndsWith("/") || remote.EndsWith("\\"))
            {
                remote += filename;
            }

            SSH.s_putty.pscp(local, remote, recursive);
        }

        /// <summary>
        /// Copies a file from the target back to this machine. Package uses it to fetch the built
        /// AppImage, zip or YYC executable.
        /// </summary>
        private void pscp_from(string remote, string local)
        {
            SSH.s_putty.pscp_from(remote, local);
        }

        /// <summary>
        /// Copies template.desktop from the runtime over target_filename. It then replaces
        /// YYProjectName and YYDisplayName in that file, using the display name from the
        /// PlatformOptions field.
        /// </summary>
        private void WriteDesktopFile(string target_filename, string projectName)
        {
            YYDictionary<string, string> variableSubstitutions = new YYDictionary<string, string>();

            variableSubstitutions.Add("YYProjectName", projectName);
            variableSubstitutions.Add("YYDisplayName", PlatformOptions["option_linux_display_name"].ToString());

            File.Copy(Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "linux", "template.desktop"), target_filename, true);
            Utils.FileExpandEnvironmentVariables(target_filename, variableSubstitutions, true, false);
        }

        /// <summary>
        /// Assembles work_dir/AppDir on the target. Assets are unpacked into usr/bin, the
        /// executable is copied as usr/bin/projectName, and the icon goes into the hicolor 64x64
        /// folder. The desktop file is written on this machine and uploaded. Then it builds
        /// work_dir/projectName.AppImage. A false package value sets NO_STRIP=1 for the linuxdeploy
        /// run; a true value leaves stripping on.
        /// </summary>
        private void BuildAppImage(string work_dir, string exe_path, string assets_zip_path, string projectName, bool package)
        {
            string local_dir = Path.GetDirectoryName(BuildEnv.GetVariable("compile_output_file_name"));

            // make the AppDir
            plink("cd " + Utils.BashEscapeString(work_dir) + " && rm -rf AppDir", true);
            // The rm -rf on the line above ensures that files from a previous AppDir are not
            // packed into this AppImage.
            plink("cd " + Utils.BashEscapeString(work_dir) + " && mkdir -p AppDir/usr/bin/ AppDir/usr/share/icons/hicolor/64x64/apps/ AppDir/usr/share/applications/", true);

            // copy game assets
            plink("cd " + Utils.BashEscapeString(work_dir + "/AppDir/usr/bin/") + " && unzip -o " + Utils.BashEscapeString(assets_zip_path), true);
            // A packaged build drops game.yydebug unless YYDebug is set. Runs always keep it.
            if (package && !Program.YYDebug)
            {
                plink("rm -f " + Utils.BashEscapeString(work_dir + "/AppDir/usr/bin/assets/game.yydebug"), true);
            }

            // copy the executable
            plink("cp " + Utils.BashEscapeString(exe_path) + " " + Utils.BashEscapeString(work_dir + "/AppDir/usr/bin/" + projectName), true);

            // copy the icon
            plink("cp " + Utils.BashEscapeString(work_dir + "/AppDir/usr/bin/assets/icon.png") + " " + Utils.BashEscapeString(work_dir + "/AppDir/usr/share/icons/hicolor/64x64/apps/" + projectName + ".png"), true);

            // write the desktop file
            string desktopFileSource = Path.Combine(local_dir, projectName + ".desktop");
            // The desktop file is written next to the local compile output and then uploaded into
            // usr/share/applications.
            WriteDesktopFile(desktopFileSource, projectName);
            pscp(desktopFileSource, work_dir + "/AppDir/usr/share/applications/" + projectName + ".desktop");

            // do the package step
            bool isLinux64 = !(m_machineType.ToLower().StartsWith("arm") || m_machineType.ToLower().StartsWith("aarch"));
            // m_machineType must already be set. Run and Package fill it through IniFile or an
            // earlier probe before calling this.
            string NO_STRIP = package ? "" : "NO_STRIP=1";
            // The old AppImage is removed so that a failed build cannot leave a stale file for
            // Package to copy back.
            plink("rm -f " + Utils.BashEscapeString(work_dir + "/" + projectName + ".AppImage"), true);
            // The same uploaded runtime file is used by both branches: through --runtime-file for
            // appimagetool and through LDAI_RUNTIME_FILE for the ARM linuxdeploy call.
            pscp(Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "linux", "appimage-runtime-x86_64"), work_dir + "/AppImage-runtime");

            if (isLinux64)
            {
                // --appimage-extract unpacks linuxdeploy into work_dir/squashfs-root. Next,
                // unshare -mUprf creates private mount and user namespaces with root mapping, so
                // the script can bind-mount work_dir ($1) at /tmp inside the SDK root ($2) and
                // chroot there without privileges. Inside, /tmp/squashfs-root/usr/bin is on PATH,
                // so the extracted linuxdeploy fills AppDir with the SDK's libraries.
                plink("cd " + Utils.BashEscapeString(work_dir) + " && linuxdeploy --appimage-extract", true);

                // use unshare(1) to mount the work directory at /tmp inside the SDK root and run linuxdeploy there
                plink_async(@"unshare -mUprf sh -c 'mount -o bind ""$1"" ""$2/tmp/"" && PATH=""$PATH:/usr/local/sbin:/usr/sbin:/sbin"" " + NO_STRIP + @" chroot ""$2"" /bin/sh -c ""export PATH=/usr/bin:/bin:/tmp/squashfs-root/usr/bin && cd /tmp/ && linuxdeploy --appdir=AppDir/""'  -- " + Utils.BashEscapeString(work_dir) + " " + Utils.BashEscapeString(steamrt_sdk_dir), true);

                // appimagetool runs outside the chroot with --appimage-extract-and-run, which
                // needs no FUSE mount. It packs AppDir into projectName.AppImage.
                plink_async(@"appimagetool --appimage-extract-and-run --runtime-file " + Utils.BashEscapeString(work_dir + "/AppImage-runtime") + " " + Utils.BashEscapeString(work_dir + "/AppDir/") + " " + Utils.BashEscapeString(work_dir + "/" + projectName + ".AppImage"), true);
            }
            else
            {
                // On ARM, linuxdeploy runs directly on the target. OUTPUT names the result, and
                // LDAI_RUNTIME_FILE points at the uploaded runtime.
                plink_async(@"cd " + Utils.BashEscapeString(work_dir) + " && OUTPUT=" + Utils.BashEscapeString(projectName + ".AppImage") + " LDAI_RUNTIME_FILE=AppImage-runtime " + NO_STRIP + @" linuxdeploy --appdir=AppDir/ --output AppImage", true);
            }
        }

        /// <summary>
        /// Uploads headers, the static library for the architecture, the makefile, execute.sh and
        /// the Game folder into linux_install_dir/yyc/FromPC/wd. It runs RemoteBuildStep, mirrors
        /// that folder into yyc/wd, and runs make there with one job per CPU. On x86-64, make runs
        /// inside the SDK chroot with yyc/wd bind-mounted at /tmp.
        /// </summary>
        private void LinuxSendAndBuildMakefile(string _dir)
        {
            string wd = Utils.MakeValidName(BuildEnv.Macros["project_name"] as string);

            if (string.IsNullOrEmpty(m_machineType))
            {
                m_machineType = GetTargetMachineType();
            }

            string root = BuildEnv.GetVariable("runtimeLocation");
            string llvmRemoteDir = linux_install_dir + "/yyc";

            plink("mkdir -p " + Utils.BashEscapeString(llvmRemoteDir + "/FromPC/" + wd), true);
            // This wildcard is expanded locally by pscp, and each header keeps its name because
            // the target ends with "/".
            pscp(Path.Combine(_dir, "*.h"), llvmRemoteDir + "/FromPC/" + wd + "/");

            // Only the final else sets the flag, so "unknown" or "x86_64" builds in the chroot and
            // ARM builds natively.
            bool isLinux64 = false;
            if (m_machineType.ToLower().StartsWith("arm"))
            {
                pscp(Path.Combine(_dir, "libyoyo_yyc-arm.a"), llvmRemoteDir + "/FromPC/" + wd + "/");
            }
            else if (m_machineType.ToLower().StartsWith("aarch"))
            {
                pscp(Path.Combine(_dir, "libyoyo_yyc-arm64.a"), llvmRemoteDir + "/FromPC/" + wd + "/");
            }
            else
            {
                pscp(Path.Combine(_dir, "libyoyo_yyc-x64.a"), llvmRemoteDir + "/FromPC/" + wd + "/");

                isLinux64 = true;
            }



            pscp(Path.Combine(_dir, "makefile"), llvmRemoteDir + "/FromPC/" + wd + "/");
            pscp(Path.Combine(root, "linux", "execute.sh"), llvmRemoteDir + "/FromPC/" + wd + "/");
            plink("chmod +x " + Utils.BashEscapeString(llvmRemoteDir + "/FromPC/" + wd + "/execute.sh"), true);

            plink("mkdir -p " + Utils.BashEscapeString(llvmRemoteDir + "/FromPC/" + wd + "/Game/"), false);
            // The trailing separator gives pscp an empty file name, so the whole Game folder is
            // sent recursively without wildcard or name handling.
            pscp(Path.Combine(_dir, "Game") + Path.DirectorySeparatorChar, llvmRemoteDir + "/FromPC/" + wd + "/Game/", recursive: true);
            RemoteBuildStep(llvmRemoteDir + "/FromPC/" + wd);
            // Without a trailing slash on the source, rsync creates yyc/wd. With -c, files are
            // compared by checksum, so unchanged sources are not rewritten and keep their
            // timestamps, and make rebuilds only what changed.
            plink("rsync -c -r " + Utils.BashEscapeString(llvmRemoteDir + "/FromPC/" + wd) + " " + Utils.BashEscapeString(llvmRemoteDir), true);
            if (isLinux64)
            {
                plink_async(@"unshare -mUprf sh -c 'mount -o bind ""$1"" ""$2/tmp/"" && PATH=""$PATH:/usr/local/sbin:/usr/sbin:/sbin"" chroot ""$2"" /bin/sh -c ""export PATH=/usr/bin:/bin && cd /tmp/ && make -C /tmp/ -j `nproc --all`""' -- " + Utils.BashEscapeString(llvmRemoteDir + "/" + wd) + " " + Utils.BashEscapeString(steamrt_sdk_dir), true);
            }
            else
            {
                // ARM builds run the target's own make on yyc/wd without a chroot.
                plink_async("make -C " + Utils.BashEscapeString(llvmRemoteDir + "/" + wd) + " -j `nproc --all`", true);
            }
        }

        /// <summary>
        /// Joins parts with "/" whatever the host separator, where Path.Combine would use "\" on
        /// Windows. For example, ("/h/u", "yyc", "Game") gives "/h/u/yyc/Game". It does not
        /// normalise, so parts with their own slashes produce doubled slashes, and no extra parts
        /// return _left unchanged.
        /// </summary>
        private string LinuxPathCombine(string _left, params string[] _rhs)
        {
            StringBuilder _builder = new StringBuilder();
            _builder.Append(_left);
            foreach (string _r in _rhs)
            {
                _builder.Append("/");
                _builder.Append(_r);
            }

            return _builder.ToString();
        }

        private string DisplayEnvPreamble()
        {
            // A Linux host gets an empty prefix, so the launch command runs unchanged there. In
            // the Perl text, each apostrophe in the die messages is written as '\'' because the
            // whole script sits inside shell single quotes.
            if (Program.s_runningOnLinux)
            {
                return "";
            }

            // The following perl program works as follows:
            // First read /proc to work out what open displays there are.
            // Then work out which display is the most wanted via a heuristic.
            // Then set DISPLAY and XAUTHORITY appropiately.
            // Then exec into the runner.

            return("perl -e '"
                + "foreach(grep { m|/\\d+$| } glob(\"/proc/*\")) {"
                + "open($s, \"<\", \"$_/status\") and grep { m/^Uid:\\s+$<\\s/ } <$s> or next;"
                + "%pe = map { split(m/=/, $_, 2) } do { local $/ = \"\\0\"; open($e, \"<\", \"$_/environ\") and <$e> };"
                + "if(defined $pe{DISPLAY}) {"
                + "$displays{ $pe{DISPLAY} }++;"
                + "$xauth{ $pe{DISPLAY} } = $pe{XAUTHORITY} if(defined $pe{XAUTHORITY});"
                + "}}"
                + "($d) = sort { $displays{$b} <=> $displays{$a} } keys(%displays);"
                + "die \"Couldn'\\''t identify X server DISPLAY variable\\n\" unless(defined $d);"
                + "$ENV{DISPLAY} = $d;"
                + "$ENV{XAUTHORITY} = $xauth{$d} if(defined $xauth{$d});"
                + "exec(@ARGV);"
                + "die \"Couldn'\\''t execute runner: $!\\n\";"
                + "' -- ");
        }

        /// <summary>
        /// Prints the remote game's output until it exits, passing each non-empty chunk to an
        /// ErrorOutputParser labelled with errorSource. When no output arrives and the game is
        /// still running, it sleeps 100 ms. A null asyncResult returns at once. The exit code is
        /// left to the caller.
        /// </summary>
        private void PumpGameOutputUntilDone(ISSHAsyncResult asyncResult, StreamReader reader, string errorSource)
        {
            if (asyncResult != null)
            {
                Program.ErrorOutputParser errorOutputParser = new Program.ErrorOutputParser(errorSource);
                bool done = false;
                while (!done)
                {
                    if (asyncResult.IsCompleted)
                        done = true;
                    string resultChunk = reader.ReadToEnd();
                    if (resultChunk != "")
                    {
                        Console.Write(resultChunk);
                        errorOutputParser.ParseChunk(resultChunk);
                    }
                    else if (!done)
                    {
                        // avoid burning CPU spinning like crazy
                        System.Threading.Thread.Sleep(100);
                    }
                }
            }
        }

        override public void Compile()
        {
            // A plain compile uses the non-executable build type, the same as Run.
            this.Compile(false);
        }

        /// <summary>
        /// A first run prepares everything: hooks, compile, asset zip, runner or YYC build, upload
        /// and AppImage or unpacked files. It then kills any old copy and starts the game with its
        /// output pumped to the console. With Program.IsRerun it skips straight to the kill and
        /// launch, using what is already on the target.
        /// </summary>
        override public void Run()
        {
            if (!Program.IsRerun)
            {
                PreRunStep();
                this.Compile(false);
            }

            string projectName = Utils.MakeValidName(BuildEnv.Macros["project_name"] as string);

            string workdir;
            string exe_path;
            if (Program.Runtime == "YYC")
            {
                // For YYC, make leaves the executable in yyc/projectName, which is also the work
                // folder. For VM, the shared runner in the install root is copied or packed into
                // vm/projectName.
                workdir = LinuxPathCombine(linux_install_dir, "yyc", projectName);
                exe_path = LinuxPathCombine(workdir, projectName);
            }
            else
            {
                workdir = LinuxPathCombine(linux_install_dir, "vm", projectName);
                exe_path = LinuxPathCombine(linux_install_dir, "runner");
            }
            // A rerun skips Compile, so the machine type may still need probing here.
            if (string.IsNullOrEmpty(m_machineType))
            {
                m_machineType = GetTargetMachineType();
            }
            bool isArm = (m_machineType.ToLower().StartsWith("arm") || m_machineType.ToLower().StartsWith("aarch") );

            string gameFilename = projectName;
            string extraOpts = "";
            if (!isArm)
            {
                gameFilename = projectName + ".AppImage";
                // x86-64 targets start projectName.AppImage with --appimage-extract-and-run, so no
                // FUSE mount is needed. ARM targets run the plain projectName file.
                extraOpts = "--appimage-extract-and-run";
            }

            // This stays 0 on a rerun, so the launch below still happens.
            int pscp_ret = 0;
            if (!Program.IsRerun)
            {
                string projectPath = BuildEnv.GetVariable("projectPath");
                string tempOutputFolder = Path.GetDirectoryName(BuildEnv.GetVariable("compile_output_file_name"));
                string projectFilename = Path.GetFileName(projectPath);
                // Derived from the project file name, for example "MyGame.yyp" becomes MyGame.zip
                // in the compile output folder.
                string outputFilename = Path.ChangeExtension(Path.Combine(tempOutputFolder, projectFilename), "zip");

                // rename game zip to a nicer name for packaging
                string assetsZipPath = Path.Combine(Path.GetDirectoryName(outputFilename), "GameAssetsLinux.zip");
                // File.Move throws if the destination exists, so an older GameAssetsLinux.zip is
                // deleted first.
                if (File.Exists(assetsZipPath))
                {
                    File.Delete(assetsZipPath);
                }
                File.Move(outputFilename, assetsZipPath);

                this.CopyIconAndSplash(assetsZipPath);

                if (Program.Runtime == "YYC")
                {
                    LinuxSendAndBuildMakefile(Path.GetDirectoryName(BuildEnv.GetVariable("compile_output_file_name")));
                }
                else
                {
                    InstallRunnerOnLinux();
                }

                Console.Out.WriteLine("Transferring Assets...");
                // The connection's pscp is called directly so its return code can decide whether
                // the game is launched.
                pscp_ret = SSH.s_putty.pscp(assetsZipPath, LinuxPathCombine(linux_install_dir, Path.GetFileName(assetsZipPath)));

                plink("mkdir -p " + Utils.BashEscapeString(workdir), true);

                if (!isArm)
                {
                    // package is false here, so game.yydebug is kept and linuxdeploy runs with
                    // NO_STRIP=1.
                    BuildAppImage(workdir, exe_path, linux_install_dir + "/GameAssetsLinux.zip", projectName, false);
                }
                else
                {
                    // On ARM, the assets are unpacked straight into the work folder. The VM runner
                    // is copied in beside them, and a YYC executable already sits there from make.
                    plink("cd " + Utils.BashEscapeString(workdir) + " && unzip -o " + Utils.BashEscapeString(linux_install_dir + "/GameAssetsLinux.zip"), true);

                    if (Program.Runtime != "YYC")
                    {
                        plink("cp " + Utils.BashEscapeString(exe_path) + " " + Utils.BashEscapeString(workdir + "/" + gameFilename), true);
                    }
                }
            }

            if (pscp_ret == 0)
            {
                // Execute game via ssh
                Console.WriteLine("\nIgor complete.");

                // Pick up the debugger info
                if (Program.IsDebug)
                {
                    // The debug symbols come from the local asset zip, and the IDE debugger is
                    // pointed at the target host.
                    Utils.ExtractYYDebugFile(Path.Combine(BuildEnv.GetVariable("outputFolder"), "GameAssetsLinux.zip"));
                    string localFileName = Path.Combine(BuildEnv.GetVariable("outputFolder"), "game.yydebug");
                    Utils.LaunchIDEDebugger(Pref_LinuxHostName, localFileName);
                }

                // Errors are ignored because kill fails when pidof finds no running copy.
                plink("kill $(pidof " + Utils.BashEscapeString(gameFilename) + ")", false); // kill the old runner if we forgot to kill it last time

                // Run runner
                string _launchCommand;
                string debugFile = linux_install_dir + "/debug.log";
                string options = " -debugoutput " + Utils.BashEscapeString(debugFile) + " -output " + Utils.BashEscapeString(debugFile);

                // For example, workdir /h/u/vm/Game and gameFilename Game.AppImage give "cd
                // <workdir> && <preamble> ./Game.AppImage --appimage-extract-and-run -debugoutput
                // <log> -output <log>". Both outputs go to debug.log in the install root.
                _launchCommand = "cd {0} && {1} ./{2} " + extraOpts + " " + options;
                _launchCommand = String.Format(_launchCommand, Utils.BashEscapeString(workdir), DisplayEnvPreamble(), Utils.BashEscapeString(gameFilename));

                this.PostRunStep(); // do here to prevent killing of the app

                // Pump the output
                StreamReader result = null;
                ISSHAsyncResult asyncResult = SSH.s_putty.plink_run_async(_launchCommand, out result);

                // Print everything we're sent to the screen until the process exits
                PumpGameOutputUntilDone(asyncResult, result, "Runner");
                // A non-zero game exit is printed with the full command and ends the program with
                // status 1.
                if (asyncResult.ExitCode != 0)
                {
                    Console.WriteLine(string.Format("{0} exited with non-zero status ({1})", _launchCommand, asyncResult.ExitCode));
                    Program.Exit(1);
                }
            }
        }

        /// <summary>
        /// Compile(true) runs first and also fills m_machineType through IniFile, which the ARM
        /// check below needs. A name ending in ".AppImage" builds an AppImage on the target. Any
        /// other name builds a zip on this machine, fixes the executable's permissions on the
        /// target, and copies the zip back. packageFile is deleted first so the final existence
        /// check reflects this run only.
        /// </summary>
        override public void Package()
        {
            // run the Asset Compiler and compile
            this.Compile(true);

            string packageFile = BuildEnv.GetVariable("targetFile");
            // Launching needs the variable to be present and to parse as a boolean. bool.Parse
            // throws on any other text.
            bool launchPackage = BuildEnv.HasVariable("package_launch") && bool.Parse(BuildEnv.GetVariable("package_launch"));
            if (File.Exists(packageFile))
            {
                File.Delete(packageFile);
            }

            // rename game zip to a nicer name for packaging
            string projectPath = BuildEnv.GetVariable("projectPath");
            string tempOutputFolder = Path.GetDirectoryName(BuildEnv.GetVariable("compile_output_file_name"));
            string projectFilename = Path.GetFileNameWithoutExtension(projectPath);
            string outputFilename = Path.Combine(tempOutputFolder, projectFilename) + ".zip";
            string assetsZipPath = Path.Combine(Path.GetDirectoryName(outputFilename), "GameAssetsLinux.zip");
            if (File.Exists(assetsZipPath))
            {
                File.Delete(assetsZipPath);
            }
            File.Move(outputFilename, assetsZipPath);

            this.CopyIconAndSplash(assetsZipPath);

            string projectName = Utils.MakeValidName(BuildEnv.Macros["project_name"] as string);
            // The comparison is case-sensitive, so a ".appimage" name takes the zip route.
            bool useAppImage = Path.GetExtension(packageFile) == ".AppImage";

            // ARM targets cannot produce AppImages. The build stops with status 1 after the asset
            // zip has been prepared.
            if ((m_machineType.ToLower().StartsWith("arm") || m_machineType.ToLower().StartsWith("aarch")) && useAppImage)
            {
                Console.WriteLine("Igor complete.");
                Console.Out.WriteLine(Program.IDEErrorString + "failed to create package: " + packageFile);
                Console.Out.WriteLine("AppImage is not yet supported on ARM - please create a Zip package instead");
                Program.Exit(1);
            }

            string workdir;
            string exe_path;
            if (Program.Runtime == "YYC")
            {
                // YYC is built on the target before the format branch, because both formats take
                // the executable from yyc/projectName.
                LinuxSendAndBuildMakefile(Path.GetDirectoryName(BuildEnv.GetVariable("compile_output_file_name")));

                workdir = LinuxPathCombine(linux_install_dir, "yyc", projectName);
                exe_path = LinuxPathCombine(workdir, projectName);
            }
            else
            {
                workdir = LinuxPathCombine(linux_install_dir, "vm", projectName);
                exe_path = LinuxPathCombine(linux_install_dir, "runner");
            }

            if (useAppImage)
            {
                if (Program.Runtime != "YYC")
                {
                    this.InstallRunnerOnLinux();
                }

                // PrePackageStep runs after the runner install and before the AppImage is
                // assembled.
                this.PrePackageStep();

                plink("mkdir -p " + Utils.BashEscapeString(workdir), true);
                // Unlike Run, the asset zip is uploaded into the work folder rather than the
                // install root.
                pscp(assetsZipPath, LinuxPathCombine(workdir, "GameAssetsLinux.zip"));
                // package is true, so binaries are stripped and game.yydebug is removed unless
                // YYDebug is set.
                BuildAppImage(workdir, exe_path, LinuxPathCombine(workdir, "GameAssetsLinux.zip"), projectName, true);
                pscp_from(LinuxPathCombine(workdir, projectName + ".AppImage"), packageFile);

                this.PostPackageStep();

                Program.Manifest.Add(packageFile);

                if (launchPackage)
                {
                    // The fetched AppImage is sent back to the install root and made executable
                    // before it is launched with the display preamble.
                    string remoteAppImage = LinuxPathCombine(linux_install_dir, projectName + ".AppImage");
                    pscp(packageFile, remoteAppImage);
                    plink("chmod +x " + Utils.BashEscapeString(remoteAppImage), true);
                    StreamReader result = null;
                    ISSHAsyncResult asyncResult = SSH.s_putty.plink_run_async(DisplayEnvPreamble() + Utils.BashEscapeString(remoteAppImage), out result);
                    // Print everything we're sent to the screen until the process exits
                    PumpGameOutputUntilDone(asyncResult, result, "Runner");
                }
            }
            else
            {
                // The zip is assembled on this machine. The assets are extracted, the debug file
                // is dropped unless YYDebug is set, and the executable is added under
                // validProjectName. A YYC executable is fetched from the target; a VM runner is
                // taken from the local runner.zip for the architecture, with runner.map removed.
                string validProjectName = Utils.MakeValidNameNoSquareBrackets(BuildEnv.Macros["project_name"] as string);
                string packageFolder = Path.Combine(tempOutputFolder, "package");
                if (Directory.Exists(packageFolder))
                {
                    // The old package folder contents are cleared so stale files are not zipped.
                    Utils.DeleteFiles(packageFolder);
                }
                Utils.ForceDirectories(packageFolder);
                Utils.ExtractZipFile(assetsZipPath, packageFolder);

                if (!Program.YYDebug)
                {
                    Utils.DeleteFiles(packageFolder, "game.yydebug");
                }

                // copy the runner into place and rename the zip to the project name
                if (Program.Runtime == "YYC")
                {
                    pscp_from(LinuxPathCombine(workdir, projectName), Path.Combine(packageFolder, validProjectName));
                }
                else
                {
                    string root = Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "linux");
                    string runnerZipPath; // Default 64bit
                    if (m_machineType.ToLower().StartsWith("arm"))
                    {
                        runnerZipPath = Path.Combine(root, "armv7", "runner.zip");
                    }
                    else if (m_machineType.ToLower().StartsWith("aarch"))
                    {
                        runnerZipPath = Path.Combine(root, "arm64", "runner.zip");
                    }
                    else
                    {
                        runnerZipPath = Path.Combine(root, "runner.zip");
                    }

                    Utils.ExtractZipFile(runnerZipPath, packageFolder);
                    Utils.DeleteFiles(packageFolder, "runner.map");
                    File.Move(Path.Combine(packageFolder, "runner"), Path.Combine(packageFolder, validProjectName));
                }

                this.PrePackageStep();

                string newZipName = validProjectName + ".zip";
                string newZipPath = Path.Combine(tempOutputFolder, newZipName);
                // The zip is built locally with the executable inside. The following steps run on
                // the target.
                Utils.MakeZipFile(packageFolder, newZipPath, "");

                this.PostPackageStep();

                Console.Out.WriteLine("Transferring package to linux target");

                plink("mkdir -p " + Utils.BashEscapeString(linux_install_dir), true);
                pscp(newZipPath, LinuxPathCombine(linux_install_dir, newZipName));
                // Only the executable is extracted on the target. After chmod +x, zip -g stores it
                // back with the execute permission set there, and the updated zip is copied back
                // over packageFile.
                plink("cd " + Utils.BashEscapeString(linux_install_dir) + " && unzip -o " + Utils.BashEscapeString(newZipName) + " " + Utils.BashEscapeString(validProjectName), true);
                plink("cd " + Utils.BashEscapeString(linux_install_dir) + " && chmod +x " + Utils.BashEscapeString(validProjectName), true);
                plink("cd " + Utils.BashEscapeString(linux_install_dir) + " && zip -g " + Utils.BashEscapeString(newZipName) + " " + Utils.BashEscapeString(validProjectName), true);

                // copy the package back
                pscp_from(LinuxPathCombine(linux_install_dir, newZipName), packageFile);
                Program.Manifest.Add(packageFile);
                if (launchPackage)
                {
                    string remoteZip = LinuxPathCombine(linux_install_dir, projectName + ".zip");
                    pscp(packageFile, remoteZip);
                    // Unpacks the package into a fresh mktemp folder and starts the executable
                    // through the display preamble. Steps are chained with &&, so the folder is
                    // removed only after unzip and the game both succeed.
                    string launchCmd = "dir=\"$(mktemp -d)\"; echo \"Running game from $dir\"; unzip -d \"$dir\" " + Utils.BashEscapeString(remoteZip)
                        + " && " + DisplayEnvPreamble() + "\"${dir}/\"" + Utils.BashEscapeString(validProjectName)
                        + " && rm -rf \"$dir\"";
                    StreamReader result = null;
                    ISSHAsyncResult asyncResult = SSH.s_putty.plink_run_async(launchCmd, out result);
                    // Print everything we're sent to the screen until the process exits
                    PumpGameOutputUntilDone(asyncResult, result, "Runner");
                }
            }

            Console.WriteLine("\nIgor complete.");
            // Success is judged only by whether packageFile now exists on this machine.
            if (File.Exists(packageFile))
            {
                Console.Out.WriteLine("Created package: " + packageFile);
            }
            else
            {
                Console.Out.WriteLine(Program.IDEErrorString + "failed to create package: " + packageFile);
            }
        }

        /// <summary>
        /// On a non-Linux host, the base class cleans on the host. On a Linux host, the project
        /// cache folder is deleted through the shell, and a relative cache name is placed under the
        /// asset compiler cache directory. Both paths then delete the whole install folder on the
        /// target.
        /// </summary>
        override public void Clean()
        {
            this.PreCleanStep();

            if (!Program.s_runningOnLinux)
            {
                base.Clean(); // default behavior of LLVM cleaning is to do it on host, not on target
            }
            else
            {
                // Delete the packages directory
                string tempPath = BuildEnv.Macros["project_cache_directory_name"] as string;
                if (!Path.IsPathRooted(tempPath))
                {
                    tempPath = Path.Combine(BuildEnv.Macros["asset_compiler_cache_directory"] as string, BuildEnv.Macros["project_cache_directory_name"] as string);
                }
                SSH.s_putty.plink("rm -rf " + Utils.BashEscapeString(tempPath), true);
            }

            SSH.s_putty.plink("rm -rf " + Utils.BashEscapeString(linux_install_dir), true);

            this.PostCleanStep();
        }

        /// <summary>
        /// After the base code clean, a YYC build also deletes yyc/wd/Game and yyc/wd/out on the
        /// target. The FromPC upload folder and the other build files stay in place.
        /// </summary>
        override public void CleanCode()
        {
            this.PreCleanStep();

            base.CleanCode();

            // also need to delete the generated YYC files
            if (Program.Runtime == "YYC")
            {
                string wd = Utils.MakeValidName(BuildEnv.Macros["project_name"] as string);
                string compile_dir = LinuxPathCombine(linux_install_dir, "yyc", wd, "Game");
                SSH.s_putty.plink("rm -rf " + Utils.BashEscapeString(compile_dir), true);

                string output_dir = LinuxPathCombine(linux_install_dir, "yyc", wd, "out");
                SSH.s_putty.plink("rm -rf " + Utils.BashEscapeString(output_dir), true);
            }

            this.PostCleanStep();
        }

        override public bool RequiresLocalSettings()
        {
            // This target needs no local settings.
            return false;
        }

        /// <summary>
        /// Builds the asset compiler arguments in this order: the common options, /m and /tgt,
        /// /studio, /nodnd, /cfg, /o, /sh=True, /optionsini at outputFolder/options.ini (the file
        /// IniFile writes), then /baseproject and finally the project path. For example, runtime
        /// "YYC" gives /m=llvm-linux plus /llvmSource="&lt;runtimeLocation&gt;/yyc/", and any other
        /// runtime gives /m=linux plus /cvm.
        /// </summary>
        public static string GetBuildOptions(string active_config, string runtime)
        {
            string settings = string.Format(@"/cfg=""{0}""", active_config);

            string MachineName = "linux";
            if (runtime == "YYC")
            {
                MachineName = "llvm-linux";
            }
            string target = string.Format("/m={1} /studio /tgt={0}", Targets.TargetMask["linux"], MachineName);
            if (runtime == "YYC")
            {
                // runtimeLocation is read from BuildEnv.variables directly here, while other
                // settings use GetVariable.
                target += string.Format(" /llvmSource=\"{0}/yyc/\" ", BuildEnv.variables["runtimeLocation"]);
            }

            string show = "True";
            string baseproject = Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "BaseProject", "BaseProject.yyp");

            // build compiler command
            string projectPath = BuildEnv.GetVariable("projectPath");
            string outputfolder = BuildEnv.GetVariable("outputFolder");

            string outputInfo = $"{Program.CommonBuildOptions} {target} /nodnd {settings} /o=\"{outputfolder}\" /sh={show} /optionsini=\"{Path.Combine(outputfolder, "options.ini")}\" ";

            // VM doesn't require any player files
            if (runtime != "YYC")
            {
                outputInfo += " /cvm ";
            }

            // The project path is quoted and placed last, after the /baseproject switch.
            outputInfo += @"/baseproject=""" + baseproject + @""" """ + projectPath + @"""";

            return outputInfo;
        }
    }
}
