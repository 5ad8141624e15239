/*
 * Declares a four-level verbosity enum ordered None to Extra, and a static class of string
 * constants, one identifier per target platform module.
 */
namespace Igor
{
	enum eVerbosityLevel
	{
		None,
		Minimal,
		Normal,
		Extra,
	}

	/// <summary>
	/// Being const, these strings are copied into calling assemblies at compile time, so changing
	/// one requires rebuilding its users.
	/// </summary>
	public static class Modules
	{
		public const string kAmazonFire = "amazonfire";
		public const string kMac = "mac";
		public const string kWindowsDesktop = "windows";
		public const string kIOS = "ios";
		public const string kAndroid = "android";
		public const string kHTML5 = "html5";
		public const string kLinux = "linux";
		public const string kPS4 = "ps4";
		public const string kPS5 = "ps5";
		public const string kXBoxOne = "xboxone";
		public const string kXBoxSeriesXS = "xboxseriesxs";
		public const string kWindowsUWP = "winuwp";
		public const string kTVOS = "tvos";
		public const string kSwitch = "switch";
		public const string kSwitch2 = "switch2";
		public const string kWASM = "wasm";
		public const string kOperaGX = "operagx";
		public const string kReddit = "reddit";
	}
}
