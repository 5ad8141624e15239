/*
 * Drives the linux target's Compile, Run, Package, Stop and Clean verbs on this machine. The tests
 * check options.ini, the cache and install folders, the packages and the game's printed output.
 * Target builds each IgorProcess with the x86_64 or aarch64 arch folder at the front of its PATH,
 * and that folder picks the branch the target takes. CopyProjectWithScript copies the example
 * project into the work folder with a replaced Main script. Tests point projectPath at that copy
 * to make the game or the compiler fail, and MacTests reuses the helper.
 */
using System.IO.Compression;
using Xunit;

namespace Igor.Tests
{
    /// <summary>
    /// The linux target on this machine (LocalSSH). A stand-in uname picks the target's branch:
    /// x86_64 builds and runs an AppImage in the steamrt chroot, aarch64 runs the unpacked game.
    /// </summary>
    public class LinuxTests
    {
        /// <summary>
        /// Every test starts here: name gives the IgorProcess its own name, and arch picks the
        /// stubs/arch subfolder added to PathFirst.
        /// </summary>
        private static IgorProcess Target(string name, string arch)
        {
            var igor = new IgorProcess(name);
            igor.PathFirst.Add(Path.Combine(IgorProcess.Stubs, "arch", arch));
            return igor;
        }

        /// <summary>
        /// The local install folder is under the test's HOME; Run puts the game there and Clean
        /// must remove it.
        /// </summary>
        private static string InstallDir(IgorProcess igor) => Path.Combine(igor.Home, "GameMakerStudio2");

        [Fact]
        public void Compile_WritesOptionsIniAndRunsTheCompiler()
        {
            var igor = Target("compile", "aarch64");
            igor.Igor("linux", "Compile", out string output).ShouldBe(0, output);
            string ini = File.ReadAllText(igor.InWork("out", "options.ini"));
            Assert.Contains("[Linux]", ini);
            Assert.Contains("DisplayName=\"Example Game\"", ini);
            // Choosing the aarch64 arch folder on PATH is what shows up as the MachineType in the
            // ini.
            Assert.Contains("MachineType=\"aarch64\"", ini);
            Assert.True(File.Exists(igor.InWork("out", "Example.zip")), output);
        }

        [Theory]
        [InlineData("aarch64", "VM")]
        [InlineData("x86_64", "VM")]
        [InlineData("aarch64", "YYC")]
        [InlineData("x86_64", "YYC")]
        public void Run_PrintsTheGamesOutput(string arch, string runtime)
        {
            var igor = Target("run", arch);
            igor.Igor("linux", "Run", out string output, "-runtime=" + runtime).ShouldBe(0, output);
            Assert.Contains("Igor complete.", output);
            Assert.Contains("Hello from the example game", output);
            // Only YYC leaves a compiled executable under yyc/Example in the install folder, so VM
            // runs have no such file to check.
            if (runtime == "YYC")
            {
                Assert.True(File.Exists(Path.Combine(InstallDir(igor), "yyc", "Example", "Example")), output);
            }
        }

        [Fact]
        public void Run_GameExitStatusIsHonoured()
        {
            var igor = Target("run-fail", "aarch64");
            // game_end(3) makes the game exit with status 3, which Igor reports and turns into its
            // own exit code 1.
            igor.Set("projectPath", CopyProjectWithScript(igor, "show_debug_message(\"failing\");\ngame_end(3);\n"));
            igor.Igor("linux", "Run", out string output).ShouldBe(1, output);
            Assert.Contains("exited with non-zero status (3)", output);
        }

        [Fact]
        public void Run_RerunLaunchesTheInstalledGameWithoutCompiling()
        {
            var igor = Target("rerun", "aarch64");
            igor.Igor("linux", "Run", out string output).ShouldBe(0, output);
            // The -rerun flag launches what the first Run installed, so the asset compiler's
            // message must be absent while the game still prints.
            igor.Igor("linux", "Run", out output, "-rerun").ShouldBe(0, output);
            Assert.DoesNotContain("Running asset compiler", output);
            Assert.Contains("Hello from the example game", output);
        }

        [Fact]
        public void Compile_FailingCompilerStopsTheBuild()
        {
            var igor = Target("compile-fail", "aarch64");
            // Calling an undefined function makes the asset compiler fail, and the build must stop
            // before the completion message.
            igor.Set("projectPath", CopyProjectWithScript(igor, "not_a_function();\n"));
            Assert.NotEqual(0, igor.Igor("linux", "Run", out string output));
            Assert.Contains("asset compiler failed", output);
            Assert.DoesNotContain("Igor complete.", output);
        }

        [Theory]
        [InlineData("VM")]
        [InlineData("YYC")]
        public void PackageZip_HoldsTheExecutableGame(string runtime)
        {
            var igor = Target("package-zip", "aarch64");
            string zip = igor.InWork("Example.zip");
            igor.Igor("linux", "Package", out string output, "-runtime=" + runtime).ShouldBe(0, output);
            Assert.Contains("Created package: " + zip, output);
            Assert.Contains("Manifest: " + zip, output);
            string dir = igor.InWork("unpacked");
            ZipFile.ExtractToDirectory(zip, dir);
            Assert.True(File.Exists(Path.Combine(dir, "assets", "game.unx")));
            // The package must hold game.unx but not game.yydebug.
            Assert.False(File.Exists(Path.Combine(dir, "assets", "game.yydebug")));
            // Runs the unpacked Example executable from the extracted folder, showing the zip
            // alone is enough to start the game.
            Assert.Equal(0, IgorProcess.Run(Path.Combine(dir, "Example"), new string[0], dir, null, out string game));
            Assert.Contains("Hello from the example game", game);
        }

        [Fact]
        public void PackageZip_LeavesOutFilesOfAnEarlierPackage()
        {
            var igor = Target("package-stale", "aarch64");
            // Leftover files in out/package from an earlier build must not end up in the new zip.
            Directory.CreateDirectory(igor.InWork("out", "package"));
            File.WriteAllText(igor.InWork("out", "package", "stale.txt"), "old");
            igor.Igor("linux", "Package", out string output).ShouldBe(0, output);
            using var zip = ZipFile.OpenRead(igor.InWork("Example.zip"));
            Assert.DoesNotContain(zip.Entries, e => e.Name == "stale.txt");
        }

        [Fact]
        public void PackageZip_YYCProjectNameWithSquareBracketsKeepsTheExecutable()
        {
            var igor = Target("package-brackets", "aarch64");
            string project = CopyProjectWithScript(igor, "show_debug_message(\"x\");\n");
            // Renames the project to Ex[1] in both the .yyp and macros.json so the two agree; the
            // YYC executable is then expected as Ex_1_, with each bracket turned into an
            // underscore.
            File.WriteAllText(project, File.ReadAllText(project).Replace("\"name\": \"Example\"", "\"name\": \"Ex[1]\""));
            igor.Set("projectPath", project);
            File.WriteAllText(igor.InWork("macros.json"), File.ReadAllText(igor.InWork("macros.json")).Replace("\"project_name\": \"Example\"", "\"project_name\": \"Ex[1]\""));
            igor.Igor("linux", "Package", out string output, "-runtime=YYC").ShouldBe(0, output);
            using var zip = ZipFile.OpenRead(igor.InWork("Example.zip"));
            Assert.Contains(zip.Entries, e => e.Name == "Ex_1_");
        }

        [Fact]
        public void PackageZip_WithPackageLaunchRunsThePackageOnTheTarget()
        {
            var igor = Target("package-launch", "aarch64");
            // Setting package_launch to True makes Package also run the packaged game, which is
            // why its output appears here.
            igor.Set("package_launch", "True");
            igor.Igor("linux", "Package", out string output).ShouldBe(0, output);
            Assert.Contains("Running game from", output);
            Assert.Contains("Hello from the example game", output);
        }

        [Fact]
        public void PackageAppImage_RunsTheGame()
        {
            var igor = Target("package-appimage", "x86_64");
            string image = igor.InWork("Example.AppImage");
            // Setting targetFile to an .AppImage path is what makes Package build an AppImage
            // instead of the zip.
            igor.Set("targetFile", image);
            igor.Igor("linux", "Package", out string output).ShouldBe(0, output);
            Assert.Contains("Created package: " + image, output);
            // The image is started directly as an executable from the work folder.
            Assert.Equal(0, IgorProcess.Run(image, new string[0], igor.Work, null, out string game));
            Assert.Contains("Hello from the example game", game);
        }

        [Fact]
        public void PackageAppImage_OnArmIsRefused()
        {
            var igor = Target("package-appimage-arm", "aarch64");
            igor.Set("targetFile", igor.InWork("Example.AppImage"));
            // On aarch64 the same request fails with exit code 1 and a message saying ARM is not
            // supported.
            igor.Igor("linux", "Package", out string output).ShouldBe(1, output);
            Assert.Contains("AppImage is not yet supported on ARM", output);
        }

        [Fact]
        public void Stop_Completes()
        {
            var igor = Target("stop", "aarch64");
            // Stop succeeds even when no game was started.
            igor.Igor("linux", "Stop", out string output).ShouldBe(0, output);
            Assert.Contains("Igor complete.", output);
        }

        [Fact]
        public void Clean_RemovesTheCacheAndTheInstallFolder()
        {
            var igor = Target("clean", "aarch64");
            igor.Igor("linux", "Run", out string output).ShouldBe(0, output);
            Assert.True(Directory.Exists(InstallDir(igor)));
            igor.Igor("linux", "Clean", out output).ShouldBe(0, output);
            // Clean removes both the project's local cache and the install folder that Run
            // created.
            Assert.False(Directory.Exists(igor.InWork("cache", "Example_cache")), output);
            Assert.False(Directory.Exists(InstallDir(igor)), output);
        }

        [Theory]
        [InlineData("CleanCode", "Example/Default/Scripts")]
        [InlineData("CleanGraphics", "Example/Default/Sprite")]
        [InlineData("CleanAudio", "Default/Audio")]
        public void CleanParts_RemoveTheirCacheAndTheOutputFolder(string verb, string part)
        {
            var igor = Target("clean-part", "aarch64");
            igor.Igor("linux", "Compile", out string output).ShouldBe(0, output);
            string cache = igor.InWork("cache", "Example_cache");
            // The part's cache folder must exist after Compile, or its absence later would prove
            // nothing.
            Assert.True(Directory.Exists(Path.Combine(cache, part)));
            igor.Igor("linux", verb, out output).ShouldBe(0, output);
            Assert.False(Directory.Exists(Path.Combine(cache, part)), output);
            // For example, CleanCode must keep Example/Default/Sprite, while CleanGraphics and
            // CleanAudio must keep Example/Default/Scripts, so each verb removes only its own
            // part.
            Assert.True(Directory.Exists(Path.Combine(cache, "Example", "Default", verb == "CleanCode" ? "Sprite" : "Scripts")));
            // Every part-clean also deletes the whole out folder.
            Assert.False(Directory.Exists(igor.InWork("out")), output);
        }

        [Fact]
        public void CleanCode_YYCAlsoRemovesTheGeneratedCodeOnTheTarget()
        {
            var igor = Target("cleancode-yyc", "aarch64");
            igor.Igor("linux", "Run", out string output, "-runtime=YYC").ShouldBe(0, output);
            // A YYC Run leaves generated code in yyc/Example/Game under the install folder, and
            // CleanCode with -runtime=YYC must remove it there too.
            string game = Path.Combine(InstallDir(igor), "yyc", "Example", "Game");
            Assert.True(Directory.Exists(game));
            igor.Igor("linux", "CleanCode", out output, "-runtime=YYC").ShouldBe(0, output);
            Assert.False(Directory.Exists(game), output);
        }

        /// <summary>A copy of the example project whose script is the given text.</summary>
        internal static string CopyProjectWithScript(IgorProcess igor, string script)
        {
            // The copy goes to game in the work folder; File.Copy without overwrite throws on an
            // existing file, so a second call for the same IgorProcess would fail.
            string project = igor.InWork("game");
            foreach (string file in Directory.GetFiles(Path.Combine(IgorProcess.Root, "example", "game"), "*", SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to example/game and creates its subfolder before
                // copying.
                string target = Path.Combine(project, Path.GetRelativePath(Path.Combine(IgorProcess.Root, "example", "game"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // Overwrites the copied Main script, so the project runs exactly the given text.
            File.WriteAllText(Path.Combine(project, "scripts", "Main", "Main.gml"), script);
            // Returns the .yyp path, which the tests store as projectPath.
            return Path.Combine(project, "Example.yyp");
        }
    }
}
