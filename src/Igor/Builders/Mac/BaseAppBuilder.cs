using System.IO;

namespace Igor.Builders.Mac
{
	/// <summary>
	/// What every Mac app builder shares: Package keeps the options, the install directory on the
	/// Mac, the Mac password and the target builder for the steps of the derived builder.
	/// </summary>
	class BaseAppBuilder : IAppBuilder
	{
		protected YYDictionary<string, object> PlatformOptions {
			get; private set;
		}

		protected string RemoteInstallDirectory {
			get; private set;
		}

		protected string Password {
			get; private set;
		}

		protected BaseTargetBuilder Builder {
			get; private set;
		}

		public virtual void Package(PackageType packageType, YYDictionary<string, object> platformOptions, string remoteInstallDirectory, string password, BaseTargetBuilder _builder)
		{
			PlatformOptions = platformOptions;
			RemoteInstallDirectory = remoteInstallDirectory;
			Password = password;
			Builder = _builder;
		}

		/// <summary>
		/// Sends the installer background image to the install directory under the name the disk
		/// image script is given (installer_background.png); without one the script uses none.
		/// </summary>
		protected void PackageInstallerBackgroundOptions()
		{
			object value;
			if (PlatformOptions.TryGetValue("option_mac_installer_background_png", out value) && !string.IsNullOrWhiteSpace(value as string))
			{
				string image = BuildEnv.MacroExpand(value as string).Replace('\\', '/');
				if (File.Exists(image))
				{
					SSH.s_putty.pscp_to_host(null, image, RemoteInstallDirectory + "/installer_background.png");
				}
			}
		}
	}
}
