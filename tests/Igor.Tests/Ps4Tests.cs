/*
 * Drives the tool's ps4 target end to end through IgorProcess. Each test gets its own named work
 * folder and sets the package folder, and some also set a changed platformConfig or preferences
 * file. It then runs one verb (Compile, Run, Package or Clean) and checks the exit code, the
 * printed log and the files left in the work folder. Target sets targetFile before any run,
 * because the package tests look for their output under it and the launch failure message names
 * it. SolutionDir names the cache folder where a YYC build's executable is expected, and the run
 * and package tests compare against it.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Xunit;

namespace Igor.Tests
{
    /// <summary>
    /// The ps4 target with the stand-in SDK, devkit and Visual Studio (stubs/ps4-sdk) that the
    /// example's preferences point at; the package folder is targetFile, ending in .pkg.
    /// </summary>
    public class Ps4Tests
    {
        /// <summary>
        /// Prefixes the work folder name with ps4- to keep these tests' files apart from the other
        /// targets'. targetFile is a folder path ending in .pkg, and the package file is expected
        /// inside it, not at that path.
        /// </summary>
        private static IgorProcess Target(string name)
        {
            var igor = new IgorProcess("ps4-" + name);
            igor.Set("targetFile", igor.InWork("Example.pkg"));
            return igor;
        }

        /// <summary>The example's platform options with one changed, as the build's platformConfig.</summary>
        internal static void SetPlatformOption(IgorProcess igor, string key, JsonNode value)
        {
            // Starts from the example's platform.json on every call, not from an earlier work
            // copy, so a second call drops the first change. The SwitchTests version keeps earlier
            // changes instead.
            JsonObject options = JsonNode.Parse(File.ReadAllText(Path.Combine(IgorProcess.Root, "example", "platform.json"))).AsObject();
            options[key] = value;
            // The changed copy goes in the work folder, so the example file every test reads stays
            // as it is.
            File.WriteAllText(igor.InWork("platform.json"), options.ToJsonString());
            igor.Set("platformConfig", igor.InWork("platform.json"));
        }

        /// <summary>
        /// Cache folder holding a YYC build's solution. YYC runs leave Example.elf here and VM runs
        /// leave none, which the run and package tests rely on.
        /// </summary>
        private static string SolutionDir(IgorProcess igor) => igor.InWork("cache", "Example_cache", "Default", "Scripts", "llvm-ps4", "PS4solution");

        [Fact]
        public void Compile_WritesOptionsIniAndTheMemoryFile()
        {
            var igor = Target("compile");
            // Exit code 0 is checked first. The output goes along as the assertion message, so a
            // failed build shows its whole log.
            igor.Igor("ps4", "Compile", out string output).ShouldBe(0, output);
            string ini = File.ReadAllText(igor.InWork("out", "options.ini"));
            Assert.Contains("[PS4]", ini);
            Assert.Contains("MaxDisplayWidth=\"1920\"", ini);
            // The memory file holds six space-separated numbers from the example's options. The
            // whole text is compared, so any change in order or spacing fails the test.
            Assert.Equal("1024 3072 1024 4096 1920 1080", File.ReadAllText(igor.InWork("out", "ps4memory")));
            Assert.True(File.Exists(igor.InWork("out", "game.win")), output);
        }

        /// <summary>
        /// Each case raises one pool option to 4700 and expects the matching limit message. 4700 is
        /// over the base limit of 4652 but under the Pro limit of 5292, so the Pro check must count
        /// more than this one option to go over.
        /// </summary>
        [Theory]
        [InlineData("option_ps4_garlic", "PS4 base memory pool allocations exceed 4652MB")]
        [InlineData("option_ps4_neo_garlic", "PS4 Pro memory pool allocations exceed 5292MB")]
        public void Compile_MemoryOverTheBudgetStopsBeforeTheCompiler(string option, string message)
        {
            var igor = Target("memory");
            SetPlatformOption(igor, option, 4700);
            igor.Igor("ps4", "Compile", out string output).ShouldBe(1, output);
            Assert.Contains(message, output);
            // No asset compiler line in the output shows the budget check runs before compiling
            // starts.
            Assert.DoesNotContain("Running asset compiler", output);
        }

        [Fact]
        public void Compile_UnsetSdkPathStops()
        {
            var igor = Target("no-sdk");
            // An empty JSON object as preferences leaves the SDK path unset, which must stop
            // Compile with exit code 1.
            File.WriteAllText(igor.InWork("preferences.json"), "{}");
            igor.Set("preferences", igor.InWork("preferences.json"));
            igor.Igor("ps4", "Compile", out string output).ShouldBe(1, output);
            Assert.Contains("PS4 SDK path was not properly configured", output);
        }

        [Theory]
        [InlineData("VM")]
        [InlineData("YYC")]
        public void Run_PrintsTheGamesOutputFromTheDevkit(string runtime)
        {
            var igor = Target("run");
            // Run builds, deploys and starts the game, and the game's printed message must reach
            // this output. For both runtimes the NpToolkit module is expected in out/sce_module.
            igor.Igor("ps4", "Run", out string output, "-runtime=" + runtime).ShouldBe(0, output);
            Assert.Contains("Hello from the example game", output);
            Assert.True(File.Exists(igor.InWork("out", "sce_module", "libSceNpToolkit2.prx")), output);
            // Only a YYC build leaves Example.elf in the solution folder. For VM the file must be
            // absent, so the assertion compares its existence with the runtime.
            Assert.Equal(runtime == "YYC", File.Exists(Path.Combine(SolutionDir(igor), "Example.elf")));
        }

        [Fact]
        public void Run_RerunStartsTheLastYYCBuildWithoutCompiling()
        {
            var igor = Target("rerun");
            igor.Igor("ps4", "Run", out string output, "-runtime=YYC").ShouldBe(0, output);
            // The first run leaves a YYC build, and -rerun must start it again. The missing asset
            // compiler line shows nothing was rebuilt.
            igor.Igor("ps4", "Run", out output, "-runtime=YYC", "-rerun").ShouldBe(0, output);
            Assert.DoesNotContain("Running asset compiler", output);
            Assert.Contains("Hello from the example game", output);
        }

        [Fact]
        public void Run_DebugAttachesTheDebuggerAtTheDevkitsAddress()
        {
            var igor = Target("debug");
            // The address is read from targets.devkit.address in the example's ps4-devkit.json, so
            // the expected line follows that file rather than a fixed value.
            string address = JsonNode.Parse(File.ReadAllText(Path.Combine(IgorProcess.Root, "example", "ps4-devkit.json")))["targets"]["devkit"]["address"].ToString();
            igor.Igor("ps4", "Run", out string output, "-debug").ShouldBe(0, output);
            // The debugger line joins that address with port 6509 and the quoted path of
            // out/game.yydebug, which must also exist after the run.
            Assert.Contains("Launching debugger: " + address + ":6509 \"" + igor.InWork("out", "game.yydebug") + "\"", output);
            Assert.True(File.Exists(igor.InWork("out", "game.yydebug")), output);
        }

        [Theory]
        [InlineData("VM")]
        [InlineData("YYC")]
        public void Package_WritesThePackageInTargetFile(string runtime)
        {
            var igor = Target("package");
            // The package must sit inside the targetFile folder under this file name, and the same
            // path must be printed after "Manifest: ".
            string pkg = igor.InWork("Example.pkg", "IV0000-EXMP00001_00-EXAMPLEGAME00000.pkg");
            igor.Igor("ps4", "Package", out string output, "-runtime=" + runtime).ShouldBe(0, output);
            Assert.Contains("Manifest: " + pkg, output);
            using ZipArchive zip = ZipFile.OpenRead(pkg);
            // The package is opened as a zip archive. It must hold game data, a system module and
            // param.sfo, but no debug data, since this run has no -debug.
            var names = zip.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("games/game.win", names);
            Assert.Contains("sce_module/libc.prx", names);
            Assert.Contains("sce_sys/param.sfo", names);
            Assert.DoesNotContain("games/game.yydebug", names);
            // eboot.bin must match in length the YYC build's Example.elf, or for VM the runner
            // executable under IgorProcess.Stubs. Only the lengths are compared.
            string eboot = runtime == "YYC" ? Path.Combine(SolutionDir(igor), "Example.elf") : Path.Combine(IgorProcess.Stubs, "runtime", "PS4", "PS4Runner.elf");
            Assert.Equal(new FileInfo(eboot).Length, zip.GetEntry("eboot.bin").Length);
        }

        [Fact]
        public void Package_LaunchInstallsAndStartsItOnTheDevkit()
        {
            var igor = Target("package-launch");
            // With package_launch set to True, Package must also install and start the package.
            // The installed game data is expected under the work folder's
            // ps4-devkit/app/EXMP00001.
            igor.Set("package_launch", "True");
            igor.Igor("ps4", "Package", out string output).ShouldBe(0, output);
            Assert.Contains("Installed EXMP00001", output);
            Assert.Contains("Hello from the example game", output);
            Assert.True(File.Exists(igor.InWork("ps4-devkit", "app", "EXMP00001", "games", "game.win")), output);
        }

        [Fact]
        public void Package_LaunchWithoutAPackageStops()
        {
            var igor = Target("package-none");
            igor.Set("package_launch", "True");
            // An empty package id leaves no package file to launch. The run must fail, name the
            // targetFile folder in the message and install nothing.
            SetPlatformOption(igor, "option_ps4_package_id", "");
            igor.Igor("ps4", "Package", out string output).ShouldBe(1, output);
            Assert.Contains("Package file not found in " + igor.InWork("Example.pkg"), output);
            Assert.DoesNotContain("Installed", output);
        }

        [Fact]
        public void Clean_RemovesTheCacheAndTheOutputFolder()
        {
            var igor = Target("clean");
            // A YYC run comes first so the cache folder and out both exist, and Clean must then
            // remove both.
            igor.Igor("ps4", "Run", out string output, "-runtime=YYC").ShouldBe(0, output);
            igor.Igor("ps4", "Clean", out output).ShouldBe(0, output);
            Assert.False(Directory.Exists(igor.InWork("cache", "Example_cache")), output);
            Assert.False(Directory.Exists(igor.InWork("out")), output);
        }
    }
}
