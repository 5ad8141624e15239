/*
 * Drives the mac target's Compile, Run, PackageZip, PackageDMG, Stop, Clean and CleanCode verbs
 * against a Mac reached over the local sshd as its own user. The static fields call StartMac once,
 * when the class is first used: it runs stubs/mac/start.sh and takes the last output line as the
 * user name, and getent then gives that user's home. Before each test, Mac wipes the user's
 * igor-mac, Library, authorized_keys and .hdiutil-mounts paths, then sets targetOptions. RunUntil
 * handles VM runs, which do not end on their own, and Shell runs setup commands through bash.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Igor.Tests
{
    /// <summary>
    /// The mac target on the stand-in Mac: this checkout's Mac user on the local sshd, whose PATH starts with the Mac's
    /// commands in stubs/mac (stubs/mac/start.sh makes it). Each test starts with an empty Mac side.
    /// </summary>
    public class MacTests
    {
        /// <summary>
        /// Static initializers run in textual order, so MacUser must stay above MacHome, which uses
        /// it, and MacHome above MacGame.
        /// </summary>
        internal static readonly string MacUser = StartMac();
        /// <summary>
        /// The shell cuts the sixth field of the user's passwd line, which is the home directory.
        /// </summary>
        internal static readonly string MacHome = Shell("getent passwd " + MacUser + " | cut -d: -f6");
        /// <summary>
        /// The folder on the Mac side where the mac target builds and installs the Example game.
        /// </summary>
        private static readonly string MacGame = Path.Combine(MacHome, "igor-mac", "GM_MAC", "Example");

        private static string StartMac()
        {
            IgorProcess.Run(Path.Combine(IgorProcess.Stubs, "mac", "start.sh"), new string[0], IgorProcess.Root, null, out string output).ShouldBe(0, output);
            // start.sh may print other lines first; Trim drops the trailing newline, so the last
            // line is the user name.
            return output.Trim().Split('\n').Last();
        }

        internal static string Shell(string command)
        {
            // Runs with / as the working directory and fails the calling test on a non-zero exit;
            // the output is trimmed, so a command that prints one value returns it bare.
            IgorProcess.Run("bash", new[] { "-c", command }, "/", null, out string output).ShouldBe(0, output);
            return output.Trim();
        }

        private static IgorProcess Mac(string name)
        {
            // Removes only these paths under the Mac user's home, so each test starts with no
            // installed game, no identities file, no authorized keys and no mount folder.
            foreach (string dir in new[] { "igor-mac", "Library", ".ssh/authorized_keys", ".hdiutil-mounts" })
            {
                Shell("rm -rf " + Path.Combine(MacHome, dir));
            }
            var igor = new IgorProcess("mac-" + name);
            // Each test then uses the mac-target.json from its own work folder as targetOptions.
            igor.Set("targetOptions", igor.InWork("mac-target.json"));
            return igor;
        }

        /// <summary>Leaves the setting out of the work folder's preferences, as for a user who never set it.</summary>
        internal static void WithoutPreference(IgorProcess igor, string key)
        {
            // Parses preferences.json as an object, drops the key and writes it back;
            // JsonObject.Remove just returns false when the key is absent.
            JsonObject settings = JsonNode.Parse(File.ReadAllText(igor.InWork("preferences.json"))).AsObject();
            settings.Remove(key);
            File.WriteAllText(igor.InWork("preferences.json"), settings.ToJsonString());
        }

        /// <summary>
        /// Runs mac Run until the output shows the marker, then ends it: a VM run follows the runner's log on the Mac
        /// until the IDE stops it.
        /// </summary>
        private static string RunUntil(IgorProcess igor, string marker)
        {
            // Starts Igor.dll from the test's output folder by hand, with both streams redirected,
            // so the output can be watched while the process still runs.
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = igor.Work, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Igor.dll"), "-options=" + igor.Variables, "--", "mac", "Run" }) info.ArgumentList.Add(arg);
            // HOME points at the test's own home folder, not at the test runner's.
            info.Environment["HOME"] = igor.Home;
            var output = new StringBuilder();
            using var seen = new ManualResetEventSlim();
            using var p = new Process { StartInfo = info };
            // Both streams share this handler: it appends under a lock because the two streams
            // raise events on different threads, and it signals once any line contains the marker.
            DataReceivedEventHandler onLine = (s, e) =>
            {
                // A null line marks the end of a stream.
                if (e.Data == null) return;
                lock (output) output.AppendLine(e.Data);
                if (e.Data.Contains(marker)) seen.Set();
            };
            p.OutputDataReceived += onLine;
            p.ErrorDataReceived += onLine;
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // Waits at most two minutes; found is false on a timeout, and the process is killed
            // either way.
            bool found = seen.Wait(TimeSpan.FromMinutes(2));
            // Kill(true) ends the whole process tree, and WaitForExit then lets the pending output
            // events finish before the text is read.
            p.Kill(true);
            p.WaitForExit();
            // The assertion comes after the kill, so a timeout leaves no process behind and its
            // message shows everything seen so far.
            Assert.True(found, output.ToString());
            return output.ToString();
        }

        [Fact]
        public void Compile_WritesOptionsIniAndTheGameZip()
        {
            var igor = Mac("compile");
            WithoutPreference(igor, "machine.Platform Settings.macOS.suppress_build");
            igor.Igor("mac", "Compile", out string output).ShouldBe(0, output);
            string ini = File.ReadAllText(igor.InWork("out", "options.ini"));
            Assert.Contains("[Mac]", ini);
            Assert.Contains("DisplayName=\"Example Game\"", ini);
            // The four version fields must be on consecutive lines in this order: 1, 2, 3 and
            // build number 7.
            Assert.Contains("MajorVersion=\"1\"\nMinorVersion=\"2\"\nBuildVersion=\"3\"\nBuildNumber=\"7\"", ini);
            // The ini carries the Mac user started for the class.
            Assert.Contains("UserName=\"" + MacUser + "\"", ini);
            Assert.True(File.Exists(igor.InWork("out", "Example.zip")), output);
        }

        [Fact]
        public void Run_VMInstallsTheRunnerAndShowsTheGamesOutput()
        {
            var igor = Mac("run-vm");
            // A VM run never ends by itself, so RunUntil stops it once the game's line appears.
            string output = RunUntil(igor, "Hello from the example game");
            Assert.Contains("Igor complete.", output);
            // Exactly one folder ending in " Runner.app" must be installed.
            Assert.Single(Directory.GetDirectories(MacGame, "* Runner.app"));
            Assert.True(File.Exists(Path.Combine(MacGame, "GameAssetsMac.zip")), output);
        }

        [Fact]
        public void Run_YYCBuildsTheXcodeProjectAndRunsTheApp()
        {
            var igor = Mac("run-yyc");
            igor.Igor("mac", "Run", out string output, "-runtime=YYC").ShouldBe(0, output);
            Assert.Contains("** BUILD SUCCEEDED **", output);
            Assert.Contains("Hello from the example game", output);
            // The completion message must be the last output, after the game has run.
            Assert.EndsWith("Igor complete.", output.Trim());
            Assert.True(File.Exists(Path.Combine(MacGame, "Example", "Example", "Supporting Files", "icon.icns")), output);
        }

        [Fact]
        public void Run_YYCGameExitStatusFailsTheRun()
        {
            var igor = Mac("run-yyc-fail");
            igor.Set("projectPath", LinuxTests.CopyProjectWithScript(igor, "show_debug_message(\"failing\");\ngame_end(3);\n"));
            // With YYC, the game's exit status 3 shows in the output as exitcode=3, and Igor exits
            // with 1.
            igor.Igor("mac", "Run", out string output, "-runtime=YYC").ShouldBe(1, output);
            Assert.Contains("failing", output);
            Assert.Contains("exitcode=3", output);
            Assert.DoesNotContain("Igor complete.", output);
        }

        [Fact]
        public void Run_YYCBuildsExtensionCodeFromTheMacAndStopsOnBuildErrors()
        {
            var igor = Mac("run-yyc-extension");
            igor.Set("projectPath", LinuxTests.CopyProjectWithScript(igor, "show_debug_message(\"never\");\n"));
            igor.Set("projectDir", igor.InWork("game"));
            string source = igor.InWork("mac-source");
            Directory.CreateDirectory(source);
            // A C++ file that cannot compile, placed in the folder that the extension's
            // macSourceDir names.
            File.WriteAllText(Path.Combine(source, "broken.cpp"), "int broken( {\n");
            Directory.CreateDirectory(igor.InWork("game", "extensions", "Native"));
            // The extension's .yy names the source folder, so the build copies broken.cpp into
            // Extensions/Native of the Mac project.
            File.WriteAllText(igor.InWork("game", "extensions", "Native", "Native.yy"), "{\"macSourceDir\": \"" + source + "\"}");
            igor.Igor("mac", "Run", out string output, "-runtime=YYC").ShouldBe(1, output);
            Assert.True(File.Exists(Path.Combine(MacGame, "Example", "Example", "Extensions", "Native", "broken.cpp")), output);
            Assert.Contains("xcodebuild failed (exit code 65)", output);
            // The compiler's error location in broken.cpp must reach the output, and the game must
            // never print.
            Assert.Matches("broken.cpp:1:[0-9]+: error:", output);
            Assert.DoesNotContain("never", output);
        }

        [Theory]
        [InlineData("VM", "Example Game.app", "Mac_Runner")]
        [InlineData("YYC", "Example.app", "Example")]
        public void PackageZip_BringsBackTheRunnableApp(string runtime, string app, string executable)
        {
            var igor = Mac("package-zip");
            igor.Igor("mac", "PackageZip", out string output, "-runtime=" + runtime).ShouldBe(0, output);
            Assert.Contains("Manifest: " + igor.InWork("Example.zip"), output);
            string dir = igor.InWork("unpacked");
            ZipFile.ExtractToDirectory(igor.InWork("Example.zip"), dir);
            Assert.False(Directory.Exists(Path.Combine(dir, app, "Contents", "_CodeSignature")), "the signature is stripped");
            string exe = Path.Combine(dir, app, "Contents", "MacOS", executable);
            // Sets the user read and execute bits on the app's executable so it can be started
            // directly.
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            Assert.Equal(0, IgorProcess.Run(exe, new string[0], dir, null, out string game));
            Assert.Contains("Hello from the example game", game);
        }

        [Fact]
        public void PackageZip_OverALargerTargetFileLeavesOnlyTheNewZip()
        {
            var igor = Mac("package-over");
            // A 1,000,000-byte random file is larger than the new zip, so the zip only opens if
            // the old file is fully replaced; seed 1 gives the same bytes on every run.
            byte[] stale = new byte[1_000_000];
            new Random(1).NextBytes(stale);
            File.WriteAllBytes(igor.InWork("Example.zip"), stale);
            igor.Igor("mac", "PackageZip", out string output).ShouldBe(0, output);
            using ZipArchive zip = ZipFile.OpenRead(igor.InWork("Example.zip"));
            Assert.Contains("Example Game.app/Contents/Info.plist", zip.Entries.Select(e => e.FullName));
        }

        [Theory]
        [InlineData("VM", "Example Game.app")]
        [InlineData("YYC", "Example.app")]
        public void PackageDMG_BringsBackTheDiskImage(string runtime, string app)
        {
            var igor = Mac("package-dmg");
            igor.Set("targetFile", igor.InWork("Example.dmg"));
            igor.Igor("mac", "PackageDMG", out string output, "-runtime=" + runtime).ShouldBe(0, output);
            using ZipArchive dmg = ZipFile.OpenRead(igor.InWork("Example.dmg"));
            var names = dmg.Entries.Select(e => e.FullName).ToList();
            Assert.Contains(app + "/Contents/Info.plist", names);
            // Besides the app, the image holds an Applications entry and the background picture
            // under .background.
            Assert.Contains("Applications", names);
            Assert.Contains(".background/installer_background.png", names);
        }

        [Fact]
        public void PackageZip_SignsWithTheSigningIdentity()
        {
            var igor = Mac("package-sign");
            // Uses the helper from Ps4Tests to set the signing identity option for this project.
            Ps4Tests.SetPlatformOption(igor, "option_mac_signing_identity", "Developer ID Application: Example");
            // Writes the identity into Library/Keychains/identities and gives the Library tree to
            // the Mac user, so the signing step finds a matching entry.
            Shell("mkdir -p " + MacHome + "/Library/Keychains && echo 'Developer ID Application: Example' > " + MacHome + "/Library/Keychains/identities && chown -R " + MacUser + ": " + MacHome + "/Library");
            igor.Igor("mac", "PackageZip", out string output, "-runtime=YYC").ShouldBe(0, output);
            using ZipArchive zip = ZipFile.OpenRead(igor.InWork("Example.zip"));
            // The signed app's CodeResources must start with the identity that was used.
            using var reader = new StreamReader(zip.GetEntry("Example.app/Contents/_CodeSignature/CodeResources").Open());
            Assert.StartsWith("Identity: Developer ID Application: Example", reader.ReadToEnd());
        }

        [Fact]
        public void PackageZip_UnknownSigningIdentityFails()
        {
            var igor = Mac("package-sign-unknown");
            Ps4Tests.SetPlatformOption(igor, "option_mac_signing_identity", "Nobody");
            // An identity missing from the keychain fails with exit code 1 and leaves no zip
            // behind.
            igor.Igor("mac", "PackageZip", out string output).ShouldBe(1, output);
            Assert.Contains("Could not find matching certificate for Nobody", output);
            Assert.False(File.Exists(igor.InWork("Example.zip")), output);
        }

        [Fact]
        public void Constructor_AppStoreYYCWithoutTeamIdIsRefused()
        {
            var igor = Mac("app-store");
            Ps4Tests.SetPlatformOption(igor, "option_mac_build_app_store", true);
            // An app-store YYC build without a team id is refused with exit code 1, already at
            // Compile.
            igor.Igor("mac", "Compile", out string output, "-runtime=YYC").ShouldBe(1, output);
            Assert.Contains("'Mac App Store' YYC builds require", output);
        }

        [Fact]
        public void Stop_KillsTheRunnerOnTheMac()
        {
            var igor = Mac("stop");
            string runner = igor.InWork("Mac_Runner");
            // A copy of sleep named Mac_Runner, run as the Mac user for 60 seconds, is what Stop
            // must kill by name.
            File.Copy("/bin/sleep", runner);
            using var process = Process.Start("runuser", new[] { "-u", MacUser, "--", runner, "60" });
            // Half a second lets the process start before Stop looks for it.
            Thread.Sleep(500);
            igor.Igor("mac", "Stop", out string output).ShouldBe(0, output);
            Assert.Contains("Killing all processes 'Mac_Runner'", output);
            // Waits up to ten seconds for the runner to end.
            Assert.True(process.WaitForExit(10_000), "the runner still runs");
        }

        [Fact]
        public void Clean_RemovesTheMacFolderAndTheLocalOnes()
        {
            var igor = Mac("clean");
            igor.Igor("mac", "Compile", out string output).ShouldBe(0, output);
            // Creates the game folder on the Mac, owned by the Mac user, so Clean can remove it
            // without sudo.
            Shell("mkdir -p " + MacGame + " && chown -R " + MacUser + ": " + MacHome + "/igor-mac");
            igor.Igor("mac", "Clean", out output).ShouldBe(0, output);
            Assert.False(Directory.Exists(MacGame), output);
            Assert.False(Directory.Exists(igor.InWork("out")), output);
            Assert.False(Directory.Exists(igor.InWork("cache", "Example_cache")), output);
            Assert.DoesNotContain("sudo", output);
        }

        [Fact]
        public void Clean_FallsBackToSudoAndFailsWhenThatFails()
        {
            var igor = Mac("clean-sudo");
            // Only the game folder itself goes to the Mac user; locked and its file keep the
            // test's own owner, so the plain removal fails and Clean falls back to sudo.
            Shell("mkdir -p " + MacGame + "/locked && touch " + MacGame + "/locked/file && chown " + MacUser + ": " + MacGame);
            igor.Igor("mac", "Clean", out string output).ShouldBe(1, output);
            Assert.Contains("sudo -S rm -rf " + MacGame, output);
            Assert.Contains("Cannot complete clean operation.", output);
        }

        [Fact]
        public void CleanCode_RemovesTheGeneratedCodeOnTheMac()
        {
            var igor = Mac("cleancode");
            // The three code folders CleanCode must remove; Supporting Files is created too and
            // must survive.
            string[] code = { "ExampleFromPC/Game", "Example/Example/Game", "Example/build" };
            foreach (string dir in code.Append("Example/Example/Supporting Files")) Directory.CreateDirectory(Path.Combine(MacGame, dir));
            // Gives the created tree to the Mac user so the removal over ssh is allowed.
            Shell("chown -R " + MacUser + ": " + MacHome + "/igor-mac");
            igor.Igor("mac", "CleanCode", out string output).ShouldBe(0, output);
            foreach (string dir in code) Assert.False(Directory.Exists(Path.Combine(MacGame, dir)), dir + "\n" + output);
            Assert.True(Directory.Exists(Path.Combine(MacGame, "Example", "Example", "Supporting Files")));
        }

        [Fact]
        public void BashEscapeString_KeepsPlainPathsAndTheLeadingTilde()
        {
            // A path made only of letters, digits, slashes, dots, dashes and underscores comes
            // back unchanged.
            Assert.Equal("/home/u/GM_MAC/Ex-1.2/a_b", Utils.BashEscapeString("/home/u/GM_MAC/Ex-1.2/a_b"));
            // The space, quote and $ must be escaped while the leading tilde still expands, so
            // bash with HOME=/h prints /h/a b/it's $x.
            string word = Utils.BashEscapeString("~/a b/it's $x");
            IgorProcess.Run("bash", new[] { "-c", "printf %s " + word }, "/", new Dictionary<string, string> { ["HOME"] = "/h" }, out string output);
            Assert.Equal("/h/a b/it's $x", output.Trim());
        }
    }
}
