/*
 * Packages a YYC-compiled Mac project by driving a remote Mac over SSH through the shared
 * SSH.s_putty helper. Package runs the base setup, derives path properties from the build
 * environment, creates remote folders, writes a local xcconfig, uploads the project and icon, and
 * syncs them into the remote build folder. Xcode then runs a clean and an archive with the Builder
 * hooks around it, the newest archive's .app is copied out, and the result becomes either a zip
 * copied back to the PC or a DMG. Every step reads the properties PreparePathVariables sets, so
 * that call has to come first.
 */
using System;
using System.IO;
using System.Text;

namespace Igor.Builders.Mac
{
	class YYCAppBuilder : BaseAppBuilder
	{
		/// <summary>
		/// These path properties are set once per Package call by PreparePathVariables and are only
		/// read afterwards.
		/// </summary>
		protected string YYCPath {
			get; private set;
		}

		protected string ProjectName {
			get; private set;
		}

		protected string BashSafeRemoteInstallDirectory {
			get; private set;
		}

		protected string ProjectDirectory {
			get; private set;
		}

		protected string OutputFile {
			get; private set;
		}

		/// <summary>
		/// A packageType other than Zip or Dmg still builds the app and copies it out, but produces
		/// no package.
		/// </summary>
		public override void Package(PackageType packageType, YYDictionary<string, object> platformOptions, string remoteInstallDirectory, string password, BaseTargetBuilder _builder)
		{
			base.Package(packageType, platformOptions, remoteInstallDirectory, password, _builder);

			PreparePathVariables();
			PackageDirectories();
			PackageCertificate();
			PackageXcodeDirectory();

			// The builder hooks bracket only the Xcode build: uploads are finished before the
			// pre-step, and the archive copy happens after the post-step.
			Builder.PrePackageStep();

			PackageXcode();

			Builder.PostPackageStep();

			PackageArchive();

			switch(packageType)
			{
				case PackageType.Zip:
					PackageZip();
					break;
				case PackageType.Dmg:
					PackageDmg();
					break;
			}
		}

		private void PreparePathVariables()
		{
			// With remote directory R and project name Game (if MakeValidName keeps it unchanged),
			// ProjectName is Game and OutputFile is the escaped R followed by /Game.app.
			YYCPath = System.IO.Path.Combine(BuildEnv.GetVariable("outputFolder"), BuildEnv.Macros["project_name"] as string);
			ProjectName = Utils.MakeValidName(System.IO.Path.GetFileName(YYCPath));	// Strip off the .app
			BashSafeRemoteInstallDirectory = Utils.BashEscapeString(RemoteInstallDirectory);
			ProjectDirectory = System.IO.Path.Combine(BuildEnv.GetVariable("outputFolder"), Utils.MakeValidName(BuildEnv.Macros["project_name"] as string));
			// OutputFile is built from the shell-escaped directory, so it is meant for remote
			// commands, not local file APIs.
			OutputFile = BashSafeRemoteInstallDirectory + "/" + ProjectName + ".app";

		}

		void PackageDirectories()
		{
			// ProjectName is the build tree and ProjectName plus FromPC receives the raw upload;
			// mkdir -p lets reruns succeed when both already exist.
			SSH.s_putty.plink("mkdir -p \"" + Utils.BashEscapeString(RemoteInstallDirectory) + "/" + ProjectName + "\"");
			SSH.s_putty.plink("mkdir -p \"" + Utils.BashEscapeString(RemoteInstallDirectory) + "/" + ProjectName + "FromPC\"");
		}

		void PackageCertificate()
		{
			// The file is written into the local project folder before PackageXcodeDirectory
			// uploads it, so the archive step finds it as __yy_certificate.xcconfg inside the
			// remote project folder; FileMode.Create overwrites any earlier copy.
			System.IO.FileStream fout = System.IO.File.Open(Path.Combine(ProjectDirectory, "__yy_certificate.xcconfg"), FileMode.Create);
			System.IO.StreamWriter fout_xcconfig = new System.IO.StreamWriter(fout);
			// Keep RemoteInstallDirectory as a standard Windows path
			fout_xcconfig.WriteLine("CONFIGURATION_BUILD_DIR=" + RemoteInstallDirectory);
			fout_xcconfig.Close();
			fout.Close();
		}

		void PackageXcodeDirectory()
		{
			// The upload goes to the FromPC staging folder, the icon is generated there, and rsync
			// -c then copies only files whose checksums differ into the build folder, keeping
			// symlinks as links.
			SSH.s_putty.pscp(ProjectDirectory + "/", RemoteInstallDirectory + "/" + ProjectName + "FromPC/", true);
			PackageIcon();
			SSH.s_putty.plink("rsync -c -r -l " + BashSafeRemoteInstallDirectory + "/" + ProjectName + "FromPC/ " + BashSafeRemoteInstallDirectory + "/" + ProjectName);
		}

		void PackageIcon()
		{
			string sanitizedProjectName = Utils.MakeValidName(System.IO.Path.GetFileName(ProjectDirectory));

			// Copy the icon generation script to the remote host
			string localInstallIconCreateScript = System.IO.Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "yyc", "mac", "bin", "iconcreate.sh");
			string remoteIconCreateScript = BashSafeRemoteInstallDirectory + "/iconcreate.sh";
			SSH.s_putty.pscp(localInstallIconCreateScript, remoteIconCreateScript, false);

			// Copy the source icon png to the remote host
			string localSourceIconPng = System.IO.Path.GetFullPath(BuildEnv.MacroExpand(PlatformOptions["option_mac_icon_png"] as string, null));
			// Backslashes become forward slashes before the path is handed to pscp.
			localSourceIconPng = localSourceIconPng.Replace('\\', '/');

			SSH.s_putty.pscp(localSourceIconPng, BashSafeRemoteInstallDirectory + "/icon512.png", false);
			SSH.s_putty.plink("chmod +x " + BashSafeRemoteInstallDirectory + "/iconcreate.sh");
			// The script gets the uploaded png and an output path under Supporting Files, with the
			// space escaped for the remote shell; it writes into the staging copy, so the later
			// rsync carries the icon into the build folder.
			SSH.s_putty.plink(BashSafeRemoteInstallDirectory + "/iconcreate.sh " + BashSafeRemoteInstallDirectory + "/icon512.png " + BashSafeRemoteInstallDirectory + "/" + sanitizedProjectName + "FromPC/" + sanitizedProjectName + "/Supporting\\ Files/icon.icns");
		}

		void PackageXcode()
		{
			// build the damned project
			SSH.s_putty.plink("cd " + BashSafeRemoteInstallDirectory + "/" + ProjectName + "; " +
                              "if [ ! -d  " + ProjectName + ".xcodeproj/xc*data ]; then " +			// Check if a .xc*data directory exists within the .xcodeproj folder
                              "  open " + ProjectName + ".xcodeproj; " +						// Open the .xcodeproj folder in Xcode and have it perform any first run tasks and data generation.
                              "  while [ ! -d  " + BashSafeRemoteInstallDirectory + "/" + ProjectName + "/" + ProjectName + ".xcodeproj/xc*data ]; do sleep 2; done; " +		// Wait until the .xc*data directory appears.
                              "fi;"							// This script will return immediately for a second or subsequent run.
                             );
			// Clean and archive share these parameters, and each runs in a shell that first
			// unlocks the keychain; the archive run starts only after the clean reader's Process
			// call returns.
			string buildParams = "ONLY_ACTIVE_ARCH=NO" + " -destination generic/platform=macos";
			System.IO.StreamReader output = null;
			ISSHAsyncResult asyncResult = SSH.s_putty.plink_run_async("cd " + BashSafeRemoteInstallDirectory + "/" + ProjectName + "; " + MacUtils.GetSecurityUnlockCommand(Password) + ";xcodebuild -allowProvisioningUpdates -allowProvisioningDeviceRegistration " + buildParams + " clean;", out output);
			XCodeOutputReader cleanReader = new XCodeOutputReader(output, asyncResult);
			cleanReader.Process(Console.Out);

			// The archive uses the xcconfig uploaded with the project and a scheme named after
			// ProjectName.
			asyncResult = SSH.s_putty.plink_run_async("cd " + BashSafeRemoteInstallDirectory + "/" + ProjectName + "; " + MacUtils.GetSecurityUnlockCommand(Password) + ";xcodebuild -allowProvisioningUpdates -allowProvisioningDeviceRegistration " + buildParams + " -xcconfig \"" + BashSafeRemoteInstallDirectory + "/" + ProjectName + "/__yy_certificate.xcconfg\" -scheme " + ProjectName + " archive;", out output);
			XCodeOutputReader archiveReader = new XCodeOutputReader(output, asyncResult);
			archiveReader.Process(Console.Out);

			// Clears the .app from the install directory so PackageArchive copies in a fresh one.
			string remoteAppPath = RemoteInstallDirectory + "/" + ProjectName + ".app";
			SSH.s_putty.plink("rm -rf " + Utils.BashEscapeString(remoteAppPath));
		}

		void PackageArchive()
		{
			StringBuilder remoteOut = new StringBuilder();
			// Find latest .xcarchive path so we know where the .app is
			SSH.s_putty.plink_get_output("find ~/Library/Developer/Xcode/Archives -name '" + ProjectName + "*.xcarchive' -print0 | xargs -0 ls -d -t", remoteOut);

			// find lists every matching archive and ls -t orders them newest first; an empty
			// result throws, and otherwise the first line is taken.
			string archivePath = remoteOut.ToString().Trim();
			if (archivePath.Length == 0)
				throw new Exception("could not find archive");
			archivePath = archivePath.Split('\n')[0]; //latest archive
			// Removes carriage returns that the remote output can leave on the line.
			archivePath = archivePath.Replace("\r", "");

			System.Console.WriteLine("Found archive " + archivePath);

			// Copies the app from the archive's Products/Applications folder into the install
			// directory, which is the path OutputFile names.
			SSH.s_putty.plink("cp -r " + Utils.BashEscapeString(archivePath) + "/Products/Applications/" + ProjectName + ".app " + MacBuilder.FixSpaces(RemoteInstallDirectory));
		}

		void PackageDmg()
		{
			// Extra images are uploaded before MacUtils.CopyAPPFromMacTo builds the DMG from the
			// copied app.
			PackageSupportingPlatformOptions();

			string runtimeLocation = BuildEnv.GetVariable("runtimeLocation");
			string yyOutputFolder = BuildEnv.GetVariable("outputFolder");
			string yyTargetFile = BuildEnv.GetVariable("targetFile");

			MacUtils.CopyAPPFromMacTo(runtimeLocation, yyOutputFolder, yyTargetFile, PlatformOptions, Password, false, ProjectName);
		}

		void PackageSupportingPlatformOptions()
		{
			PackageInstallerBackgroundOptions();
			CopyImageToRemote("option_mac_icon_png");
			CopyImageToRemote("option_mac_installer_background_png");
		}

		void CopyImageToRemote(string platformOptionKey)
		{
			// Skips quietly when the key is absent, the value is not a non-blank string, or the
			// macro-expanded file does not exist locally; otherwise it lands in the install
			// directory under its own file name.
			object optionValue = null;
			if (PlatformOptions.TryGetValue(platformOptionKey, out optionValue))
			{
				string imagePath = optionValue as string;
				if (!string.IsNullOrWhiteSpace(imagePath))
				{
					imagePath = BuildEnv.MacroExpand(imagePath).Replace('\\', '/');
					if (File.Exists(imagePath))
					{
						SSH.s_putty.pscp_to_host(null, imagePath, RemoteInstallDirectory + "/" + Path.GetFileName(imagePath));
					}
				}
			}
		}

		void PackageZip()
		{
			// && binds before ||, so this reads as app store build, or sign-in present and true; a
			// kept signature means the app is neither re-signed nor stripped.
			bool bKeepCodeSignature = (bool)PlatformOptions["option_mac_build_app_store"] || PlatformOptions.ContainsKey("option_mac_apple_sign_in") && (bool)PlatformOptions["option_mac_apple_sign_in"];
			if (!bKeepCodeSignature)
			{
				// A non-empty signing identity re-signs the app in place; without one, its
				// _CodeSignature folder is deleted instead.
				if (PlatformOptions.ContainsKey("option_mac_signing_identity") && !String.IsNullOrEmpty(PlatformOptions["option_mac_signing_identity"] as string))
				{
					MacUtils.SignMacApp(OutputFile, Password, PlatformOptions["option_mac_signing_identity"] as string);
				}
				else
				{
					// Remove any code signatures from the remote app directory
					SSH.s_putty.plink("cd ~; rm -r '" + OutputFile + "/Contents/_CodeSignature'", false);
				}
			}

			// Now build the .zip in the parent install directory, and pscp from there
			SSH.s_putty.plink("rm -f \"" + BashSafeRemoteInstallDirectory + "/" + ProjectName + ".zip\"; cd " + MacBuilder.FixSpaces(BashSafeRemoteInstallDirectory) + "; zip -r " + ProjectName + ".zip " + ProjectName + ".app");
			// The zip is created beside the .app after any older zip is removed, then copied to
			// the local targetFile and recorded in the manifest.
			SSH.s_putty.pscp_from(BashSafeRemoteInstallDirectory + "/" + ProjectName + ".zip", BuildEnv.GetVariable("targetFile"));
			Program.Manifest.Add(BuildEnv.GetVariable("targetFile"));

			// Any value Boolean.Parse rejects with FormatException is logged and leaves this at
			// true.
			bool bOpenInFinder = true;
			try
			{
				bOpenInFinder = Boolean.Parse(BuildEnv.GetPlatformSetting("cloud.General Settings.Compiling.OpenPackagesInExplorer", ""));
			}
			catch (System.FormatException except)
			{
				System.Console.WriteLine("Preference 'cloud.General Settings.Compiling.OpenPackagesInExplorer' being ignored - " + except.Message);
			}
			if (bOpenInFinder)
			{
				// open -R reveals the app in Finder on the remote Mac.
				SSH.s_putty.plink("open -R \"" + Utils.BashEscapeString(BashSafeRemoteInstallDirectory) + "/" + ProjectName + ".app\"");
			}
		}
	}
}
