/*
 * Runs the program's ios and tvos targets end to end as child processes and checks their output,
 * the JSON files they write and the folders they leave under MacTests.MacHome. Every test begins
 * with Apple, which clears the Mac home's build, library and device folders, makes a fresh work
 * folder and rewrites the platform's target JSON to name one of four device IDs. Device chooses
 * that ID from the platform and a simulator flag. Some tests replace the hardware list with
 * MacHardware, and Dispose deletes that list after each test. Results are read back from
 * detected.json, options.ini, the Xcode archive folder and the combined process output.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Igor.Tests
{
    /// <summary>
    /// The ios and tvos targets on the stand-in Mac (see MacTests), whose xcrun lists the hardware in stubs/mac/devices:
    /// an iPhone and an Apple TV attached, and their simulators. Each test starts with an empty Mac side.
    /// </summary>
    public class AppleTests : IDisposable
    {
        /// <summary>
        /// Hardware IDs written into the target options;
        /// Clean_RemovesTheBuildOnTheMacTheInstalledAppAndTheLocalFolders also uses the ID as a
        /// folder name under Library/Developer/Devices to find the installed app.
        /// </summary>
        private const string IPhone = "00008110-001A2B3C4D5E801E", AppleTV = "00008110-00AABBCCDDEEFF00";
        /// <summary>
        /// Both simulator IDs begin with 6A1B, the prefix Apple checks to set the target type, so a
        /// new simulator ID without it would be written as a physical device.
        /// </summary>
        private const string IPhoneSimulator = "6A1B2C3D-0000-4000-8000-000000000001", AppleTVSimulator = "6A1B2C3D-0000-4000-8000-000000000003";
        /// <summary>
        /// The line the example game prints; the Run and CocoaPods tests look for it directly
        /// before the result markers in the output.
        /// </summary>
        private const string Game = "Hello from the example game";

        /// <summary>
        /// Builds a path under MacTests.MacHome, e.g. Mac("Library", "Developer") gives
        /// MacHome/Library/Developer; prepending the home to the parts lets Path.Combine take any
        /// number of them.
        /// </summary>
        private static string Mac(params string[] parts) => Path.Combine(new[] { MacTests.MacHome }.Concat(parts).ToArray());

        /// <summary>
        /// Any platform other than "ios" gets the tvos IDs, so ("tvos", true) gives
        /// AppleTVSimulator and ("ios", false) gives IPhone.
        /// </summary>
        private static string Device(string platform, bool simulator) =>
            platform == "ios" ? (simulator ? IPhoneSimulator : IPhone) : (simulator ? AppleTVSimulator : AppleTV);

        /// <summary>A work folder whose target options (the example's &lt;platform&gt;-target.json) pick the device.</summary>
        private static IgorProcess Apple(string name, string platform, string device)
        {
            // Clears what earlier tests left on the Mac side; .devices is on this list, so a
            // hardware list written by a previous test is removed here as well.
            foreach (string dir in new[] { "GameBuilds", "Game_Builds", "Library", ".devices", ".ssh/authorized_keys" })
            {
                MacTests.Shell("rm -rf " + Mac(dir));
            }
            // The work folder is named from the platform and the test name, e.g. "ios-detect", and
            // IgorProcess appends a random suffix.
            var igor = new IgorProcess(platform + "-" + name);
            string file = igor.InWork(platform + "-target.json");
            // Reads the target options that setup placed in the work folder, changes only the
            // device and type keys, and writes the file back, so all other keys keep their values.
            JsonObject target = JsonNode.Parse(File.ReadAllText(file)).AsObject();
            target["device"] = device;
            // e.g. AppleTVSimulator starts with 6A1B and gets platformdevice_type_simulator, while
            // IPhone gets platformdevice_type_device.
            target["type"] = device.StartsWith("6A1B") ? "platformdevice_type_simulator" : "platformdevice_type_device";
            File.WriteAllText(file, target.ToJsonString());
            // Both settings go into variables.json, which the program receives through -options.
            igor.Set("targetOptions", file);
            // DetectDevices and DetectSimulators write their list to this path, and the tests
            // parse it from there.
            igor.Set("compile_output_file_name", igor.InWork("detected.json"));
            return igor;
        }

        /// <summary>Gives the stand-in Mac this hardware (lines as in stubs/mac/devices) until the test ends.</summary>
        private static void MacHardware(params string[] lines) => File.WriteAllLines(Mac(".devices"), lines);

        /// <summary>
        /// xUnit disposes each test's class instance, so this runs after every test. It deletes
        /// only the hardware list, and File.Delete does nothing if no list was written.
        /// </summary>
        public void Dispose() => File.Delete(Mac(".devices"));

        /// <summary>
        /// Folder of a platform's build on the Mac, e.g. ("tvos") gives
        /// MacHome/GameBuilds/GM_TVOS/Example; folder lets the CocoaPods test check other output
        /// directories.
        /// </summary>
        private static string GameOnMac(string platform, string folder = "GameBuilds") => Mac(folder, platform == "ios" ? "GM_IOS" : "GM_TVOS", "Example");

        /// <summary>
        /// The target is the platform's simulator, yet DetectDevices must list that platform's
        /// attached hardware and the build-without-device entry, and nothing of the other platform
        /// or the Mac. e.g. for tvos, "Living Room (17.2)" must appear and no name may start with
        /// "Test iPhone".
        /// </summary>
        [Theory]
        [InlineData("ios", "Test iPhone (17.1.2)", "Living Room")]
        [InlineData("tvos", "Living Room (17.2)", "Test iPhone")]
        public void DetectDevices_WritesTheDevicesOfThePlatform(string platform, string listed, string other)
        {
            var igor = Apple("detect", platform, Device(platform, true));
            igor.Igor(platform, "DetectDevices", out string output).ShouldBe(0, output);
            JsonArray devices = JsonNode.Parse(File.ReadAllText(igor.InWork("detected.json")))["devices"].AsArray();
            var names = devices.Select(d => (string)d["displayname"]).ToList();
            Assert.Contains(listed, names);
            Assert.Contains("My Device (Build Without Device)", names);
            Assert.DoesNotContain(names, n => n.StartsWith(other) || n.StartsWith("My Mac"));
        }

        [Fact]
        public void DetectDevices_MacWithNothingAttachedWritesNoList()
        {
            var igor = Apple("detect-none", "ios", IPhone);
            // The list holds only a comment line, so no devices are found; the verb still exits 0
            // but prints the failure and writes no detected.json.
            MacHardware("# nothing attached");
            igor.Igor("ios", "DetectDevices", out string output).ShouldBe(0, output);
            Assert.Contains("xcrun xcdevice list failed to detect any devices", output);
            Assert.False(File.Exists(igor.InWork("detected.json")), output);
        }

        /// <summary>DetectSimulators' list, as "runtime status" by simulator.</summary>
        private static Dictionary<string, string> Simulators(IgorProcess igor, string platform)
        {
            // Each call runs DetectSimulators again, so the result reflects any verb run earlier
            // in the same test.
            igor.Igor(platform, "DetectSimulators", out string output).ShouldBe(0, output);
            // Keys are simulator IDs and values look like "iOS 17.2
            // platformdevice_status_shutdown"; ToDictionary throws if an ID repeats.
            return JsonNode.Parse(File.ReadAllText(igor.InWork("detected.json")))["simulators"].AsArray()
                .ToDictionary(s => (string)s["device"], s => (string)s["version"] + " " + (string)s["status"]);
        }

        /// <summary>
        /// Exactly one simulator per platform is expected, shut down at the start of the test.
        /// </summary>
        [Theory]
        [InlineData("ios", IPhoneSimulator, "iOS 17.2")]
        [InlineData("tvos", AppleTVSimulator, "tvOS 17.2")]
        public void DetectSimulators_ListsTheAvailableSimulatorsOfThePlatform(string platform, string simulator, string runtime)
        {
            var simulators = Simulators(Apple("simulators", platform, simulator), platform);
            Assert.Equal(simulator, Assert.Single(simulators).Key);
            Assert.Equal(runtime + " platformdevice_status_shutdown", simulators[simulator]);
        }

        [Fact]
        public void LaunchSimulator_BootsTheTargetSimulator()
        {
            var igor = Apple("launch-simulator", "tvos", AppleTVSimulator);
            igor.Igor("tvos", "LaunchSimulator", out string output).ShouldBe(0, output);
            // After launch the tvOS simulator reads unknown instead of shutdown, while the iOS one
            // is still shut down, so only the target was booted.
            Assert.Equal("tvOS 17.2 platformdevice_status_unknown", Simulators(igor, "tvos")[AppleTVSimulator]);
            Assert.Equal("iOS 17.2 platformdevice_status_shutdown", Simulators(igor, "ios")[IPhoneSimulator]);
        }

        [Theory]
        [InlineData("ios", "[iOS]")]
        [InlineData("tvos", "[tvOS]")]
        public void Compile_WritesOptionsIniAndTheXcodeProject(string platform, string section)
        {
            var igor = Apple("compile", platform, Device(platform, false));
            // section.Trim turns "[iOS]" into "iOS", so the preference removed is machine.Platform
            // Settings.iOS.suppress_build.
            MacTests.WithoutPreference(igor, "machine.Platform Settings." + section.Trim('[', ']') + ".suppress_build");
            igor.Igor(platform, "Compile", out string output).ShouldBe(0, output);
            string ini = File.ReadAllText(igor.InWork("out", "options.ini"));
            Assert.StartsWith(section, ini);
            Assert.Contains("DisplayName=\"Example Game\"", ini);
            Assert.Contains("CocoapodsEnabled=False", ini);
            Assert.True(File.Exists(igor.InWork("out", "Example", "Example.xcodeproj", "project.pbxproj")), output);
            // The Mac home must appear on the build's command line in quotes.
            Assert.Contains("/MacHomeDir=\"" + MacTests.MacHome + "\"", output);
        }

        /// <summary>
        /// The four cases cover each platform with both runtimes, and mix simulator and physical
        /// targets.
        /// </summary>
        [Theory]
        [InlineData("ios", "VM", true)]
        [InlineData("ios", "YYC", false)]
        [InlineData("tvos", "VM", false)]
        [InlineData("tvos", "YYC", true)]
        public void Run_BuildsOnTheMacAndShowsTheGamesOutput(string platform, string runtime, bool simulator)
        {
            var igor = Apple("run", platform, Device(platform, simulator));
            igor.Igor(platform, "Run", out string output, "-runtime=" + runtime).ShouldBe(0, output);
            // The game's line, its game_end marker with code 0 and the test result must appear one
            // per line, in this order.
            Assert.Contains(Game + "\n###game_end###0\n** TEST SUCCEEDED **", output);
            Assert.Contains("Igor complete.", output);
        }

        [Fact]
        public void Run_GameFailingOnTheSimulatorFailsTheRun()
        {
            var igor = Apple("run-fail", "ios", IPhoneSimulator);
            // Swaps in a project whose script prints a line and ends with code 3, so Run must exit
            // 1 and never print its completion line.
            igor.Set("projectPath", LinuxTests.CopyProjectWithScript(igor, "show_debug_message(\"failing\");\ngame_end(3);\n"));
            igor.Igor("ios", "Run", out string output).ShouldBe(1, output);
            Assert.Contains("failing\n** TEST FAILED **", output);
            Assert.DoesNotContain("Igor complete.", output);
        }

        [Fact]
        public void Run_DeviceNewerThanXcodesSdkIsRefused()
        {
            var igor = Apple("run-new-device", "ios", "00008140-000A1B2C3D4E5F60");
            // This hardware exists only in this test's list and reports OS 18.0. Run must stop
            // with exit 1 before the asset compiler starts.
            MacHardware("device|iphoneos|00008140-000A1B2C3D4E5F60|18.0 (22A3354)|New iPhone|iPhone17,1|available");
            // The device is named in the variables as well as in the target options that Apple
            // wrote.
            igor.Set("targetDevice", "00008140-000A1B2C3D4E5F60");
            igor.Igor("ios", "Run", out string output).ShouldBe(1, output);
            Assert.Contains("Xcode install supports iOS SDK 17.5 but this device is on 18.0", output);
            Assert.DoesNotContain("Running asset compiler", output);
        }

        [Theory]
        [InlineData("ios", "VM")]
        [InlineData("ios", "YYC")]
        [InlineData("tvos", "VM")]
        [InlineData("tvos", "YYC")]
        public void Package_LeavesTheArchiveOnTheMac(string platform, string runtime)
        {
            var igor = Apple("package", platform, Device(platform, false));
            igor.Igor(platform, "Package", out string output, "-runtime=" + runtime).ShouldBe(0, output);
            Assert.Contains("** ARCHIVE SUCCEEDED **", output);
            Assert.EndsWith("Package now open in Xcode Organizer on Mac.", output.Trim());
            // Exactly one archive named "Example *.xcarchive" must exist at any depth under the
            // Mac's Xcode Archives folder. Apple cleared Library first, so an earlier case's
            // archive cannot make Assert.Single fail.
            string archive = Assert.Single(Directory.GetDirectories(Mac("Library", "Developer", "Xcode", "Archives"), "Example *.xcarchive", SearchOption.AllDirectories));
            Assert.True(File.Exists(Path.Combine(archive, "Products", "Applications", "Example.app", "Info.plist")), output);
        }

        /// <summary>
        /// outputDir is the option value after "~/" and onMac is the folder expected under the Mac
        /// home: "Game Builds" maps to Game_Builds, and ${project_name} is filled with Example.
        /// </summary>
        [Theory]
        [InlineData("ios", "VM", "Game Builds", "Game_Builds")]
        [InlineData("tvos", "VM", "GameBuilds", "GameBuilds")]
        [InlineData("tvos", "YYC", "GameBuilds/${project_name}", "GameBuilds/Example")]
        public void CocoaPods_RunAndPackageBuildTheWorkspace(string platform, string runtime, string outputDir, string onMac)
        {
            var igor = Apple("pods", platform, Device(platform, true));
            Ps4Tests.SetPlatformOption(igor, "option_" + platform + "_output_dir", "~/" + outputDir);
            igor.Set("projectPath", LinuxTests.CopyProjectWithScript(igor, "show_debug_message(\"Hello from the example game\");\n"));
            // projectDir names the same game folder in the work folder that receives the Analytics
            // extension below.
            igor.Set("projectDir", igor.InWork("game"));
            Directory.CreateDirectory(igor.InWork("game", "extensions", "Analytics"));
            // The extension injects a pod for each platform, so the build must use an Xcode
            // workspace; Run is checked for the -workspace path and Package for the pod install.
            File.WriteAllText(igor.InWork("game", "extensions", "Analytics", "Analytics.yy"),
                "{\"ioscodeinjection\": \"<YYIosCocoaPods>pod 'Analytics'</YYIosCocoaPods>\", \"tvoscodeinjection\": \"<YYTvosCocoaPods>pod 'Analytics'</YYTvosCocoaPods>\"}");
            igor.Igor(platform, "Run", out string output, "-runtime=" + runtime).ShouldBe(0, output);
            Assert.Contains("-workspace " + GameOnMac(platform, onMac) + "/Example/Example.xcworkspace", output);
            // The replacement script only prints, so no game_end marker is expected between the
            // line and the result.
            Assert.Contains(Game + "\n** TEST SUCCEEDED **", output);
            igor.Igor(platform, "Package", out output, "-runtime=" + runtime).ShouldBe(0, output);
            Assert.Contains("Installing Analytics", output);
            Assert.Contains("** ARCHIVE SUCCEEDED **", output);
            Assert.Contains("Package now open in Xcode Organizer on Mac.", output);
        }

        [Theory]
        [InlineData("ios", "com.example.game")]
        [InlineData("tvos", "com.example.game.tv")]
        public void Clean_RemovesTheBuildOnTheMacTheInstalledAppAndTheLocalFolders(string platform, string bundle)
        {
            var igor = Apple("clean", platform, Device(platform, false));
            igor.Igor(platform, "Run", out string output).ShouldBe(0, output);
            // Where the installed app lives on the Mac, by device ID and bundle ID; the tvos
            // bundle ID ends in .tv.
            string app = Mac("Library", "Developer", "Devices", Device(platform, false), "apps", bundle);
            Assert.True(Directory.Exists(app), output);
            // One Clean must remove the build on the Mac, the installed app and the local out
            // folder.
            igor.Igor(platform, "Clean", out output).ShouldBe(0, output);
            Assert.False(Directory.Exists(GameOnMac(platform)), output);
            Assert.False(Directory.Exists(app), output);
            Assert.False(Directory.Exists(igor.InWork("out")), output);
            Assert.Contains("Igor complete.", output);
        }

        [Theory]
        [InlineData("ios", "Stop")]
        [InlineData("tvos", "CleanCode")]
        public void InheritedVerbs_Complete(string platform, string verb)
        {
            var igor = Apple(verb.ToLower(), platform, Device(platform, true));
            // A scripts folder in the compile cache; CleanCode must remove it and Stop must leave
            // it, as the last assertion checks.
            string scripts = igor.InWork("cache", "Example_cache", "Example", "Default", "Scripts");
            Directory.CreateDirectory(scripts);
            igor.Igor(platform, verb, out string output).ShouldBe(0, output);
            Assert.Contains("Igor complete.", output);
            Assert.Equal(verb == "Stop", Directory.Exists(scripts));
        }
    }
}
