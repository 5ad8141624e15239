using System.IO;

namespace Igor.Builders.Mac
{
	/// <summary>
	/// Packages a VM build on the Mac: installs the runner and the app-making tool there, makes
	/// the app from the runner and the compiled game, then brings it back as a zip or a disk image.
	/// </summary>
	class VMAppBuilder : BaseAppBuilder
	{
		public override void Package(PackageType packageType, YYDictionary<string, object> platformOptions, string remoteInstallDirectory, string password, BaseTargetBuilder _builder)
		{
			base.Package(packageType, platformOptions, remoteInstallDirectory, password, _builder);

			string runtimeLocation = BuildEnv.GetVariable("runtimeLocation");
			string outputFolder = BuildEnv.GetVariable("outputFolder");
			string targetFile = BuildEnv.GetVariable("targetFile");

			MacUtils.InstallRunnerOnMac(runtimeLocation, outputFolder, RemoteInstallDirectory, PlatformOptions);
			// On the Mac the tool is used from the runtime folder.
			if (!Program.s_runningOnMac)
			{
				MacUtils.InstallAppOvenOnMac(runtimeLocation, outputFolder, RemoteInstallDirectory);
			}

			Builder.PrePackageStep();
			MacUtils.CreateMacExecutable(runtimeLocation, Path.Combine(outputFolder, (BuildEnv.Macros["project_name"] as string) + ".zip"), Path.Combine(outputFolder, "options.ini"), PlatformOptions, RemoteInstallDirectory, Password);
			Builder.PostPackageStep();

			if (packageType == PackageType.Dmg)
			{
				PackageInstallerBackgroundOptions();
			}
			MacUtils.CopyAPPFromMacTo(runtimeLocation, outputFolder, targetFile, PlatformOptions, Password, packageType == PackageType.Zip);
			Program.Manifest.Add(targetFile);
		}
	}
}
