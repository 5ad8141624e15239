/*
 * Runs the linux target's Run, Package and Clean verbs against the device named remote in
 * devices.json, which reaches a real sshd on this machine. The Sshd fixture is built once for the
 * class. It reads the device's username and password, starts sshd through start.sh with a PATH
 * that puts the stub folders first, and looks up that user's home. Every test goes through Remote,
 * which adds -device=remote. All tests share that one home, so the install folder under it is the
 * same across tests.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Xunit;

namespace Igor.Tests
{
    /// <summary>
    /// The linux target on a remote machine (RealSSH): the example's device "remote" names the real sshd on this
    /// machine and this checkout's login user, whose PATH puts the stand-in x86_64 uname first (the AppImage branch:
    /// unshare and chroot run as that user, not as root).
    /// </summary>
    public class LinuxRemoteTests : IClassFixture<LinuxRemoteTests.Sshd>
    {
        /// <summary>Starts sshd and makes the device's user with its password, once for the class.</summary>
        public class Sshd
        {
            /// <summary>
            /// The login user's home directory; the tests look for the remote install folder under
            /// it.
            /// </summary>
            public readonly string Home;

            public Sshd()
            {
                var igor = new IgorProcess("sshd");
                // The username and password come from the remote device entry in the work folder's
                // devices.json, so sshd is set up for the login that entry names.
                JsonNode remote = JsonNode.Parse(File.ReadAllText(igor.InWork("devices.json")))["linux"]["remote"];
                string user = (string)remote["username"];
                // A colon-joined PATH with bin ahead of arch/x86_64, passed to start.sh as its
                // third argument after the user and password.
                string path = Path.Combine(IgorProcess.Stubs, "bin") + ":" + Path.Combine(IgorProcess.Stubs, "arch", "x86_64");
                IgorProcess.Run("bash", new[] { Path.Combine(IgorProcess.Stubs, "sshd", "start.sh"), user, (string)remote["password"], path }, IgorProcess.Root, null, out string output).ShouldBe(0, output);
                IgorProcess.Run("getent", new[] { "passwd", user }, IgorProcess.Root, null, out output).ShouldBe(0, output);
                // getent prints name:password:uid:gid:gecos:home:shell, so index 5 is the home
                // directory; Trim drops the trailing newline before the split.
                Home = output.Trim().Split(':')[5];
            }
        }

        private readonly string installDir;

        public LinuxRemoteTests(Sshd sshd)
        {
            // The install folder sits under the sshd user's home, not under the test's own home.
            installDir = Path.Combine(sshd.Home, "GameMakerStudio2");
        }

        /// <summary>
        /// Runs one linux verb against the remote device and returns Igor's exit code, with the
        /// combined output for the assertions.
        /// </summary>
        private static int Remote(IgorProcess igor, string verb, out string output)
        {
            return igor.Igor("linux", verb, out output, "-device=remote");
        }

        [Fact]
        public void Run_TwiceReusesTheInstalledKey()
        {
            var igor = new IgorProcess("remote-run");
            Remote(igor, "Run", out string output).ShouldBe(0, output);
            Assert.Contains("Hello from the example game", output);
            // After the first Run the key exists in the work folder's user directory, so the
            // second Run must not print the setup message.
            Assert.True(File.Exists(igor.InWork("user", "evdaren.ppk")), output);
            Assert.True(File.Exists(Path.Combine(installDir, "GameAssetsLinux.zip")), output);
            // Nothing is installed under the test's own HOME, which is where a local run would put
            // it.
            Assert.False(Directory.Exists(Path.Combine(igor.Home, "GameMakerStudio2")), output);
            Remote(igor, "Run", out output).ShouldBe(0, output);
            Assert.Contains("Hello from the example game", output);
            Assert.DoesNotContain("Need to setup the key!", output);
        }

        [Fact]
        public void Run_StaleKeyCopyIsReplaced()
        {
            var igor = new IgorProcess("remote-stale-key");
            // Seeds an out-of-date copy with different contents and an old write time; after Run
            // its contents must equal the .ppk file.
            string copy = igor.InWork("user", "evdaren");
            File.WriteAllText(copy, "stale");
            File.SetLastWriteTimeUtc(copy, new DateTime(2000, 1, 1));
            Remote(igor, "Run", out string output).ShouldBe(0, output);
            Assert.Equal(File.ReadAllText(igor.InWork("user", "evdaren.ppk")), File.ReadAllText(copy));
        }

        [Fact]
        public void Run_HostShowingAnotherKeyIsRefused()
        {
            var igor = new IgorProcess("remote-host-key");
            string host = (string)JsonNode.Parse(File.ReadAllText(igor.InWork("devices.json")))["linux"]["remote"]["hostname"];
            // Seeds known_hosts with a different ed25519 key for the device's host, so the host's
            // real key cannot match and Run must stop before the game prints.
            File.WriteAllText(igor.InWork("user", "known_hosts"), host + " ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIBmVoF6W8nK1p0p3h5XqfS0Q3n2hJcGk8k5dW1yq0Z7a\n");
            Assert.NotEqual(0, Remote(igor, "Run", out string output));
            Assert.Contains("The host key of " + host + " differs", output);
            Assert.DoesNotContain("Hello from the example game", output);
        }

        [Fact]
        public void Package_TwiceCopiesTheZipBack()
        {
            var igor = new IgorProcess("remote-package");
            string zip = igor.InWork("Example.zip");
            Remote(igor, "Package", out string output).ShouldBe(0, output);
            // Deleting the local zip between runs checks that the second Package copies it back
            // again rather than finding the earlier copy.
            File.Delete(zip);
            Remote(igor, "Package", out output).ShouldBe(0, output);
            Assert.Contains("Manifest: " + zip, output);
            using ZipArchive archive = ZipFile.OpenRead(zip);
            Assert.NotNull(archive.GetEntry("Example"));
            Assert.NotNull(archive.GetEntry("assets/game.unx"));
        }

        [Fact]
        public void Clean_RemovesTheRemoteInstallFolder()
        {
            var igor = new IgorProcess("remote-clean");
            Remote(igor, "Run", out string output).ShouldBe(0, output);
            // Run creates the install folder first, so Clean has something to remove.
            Assert.True(Directory.Exists(installDir), output);
            Remote(igor, "Clean", out output).ShouldBe(0, output);
            Assert.False(Directory.Exists(installDir), output);
        }

        [Fact]
        public void Run_WrongPasswordWarnsAndFails()
        {
            var igor = new IgorProcess("remote-wrong-password");
            string devices = igor.InWork("devices.json");
            JsonNode all = JsonNode.Parse(File.ReadAllText(devices));
            // Only the password changes, so the connection is made and it is the login that fails.
            all["linux"]["remote"]["password"] = "wrong";
            File.WriteAllText(devices, all.ToJsonString());
            Assert.NotEqual(0, Remote(igor, "Run", out string output));
            Assert.Contains("WARNING: Unable to connect to remote client: Permission denied", output);
            // The failure must be the plain warning, with no mismatch message and no stack-trace
            // lines, which start with three spaces and "at".
            Assert.DoesNotContain("Mismatched", output);
            Assert.DoesNotContain("   at ", output);
        }
    }
}
