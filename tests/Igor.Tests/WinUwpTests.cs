/*
 * Runs the winuwp target against a local device reached through dpdeploy, whose state lives under
 * the test's home. Target sets the library path, the data home and a private temp folder for each
 * run, so the device's console log, installed packages and container files can be checked
 * afterwards. Run tests install the bundle and read the game's message from the device log, and
 * Package tests open the signed bundle or the store upload as zip archives. Failure tests change a
 * copy of an example settings file made with ExampleFileWith.
 */
using System.IO.Compression;
using Xunit;

namespace Igor.Tests
{
    /// <summary>
    /// The winuwp target with the UWP stand-ins (stubs/winuwp, stubs/bin, the kernel32 library that
    /// example/setup.sh builds) and the stand-in device behind stubs/runtime/bin/dpdeploy.exe,
    /// which keeps its state under the test's home.
    /// </summary>
    public class WinUwpTests
    {
        /// <summary>
        /// Names the device entry the Run tests deploy to; the Package tests pass no device.
        /// </summary>
        private const string Device = "-device=uwp-device";

        private static IgorProcess Target(string name)
        {
            var igor = new IgorProcess("winuwp-" + name);
            igor.Env["LD_LIBRARY_PATH"] = Path.Combine(IgorProcess.Stubs, "winuwp", "lib");
            igor.Env["XDG_DATA_HOME"] = Path.Combine(igor.Home, ".local", "share");
            // TMPDIR points at a folder inside the work folder, created here, so the Run test can
            // count the container files left in it.
            igor.Env["TMPDIR"] = igor.InWork("tmp");
            Directory.CreateDirectory(igor.InWork("tmp"));
            return igor;
        }

        private static string DeviceLog(IgorProcess igor) =>
            File.ReadAllText(Path.Combine(igor.Home, ".local", "share", "dpdeploy-device", "127.0.0.1", "console.log"));

        /// <summary>Copies an example settings file into the work folder with the given changes.</summary>
        private static string ExampleFileWith(IgorProcess igor, string file, string from, string to)
        {
            string copy = igor.InWork(file);
            // Replaces every match of from with to. If from does not occur, the copy equals the
            // example file and the test runs with unchanged settings.
            File.WriteAllText(copy, File.ReadAllText(Path.Combine(IgorProcess.Root, "example", file)).Replace(from, to));
            return copy;
        }

        private static string Bundle(IgorProcess igor) => igor.InWork("Example_1.0.0.0", "Example.appxbundle");

        [Theory]
        [InlineData("VM")]
        [InlineData("YYC")]
        public void Run_PairsInstallsTheBundleAndStartsTheGame(string runtime)
        {
            var igor = Target("run");
            igor.Igor("winuwp", "Run", out string output, Device, "-runtime=" + runtime).ShouldBe(0, output);
            // Exactly one dpdeploy-container file must be left in the private temp folder after
            // the run.
            Assert.Single(Directory.GetFiles(igor.InWork("tmp"), "dpdeploy-container-*"));
            // The package full name must end in x64 or arm and a 13-character lowercase
            // alphanumeric suffix, so either architecture passes.
            Assert.Matches(@"Package full name is : ExampleCompany\.ExampleGame_1\.0\.0\.0_(x64|arm)__[0-9a-z]{13}", output);
            Assert.Contains("Installed ExampleCompany.ExampleGame_1.0.0.0_", output);
            Assert.Contains("Hello from the example game", DeviceLog(igor));
        }

        [Fact]
        public void RunDebug_HandsTheYYDebugToTheAppAndStartsTheDebugger()
        {
            var igor = Target("run-debug");
            igor.Igor("winuwp", "Run", out string output, Device, "-debug").ShouldBe(0, output);
            Assert.Contains("Launching debugger: 127.0.0.1:6509", output);
            // Single() requires exactly one app folder under Packages, and game.yydebug must be in
            // its TempState.
            string tempState = Directory.GetDirectories(Path.Combine(igor.Home, ".local", "share", "Packages")).Single();
            Assert.True(File.Exists(Path.Combine(tempState, "TempState", "game.yydebug")), output);
            Assert.Contains("WinUAPRunner: debug data", DeviceLog(igor));
        }

        [Fact]
        public void Run_DeviceRefusingThePinStops()
        {
            var igor = Target("run-refused");
            // Changing the quoted pin value in devices.json makes the device refuse the
            // connection. Run must exit 1 with both connection errors and never reach the asset
            // compiler.
            igor.Set("devices", ExampleFileWith(igor, "devices.json", "\"AB12CD\"", "\"12\""));
            igor.Igor("winuwp", "Run", out string output, Device).ShouldBe(1, output);
            Assert.Contains("Error : Could not connect to device 127.0.0.1.", output);
            Assert.Contains("Error connecting to device 127.0.0.1.", output);
            Assert.DoesNotContain("Running asset compiler", output);
        }

        [Theory]
        [InlineData("Package")]
        [InlineData("PackageArm")]
        public void Package_LeavesTheSignedBundleOfEveryArchitectureNextToTargetFile(string verb)
        {
            var igor = Target("package");
            igor.Igor("winuwp", verb, out string output).ShouldBe(0, output);
            Assert.Contains("Manifest: " + Bundle(igor), output);
            // Plain Package writes no .appxupload; only the store verb in the next test does.
            Assert.DoesNotContain(".appxupload", output);
            using ZipArchive bundle = ZipFile.OpenRead(Bundle(igor));
            Assert.NotNull(bundle.GetEntry("AppxSignature.p7x"));
            // Whichever verb ran, the bundle manifest must list an appx for each of x64, x86 and
            // arm under the file name package_<arch>.appx.
            string manifest = new StreamReader(bundle.GetEntry("AppxMetadata/AppxBundleManifest.xml").Open()).ReadToEnd();
            foreach (string arch in new[] { "x64", "x86", "arm" })
            {
                Assert.Contains($"Architecture=\"{arch}\" FileName=\"package_{arch}.appx\"", manifest);
            }
        }

        [Fact]
        public void PackageStore_WritesTheAppxUploadHoldingTheBundle()
        {
            var igor = Target("package-store");
            // PackageOptions.json in the project cache selects x64 and store output before the
            // PackageX64Store verb runs.
            File.WriteAllText(igor.InWork("cache", "Example_cache", "PackageOptions.json"), "{\"Package_x64\": true, \"Store\": true}");
            igor.Igor("winuwp", "PackageX64Store", out string output).ShouldBe(0, output);
            string upload = Path.ChangeExtension(Bundle(igor), "appxupload");
            Assert.Contains("Manifest: " + upload, output);
            using ZipArchive zip = ZipFile.OpenRead(upload);
            // The upload must hold the bundle under its own file name, and matching lengths with
            // the bundle on disk shows it is the same file.
            Assert.Equal(new FileInfo(Bundle(igor)).Length, zip.GetEntry("Example.appxbundle").Length);
        }

        [Fact]
        public void Package_SigningFailureStopsTheBuild()
        {
            var igor = Target("package-unsigned");
            // Pointing the certificate file name at missing.pfx makes signing fail, so the build
            // must exit 1 without the completion line.
            igor.Set("platformConfig", ExampleFileWith(igor, "platform.json", "WinUAPRunner_Temp.pfx", "missing.pfx"));
            igor.Igor("winuwp", "Package", out string output).ShouldBe(1, output);
            Assert.Contains("Signing Failed: ensure publisher name", output);
            Assert.DoesNotContain("Igor complete.", output);
        }

        [Fact]
        public void Compile_WritesOptionsIniAndTheGameData()
        {
            var igor = Target("compile");
            igor.Igor("winuwp", "Compile", out string output).ShouldBe(0, output);
            string ini = File.ReadAllText(igor.InWork("out", "options.ini"));
            Assert.Contains("[WinUAP]", ini);
            Assert.Contains("TargetPlatformVersion=10.0.19041.0", ini);
            // The asset compiler's command line must carry /m=winUAP and this /tgt value.
            Assert.Contains("/m=winUAP /tgt=35184372088832", output);
            Assert.True(File.Exists(igor.InWork("out", "Example.win")), output);
        }

        [Fact]
        public void Clean_RemovesTheCacheAndTheOutputFolder()
        {
            var igor = Target("clean");
            igor.Igor("winuwp", "Compile", out string output).ShouldBe(0, output);
            igor.Igor("winuwp", "Clean", out output).ShouldBe(0, output);
            Assert.False(Directory.Exists(igor.InWork("cache", "Example_cache")), output);
            Assert.False(Directory.Exists(igor.InWork("out")), output);
            // Stop runs after Clean in the same work folder and must still finish with the
            // completion line.
            igor.Igor("winuwp", "Stop", out output).ShouldBe(0, output);
            Assert.Contains("Igor complete.", output);
        }
    }
}
