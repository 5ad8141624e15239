/*
 * Defines integer build-target identifiers and a table that maps target names to 64-bit masks. The
 * main identifiers run from -1 to 63, and four extra names reuse values that are already taken.
 * Each mask value has exactly one bit set, so masks can be combined with bitwise OR.
 */
using Newtonsoft.Json;

namespace Igor
{
	public static class Targets
	{
		/// <summary>
		/// -1 lies outside the 0 to 63 range that the other main constants use.
		/// </summary>
		public const int kTARGET_UNKNOWN = -1;
		public const int kTARGET_WINDOWS = 0;
		public const int kTARGET_MACOS = 1;
		public const int kTARGET_IOS = 2;
		public const int kTARGET_ANDROID = 3;
		public const int kTARGET_PSP = 4;
		public const int kTARGET_HTML5 = 5;
		public const int kTARGET_WINDOWS_CPLUSPLUS = 6;
		public const int kTARGET_LINUX = 7;
		public const int kTARGET_RASPBERRY_PI = 8;
		public const int kTARGET_BLACKBERRY = 9;
		public const int kTARGET_XBOX_360 = 10;
		public const int kTARGET_PLAYSTATION_SUITE = 11;
		public const int kTARGET_WINDOWS_PHONE = 12;
		public const int kTARGET_SYMBIAN = 13;
		public const int kTARGET_STEAM_WORKSHOP = 14;
		public const int kTARGET_METRO_JAVASCRIPT = 15;
		public const int kTARGET_TIZEN = 16;
		public const int kTARGET_WINDOWS_TEST_CPLUSPLUS = 17;
		public const int kTARGET_ANDROID_MIPS = 18;
		public const int kTARGET_NEOGEOX = 19;
		public const int kTARGET_LLVM_WINDOWS = 20;
		public const int kTARGET_LLVM_ANDROID = 21;
		public const int kTARGET_METRO_NATIVE = 22;
		public const int kTARGET_TIZEN_NATIVE = 23;
		public const int kTARGET_LLVM_TIZEN = 24;
		public const int kTARGET_LLVM_IOS = 25;
		public const int kTARGET_LLVM_MAC = 26;
		public const int kTARGET_LLVM_LINUX = 27;
		public const int kTARGET_LLVM_WINDOWS_PHONE = 28;
		public const int kTARGET_LLVM_WINDOWS_8 = 29;
		public const int kTARGET_ANDROID_TEST = 30;
		public const int kTARGET_PSVITA = 31;
		public const int kTARGET_PS4 = 32;
		public const int kTARGET_WIIU = 33;
		public const int kTARGET_3DS = 34;
		public const int kTARGET_XBONE = 35;
		public const int kTARGET_LLVM_PSVITA = 36;
		public const int kTARGET_LLVM_PS4 = 37;
		public const int kTARGET_LLVM_WIIU = 38;
		public const int kTARGET_LLVM_3DS = 39;
		public const int kTARGET_LLVM_XBONE = 40;
		public const int kTARGET_PS3 = 41;
		public const int kTARGET_LLVM_PS3 = 42;
		public const int kTARGET_FREE = 43;
		public const int kTARGET_YOYOPLAYER = 44;
		public const int kTARGET_MICROSOFT_UAP = 45;
		public const int kTARGET_LLVM_MICROSOFT_UAP = 46;
		public const int kTARGET_ANDROID_TV = 47;
		public const int kTARGET_LLVM_ANDROID_TV = 48;
		public const int kTARGET_AMAZON_FIRE_TV = 49;
		public const int kTARGET_LLVM_AMAZON_FIRE_TV = 50;
		public const int kTARGET_ANDROID_TV_TEST = 51;
		public const int kTARGET_ALLOW_JAVASCRIPT = 52;
		public const int kTARGET_APPLE_TV = 53;
		public const int kTARGET_LLVM_APPLE_TV = 54;
		public const int kTARGET_LLVM_RASPBERRY_PI = 55;
		public const int kTARGET_AMAZON_FIRE_EXPIRED = 56;
		public const int kTARGET_SWITCH = 57;
		public const int kTARGET_LLVM_SWITCH = 58;
		public const int kTARGET_PS5 = 59;
		public const int kTARGET_LLVM_PS5 = 60;
		public const int kTARGET_XBOXSERIESXS = 61;
		public const int kTARGET_LLVM_XBOXSERIESXS = 62;
		/// <summary>
		/// 63 is the highest index a bit can have in a signed 64-bit mask.
		/// </summary>
		public const int kTARGET_WEBASSEMBLY = 63;

		/// <summary>
		/// These reuse the values of kTARGET_3DS (34), kTARGET_PSVITA (31), kTARGET_WIIU (33) and
		/// kTARGET_LLVM_WIIU (38). An int alone can't tell such a pair apart, and one switch can't
		/// hold both values as case labels.
		/// </summary>
		public const int kTARGET_OPERAGX = 34;
		public const int kTARGET_REDDIT = 31;
		public const int kTARGET_SWITCH2 = 33;
		public const int kTARGET_LLVM_SWITCH2 = 38;

		/// <summary>
		/// For every entry but windows, the set bit's index equals the same-named kTARGET constant:
		/// ps4 is 4294967296, 1L &lt;&lt; 32, matching kTARGET_PS4. The windows value is 64, bit 6,
		/// which is kTARGET_WINDOWS_CPLUSPLUS rather than kTARGET_WINDOWS's 0. The wasm value is
		/// long.MinValue, the sign bit 1L &lt;&lt; 63, so that mask is negative as a long.
		/// </summary>
		internal static YYDictionary<string, long> TargetMask = new YYDictionary<string, long>
		{
			{"mac", 2L },
			{"ios", 4L},
			{"android", 8L},
			{"amazonfire", 562949953421312L },
			{"html5", 32L},
			{"windows", 64L},
			{"linux", 128L},
			{"ps4", 4294967296L},
			{"ps5", 0x800000000000000L },
			{"xboxone", 34359738368L},
			{"xboxseriesxs", 0x2000000000000000L },
			{"tvos", 9007199254740992L},
			{"winuwp", 0x0000200000000000L },
			{"switch", 0x0200000000000000L },
			{"switch2", 8589934592},
			{"wasm", -9223372036854775808L},
			{"operagx", 17179869184},
			{"reddit", 2147483648L}
		};
	}
}
