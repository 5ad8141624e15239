/*
 * Tests run the Igor program through IgorProcess for the android and amazonfire targets. They
 * check its console output, the files it leaves in the test's work folder, and the entry names
 * inside packaged archives. Each test makes its own IgorProcess with a distinct name and sets
 * variables with Set before calling Igor. Several tests call adb directly with HOME set to
 * igor.Home, so they see the same devices as the Igor run. Some depend on call order: a Run must
 * come first so that Stop, -rerun or Clean has an installed app or a filled cache to act on.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Xunit;

namespace Igor.Tests
{
    /// <summary>
    /// The android and amazonfire targets: the stand-in adb (stubs/android-sdk) keeps its devices
    /// under the test's HOME, the stand-in Gradle of stubs/runtime/android builds the APK/AAB.
    /// Devices are chosen by name from example/devices.json.
    /// </summary>
    public class AndroidTests
    {
        /// <summary>
        /// Text the tests look for in Igor's output, or in a device's logcat, as proof that the
        /// example game started and its log was passed on.
        /// </summary>
        private const string Hello = "Hello from the example game";

        /// <summary>
        /// Tests that inspect device state run this adb directly, passing HOME = igor.Home so it
        /// reads the devices the Igor run connected.
        /// </summary>
        private static string Adb => Path.Combine(IgorProcess.Stubs, "android-sdk", "platform-tools", "adb");

        /// <summary>
        /// Re-reads and parses devices.json on each call; a missing platform or name gives null,
        /// and the next indexer on it throws.
        /// </summary>
        private static JsonNode Device(string platform, string name) =>
            JsonNode.Parse(File.ReadAllText(Path.Combine(IgorProcess.Root, "example", "devices.json")))[platform]["User"][name];

        /// <summary>The adb serial (address:port) of a device of example/devices.json.</summary>
        private static string Serial(string platform, string name) => Device(platform, name)["address"] + ":" + Device(platform, name)["port"];

        /// <summary>
        /// Full names include folder paths, such as "lib/arm64-v8a/libyoyo.so"; ToArray builds the
        /// list before the using declaration disposes the archive.
        /// </summary>
        private static string[] Entries(string zip)
        {
            using ZipArchive archive = ZipFile.OpenRead(zip);
            return archive.Entries.Select(e => e.FullName).ToArray();
        }

        [Fact]
        public void Compile_WritesOptionsIniAndRunsTheCompiler()
        {
            var igor = new IgorProcess("android-compile");
            igor.Igor("android", "Compile", out string output).ShouldBe(0, output);
            string ini = File.ReadAllText(igor.InWork("out", "options.ini"));
            Assert.Contains("[Android]", ini);
            Assert.Contains("package_product=\"game\"", ini);
            // The compiler's command line echoed in the output must carry these switches; they are
            // compared as text only.
            Assert.Contains("/m=android /tgt=8", output);
            Assert.Contains("/arch=3 /bt=run /rt=vm", output);
            Assert.True(File.Exists(igor.InWork("out", "Example.zip")), output);
        }

        [Theory]
        [InlineData("android", "phone", "VM", "com.example.game")]
        [InlineData("android", "phone", "YYC", "com.example.game")]
        [InlineData("amazonfire", "firetv", "VM", "com.example.firegame")]
        public void Run_InstallsTheAppAndShowsTheGamesLog(string platform, string device, string runtime, string package)
        {
            var igor = new IgorProcess("android-run");
            // Each InlineData row gives a device name from that platform's list in devices.json
            // and the package id the game must be started with.
            igor.Igor(platform, "Run", out string output, "-device=" + device, "-runtime=" + runtime).ShouldBe(0, output);
            Assert.Contains("connected to " + Serial(platform, device), output);
            Assert.Contains("Success", output);
            Assert.Contains("cmp=" + package + "/.RunnerActivity", output);
            Assert.Contains("I/yoyo", output);
            Assert.Contains(Hello, output);
            // The game's log must come after Igor's completion message in the output, so log lines
            // keep arriving after Igor reports it is done.
            Assert.True(output.IndexOf("Igor complete.") < output.IndexOf(Hello), output);
        }

        [Fact]
        public void Run_AmazonFireReadsOnlyItsOwnOptions()
        {
            var igor = new IgorProcess("amazonfire-options");
            JsonObject options = JsonNode.Parse(File.ReadAllText(Path.Combine(IgorProcess.Root, "example", "platform.json"))).AsObject();
            // ToList takes the keys first, because removing entries while enumerating options
            // would change the collection being walked.
            foreach (string key in options.Select(p => p.Key).Where(k => !k.StartsWith("option_amazonfire_")).ToList())
            {
                options.Remove(key);
            }
            File.WriteAllText(igor.InWork("platform.json"), options.ToJsonString());
            // The run uses the trimmed copy, so it succeeds only if amazonfire needs no option
            // outside the option_amazonfire_ keys.
            igor.Set("platformConfig", igor.InWork("platform.json"));
            igor.Igor("amazonfire", "Run", out string output, "-device=firetv").ShouldBe(0, output);
            Assert.Contains(Hello, output);
        }

        [Fact]
        public void Run_WithoutDeviceUsesTheFirstOfTwoConnected()
        {
            var igor = new IgorProcess("android-twodevices");
            // Two runs connect the phone and then the tablet, so adb lists both devices as
            // connected.
            igor.Igor("android", "Run", out string output, "-device=phone").ShouldBe(0, output);
            igor.Igor("android", "Run", out output, "-device=tablet").ShouldBe(0, output);
            var env = new Dictionary<string, string> { ["HOME"] = igor.Home };
            string[] serials = { Serial("android", "phone"), Serial("android", "tablet") };
            IgorProcess.Run(Adb, new[] { "devices" }, igor.Work, env, out output).ShouldBe(0, output);
            Assert.Contains(serials[0] + "\tdevice", output);
            Assert.Contains(serials[1] + "\tdevice", output);
            foreach (string serial in serials)
            {
                // Clearing both logs means the later logcat -d on the tablet holds only what the
                // -rerun run produced.
                IgorProcess.Run(Adb, new[] { "-s", serial, "logcat", "-c" }, igor.Work, env, out output).ShouldBe(0, output);
            }
            // No -device is given; the game's line must appear in the output while the tablet's
            // log stays without it.
            igor.Igor("android", "Run", out output, "-rerun").ShouldBe(0, output);
            Assert.Contains(Hello, output);
            IgorProcess.Run(Adb, new[] { "-s", serials[1], "logcat", "-d" }, igor.Work, env, out output).ShouldBe(0, output);
            Assert.DoesNotContain(Hello, output);
        }

        [Fact]
        public void Run_WithNoDeviceConnectedExitsBeforeBuildingTheApk()
        {
            var igor = new IgorProcess("android-nodevice");
            // 255 is the expected exit code; the missing Gradle and completion lines show Igor
            // stopped before building anything.
            igor.Igor("android", "Run", out string output).ShouldBe(255, output);
            Assert.DoesNotContain("BUILD SUCCESSFUL", output);
            Assert.DoesNotContain("Igor complete.", output);
        }

        [Theory]
        [InlineData("VM")]
        [InlineData("YYC")]
        public void Run_DebugBuildsTheDebugApk(string runtime)
        {
            var igor = new IgorProcess("android-debug");
            igor.Igor("android", "Run", out string output, "-device=phone", "-debug", "-runtime=" + runtime).ShouldBe(0, output);
            Assert.Contains("com.example.game-universal-debug.apk", output);
            Assert.Contains(Hello, output);
            if (runtime == "VM")
            {
                // Only the VM runtime is checked for the debugger launch line, which must name the
                // phone's address and port 6509.
                Assert.Contains("Launching debugger: " + Device("android", "phone")["address"] + ":6509", output);
            }
        }

        [Fact]
        public void Run_RerunStartsTheInstalledAppWithoutBuilding()
        {
            var igor = new IgorProcess("android-rerun");
            igor.Igor("android", "Run", out string output, "-device=phone").ShouldBe(0, output);
            igor.Igor("android", "Run", out output, "-device=phone", "-rerun").ShouldBe(0, output);
            Assert.DoesNotContain("Running asset compiler", output);
            Assert.Contains(Hello, output);
        }

        [Theory]
        [InlineData("VM", "Example.apk")]
        [InlineData("YYC", "Example.aab")]
        public void Package_WritesTheTargetFileAndLaunchesOnlyAnApk(string runtime, string file)
        {
            var igor = new IgorProcess("android-package");
            string target = igor.InWork(file);
            igor.Set("targetFile", target).Set("package_launch", "true");
            igor.Igor("android", "Package", out string output, "-device=phone", "-runtime=" + runtime).ShouldBe(0, output);
            string[] entries = Entries(target);
            // An .aab keeps the app's files under base/, so the same entry names are checked with
            // that prefix.
            string prefix = file.EndsWith(".aab") ? "base/" : "";
            Assert.Contains(prefix + "assets/game.droid", entries);
            Assert.Contains(prefix + "lib/arm64-v8a/libyoyo.so", entries);
            // Only the arm64-v8a library is packed; the x86_64 one must be absent.
            Assert.DoesNotContain(prefix + "lib/x86_64/libyoyo.so", entries);
            using (ZipArchive zip = ZipFile.OpenRead(target))
            {
                // The manifest must name the alias example and the keystore in the work folder,
                // which shows which key signed the file.
                Assert.Contains("alias example of " + igor.InWork("android.keystore"), new StreamReader(zip.GetEntry("META-INF/MANIFEST.MF").Open()).ReadToEnd());
            }
            // With package_launch set, only an APK is installed and started; an AAB is written but
            // not launched.
            if (file.EndsWith(".apk"))
            {
                Assert.Contains("Manifest: " + target, output);
                Assert.Contains(Hello, output);
            }
            else
            {
                Assert.DoesNotContain(Hello, output);
            }
        }

        [Fact]
        public void Stop_ForceStopsTheApp()
        {
            var igor = new IgorProcess("android-stop");
            igor.Igor("android", "Run", out string output, "-device=phone").ShouldBe(0, output);
            igor.Igor("android", "Stop", out output, "-device=phone").ShouldBe(0, output);
            Assert.Contains("Igor complete.", output);
            var env = new Dictionary<string, string> { ["HOME"] = igor.Home };
            // Reconnects to the phone before listing its processes; this connect's exit code is
            // not checked, only the ps run's.
            IgorProcess.Run(Adb, new[] { "connect", Serial("android", "phone") }, igor.Work, env, out output);
            IgorProcess.Run(Adb, new[] { "shell", "ps" }, igor.Work, env, out output).ShouldBe(0, output);
            Assert.DoesNotContain("com.example.game", output);
        }

        [Fact]
        public void Clean_StopsGradleAndRemovesTheCache()
        {
            var igor = new IgorProcess("android-clean");
            igor.Igor("android", "Run", out string output, "-device=phone", "-runtime=YYC").ShouldBe(0, output);
            string cache = igor.InWork("cache", "Example_cache");
            // A gradlew in the cache shows the YYC run filled the cache that Clean must then
            // remove.
            Assert.True(File.Exists(Path.Combine(cache, "android", "Default", "gradle", "gradlew")));
            igor.Igor("android", "Clean", out output).ShouldBe(0, output);
            // Clean must report that no Gradle daemons are left running, and it must delete both
            // the cache and the out folder.
            Assert.Contains("No Gradle daemons are running.", output);
            Assert.False(Directory.Exists(cache), output);
            Assert.False(Directory.Exists(igor.InWork("out")), output);
        }
    }
}
