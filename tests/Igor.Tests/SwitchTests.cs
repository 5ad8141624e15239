/*
 * Runs the switch target through IgorProcess: Compile, Run, Package, the Clean verbs and Stop,
 * each in a fresh work folder. Each test checks exit codes, log lines, options.ini and the files
 * built or installed. Failure cases change the nmeta file, the SDK path in preferences or the game
 * script, and check that the build stops before the asset compiler. Order is checked by comparing
 * positions in the output, such as the debug port line before the game's message or the install
 * before the launch. SetPlatformOption builds on any earlier work copy, so one test can change
 * several options.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Xunit;

namespace Igor.Tests
{
    /// <summary>
    /// The switch target with the console SDK stand-in (stubs/switch-sdk): the dev kit is this
    /// machine, reached through the stand-in RunOnTarget, ControlTarget and Target Manager.
    /// </summary>
    public class SwitchTests
    {
        /// <summary>
        /// The line the example game prints; finding it in the output shows the game actually ran.
        /// </summary>
        private const string Game = "Hello from the example game";

        /// <summary>The work folder's copy of the platform options with one option changed.</summary>
        private static void SetPlatformOption(IgorProcess igor, string key, JsonNode value)
        {
            string file = igor.InWork("platform.json");
            // Reads the work copy if an earlier call wrote one, otherwise the example file, so
            // repeated calls keep every change made in the test.
            JsonObject options = JsonNode.Parse(File.ReadAllText(File.Exists(file) ? file : Path.Combine(IgorProcess.Root, "example", "platform.json"))).AsObject();
            options[key] = value;
            File.WriteAllText(file, options.ToJsonString());
            igor.Set("platformConfig", file);
        }

        [Fact]
        public void Compile_WritesOptionsIniAndPreselectedUser()
        {
            var igor = new IgorProcess("switch-compile");
            igor.Igor("switch", "Compile", out string output).ShouldBe(0, output);
            string ini = File.ReadAllText(igor.InWork("out", "options.ini"));
            Assert.Contains("[LLVM-Switch]", ini);
            // With the example's defaults, options.ini must show UseNEX=False and the default
            // nmeta file from the runtime's BaseProject.
            Assert.Contains("UseNEX=False", ini);
            Assert.Contains("nMeta=" + Path.Combine(IgorProcess.Stubs, "runtime", "BaseProject", "options", "switch", "runner_default.nmeta"), ini);
            // With the default nmeta, preselected_user must hold True; the next test removes the
            // StartupUserAccount line to make Compile fail.
            Assert.Equal("True", File.ReadAllText(igor.InWork("out", "preselected_user")));
            Assert.True(File.Exists(igor.InWork("out", "game.win")), output);
        }

        [Fact]
        public void Compile_NmetaWithoutStartupUserAccountStops()
        {
            var igor = new IgorProcess("switch-nmeta");
            string nmeta = igor.InWork("project.nmeta");
            // Copies the default nmeta without any line mentioning StartupUserAccount, then points
            // the platform option at the copy.
            File.WriteAllLines(nmeta, File.ReadAllLines(Path.Combine(IgorProcess.Stubs, "runtime", "BaseProject", "options", "switch", "runner_default.nmeta")).Where(l => !l.Contains("StartupUserAccount")));
            SetPlatformOption(igor, "option_switch_project_nmeta", nmeta);
            igor.Igor("switch", "Compile", out string output).ShouldBe(1, output);
            // options.ini already names the copied nmeta, so it is written before the failing
            // check, yet the asset compiler never starts.
            Assert.Contains("nMeta=" + nmeta, File.ReadAllText(igor.InWork("out", "options.ini")));
            Assert.DoesNotContain("Running asset compiler", output);
        }

        [Fact]
        public void Run_MissingSdkStops()
        {
            var igor = new IgorProcess("switch-no-sdk");
            string prefs = igor.InWork("preferences.json");
            JsonObject settings = JsonNode.Parse(File.ReadAllText(Path.Combine(IgorProcess.Root, "example", "preferences.json"))).AsObject();
            // Points the SDK at a folder that does not exist. The trailing slash is added here,
            // but the expected message quotes the path without it.
            settings["machine.Platform Settings.Switch.sdk_dir"] = igor.InWork("no-sdk") + "/";
            File.WriteAllText(prefs, settings.ToJsonString());
            igor.Set("preferences", prefs);
            igor.Igor("switch", "Run", out string output).ShouldBe(1, output);
            Assert.Contains("Switch SDK path was not properly configured in the IDE or local_settings.json: \"" + igor.InWork("no-sdk") + "\"", output);
            Assert.DoesNotContain("Running asset compiler", output);
        }

        [Theory]
        [InlineData("VM")]
        [InlineData("YYC")]
        public void Run_PrintsTheGamesOutputFromTheDevkit(string runtime)
        {
            var igor = new IgorProcess("switch-run");
            igor.Igor("switch", "Run", out string output, "-runtime=" + runtime).ShouldBe(0, output);
            Assert.Contains(Game, output);
            // A VM build packs the game into VCTemplate.nspd under out, and a YYC build into
            // Example.nspd in the cached solution. Both must hold game.win in program0.ncd/data.
            string nspd = runtime == "VM" ? igor.InWork("out", "switch", "NX64", "Release", "VCTemplate.nspd")
                : igor.InWork("cache", "Example_cache", "Default", "Scripts", "llvm-switch", "Switchsolution", "NX64", "Release", "Example.nspd");
            Assert.True(File.Exists(Path.Combine(nspd, "program0.ncd", "data", "game.win")), output);
        }

        [Fact]
        public void Run_DebugReadsTheHtcsPortAndAttachesTheDebugger()
        {
            var igor = new IgorProcess("switch-debug");
            igor.Igor("switch", "Run", out string output, "-runtime=YYC", "-debug").ShouldBe(0, output);
            // The debug server port line must appear, and before the game's message.
            int port = output.IndexOf("[DbgServer]6509");
            Assert.True(port >= 0, output);
            Assert.True(port < output.IndexOf(Game), output);
            Assert.Contains("Launching debugger: 127.0.0.1:6509", output);
        }

        [Fact]
        public void Run_GameExitStatusFailsTheRun()
        {
            var igor = new IgorProcess("switch-run-fail");
            // The copied project's script prints "failing" and ends the game with status 3. Run
            // must return 1 and report that status.
            igor.Set("projectPath", LinuxTests.CopyProjectWithScript(igor, "show_debug_message(\"failing\");\ngame_end(3);\n"));
            igor.Igor("switch", "Run", out string output).ShouldBe(1, output);
            Assert.Contains("failing", output);
            Assert.Contains("failed with exit status 3", output);
        }

        [Fact]
        public void Run_RerunRunsTheBuiltPackageWithoutCompiling()
        {
            var igor = new IgorProcess("switch-rerun");
            igor.Igor("switch", "Run", out string output).ShouldBe(0, output);
            // The second run with -rerun must start the package the first run built. The missing
            // asset compiler line shows nothing was compiled again.
            igor.Igor("switch", "Run", out output, "-rerun").ShouldBe(0, output);
            Assert.DoesNotContain("Running asset compiler", output);
            Assert.Contains(Game, output);
        }

        [Fact]
        public void Package_WritesTheNspThenInstallsAndLaunchesIt()
        {
            var igor = new IgorProcess("switch-package");
            string nsp = igor.InWork("Example.nsp");
            // Set returns the same process, so both values are set in one chain. With
            // package_launch, Package must also install and launch the nsp.
            igor.Set("targetFile", nsp).Set("package_launch", "True");
            // Debug output is allowed here, yet the publish check must still report no
            // unpublishable errors. This differs from the -debug package in the next test.
            SetPlatformOption(igor, "option_switch_allow_debug_output", true);
            igor.Igor("switch", "Package", out string output).ShouldBe(0, output);
            // The nsp is opened as a zip and must hold game data plus the symbol files of the
            // output library and the runner template.
            using (ZipArchive zip = ZipFile.OpenRead(nsp))
            {
                string[] names = zip.Entries.Select(e => e.FullName).ToArray();
                Assert.Contains("program0.ncd/data/game.win", names);
                Assert.Contains("symbols/YYSwitchOutputLib.nrs", names);
                Assert.Contains("symbols/VCTemplate.nss", names);
            }
            Assert.Contains("No unpublishable errors.", output);
            // The install line for this nsp must come before the game's message in the output.
            Assert.True(output.IndexOf("Installed " + nsp) < output.IndexOf(Game), output);
        }

        [Fact]
        public void Package_PublishErrorCheckReportsDebugData()
        {
            var igor = new IgorProcess("switch-package-debug");
            igor.Set("targetFile", igor.InWork("Example.nsp"));
            // -debug puts game.yydebug into the package. The publish check must list it as an
            // [Error] line while Package still exits 0.
            igor.Igor("switch", "Package", out string output, "-debug").ShouldBe(0, output);
            Assert.Contains("[Error] debug data in the package: program0.ncd/data/game.yydebug", output);
        }

        [Fact]
        public void Clean_RemovesTheCacheAndTheOutputFolder()
        {
            var igor = new IgorProcess("switch-clean");
            // A YYC run first creates both the cache folder and out, and Clean must remove both.
            igor.Igor("switch", "Run", out string output, "-runtime=YYC").ShouldBe(0, output);
            igor.Igor("switch", "Clean", out output).ShouldBe(0, output);
            Assert.False(Directory.Exists(igor.InWork("cache", "Example_cache")), output);
            Assert.False(Directory.Exists(igor.InWork("out")), output);
        }

        /// <summary>
        /// Compile first creates every part's cache folder, then each Clean verb must remove its
        /// own folder and out. The audio folder sits directly under Default, unlike the
        /// Example/Default paths of code and graphics.
        /// </summary>
        [Theory]
        [InlineData("CleanCode", "Example/Default/Scripts")]
        [InlineData("CleanGraphics", "Example/Default/Sprite")]
        [InlineData("CleanAudio", "Default/Audio")]
        public void CleanParts_RemoveTheirCacheAndTheOutputFolder(string verb, string part)
        {
            var igor = new IgorProcess("switch-clean-part");
            igor.Igor("switch", "Compile", out string output).ShouldBe(0, output);
            Assert.True(Directory.Exists(igor.InWork("cache", "Example_cache", part)), output);
            igor.Igor("switch", verb, out output).ShouldBe(0, output);
            Assert.False(Directory.Exists(igor.InWork("cache", "Example_cache", part)), output);
            Assert.False(Directory.Exists(igor.InWork("out")), output);
        }

        [Fact]
        public void Stop_Completes()
        {
            var igor = new IgorProcess("switch-stop");
            // Stop needs no earlier build: in a fresh work folder it must still exit 0 and print
            // the completion line.
            igor.Igor("switch", "Stop", out string output).ShouldBe(0, output);
            Assert.Contains("Igor complete.", output);
        }
    }
}
