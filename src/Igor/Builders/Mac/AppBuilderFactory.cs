/*
 * Defines the Mac package formats and the packaging contract an app builder implements.
 */
namespace Igor.Builders.Mac
{
	enum PackageType
	{
		Zip, Dmg
	}

	interface IAppBuilder
	{
		void Package(PackageType packageType, YYDictionary<string, object> platformOptions, string remoteInstallDirectory, string password, BaseTargetBuilder _builder);
	}
}
