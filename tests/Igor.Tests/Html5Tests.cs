/*
 * Runs the html5 target through IgorProcess and checks what it prints and writes to the work
 * folder. Target makes each work folder with SE_OFFLINE set. CopyProject gives a test its own copy
 * of the example project, so the test can add files or extensions, and points projectPath and
 * projectDir at that copy. Run tests read the game's printed lines and the server port from the
 * output, and packaging tests open the zip or site folder the program leaves behind. Some tests
 * write their own platform or device JSON into the work folder and point the variables at it.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace Igor.Tests
{
    /// <summary>
    /// The html5 target: the game folder served by the runtime's web server and run in Debian's
    /// headless Chromium through Selenium (device "headless-chrome"), or packaged as a zip or a folder.
    /// </summary>
    public class Html5Tests
    {
        private static IgorProcess Target(string name)
        {
            var igor = new IgorProcess(name);
            // selenium-manager then takes Debian's chromedriver from PATH without asking the network
            igor.Env["SE_OFFLINE"] = "true";
            return igor;
        }

        /// <summary>A copy of the example project in the work folder; returns its folder.</summary>
        private static string CopyProject(IgorProcess igor)
        {
            // The copy keeps the example's own Main script, so the game still prints its usual
            // line.
            string script = File.ReadAllText(Path.Combine(IgorProcess.Root, "example", "game", "scripts", "Main", "Main.gml"));
            string project = LinuxTests.CopyProjectWithScript(igor, script);
            // Set returns the same process, so both keys are written one after the other.
            igor.Set("projectPath", project).Set("projectDir", Path.GetDirectoryName(project));
            return Path.GetDirectoryName(project);
        }

        [Fact]
        public void Compile_WritesOptionsIniAndTheGameFolder()
        {
            var igor = Target("html5-compile");
            igor.Igor("html5", "Compile", out string output).ShouldBe(0, output);
            string ini = File.ReadAllText(igor.InWork("out", "options.ini"));
            // Exact match: the section header, four version parts and the display name, each line
            // ending in \n, with nothing more.
            Assert.Equal("[HTML5]\nMajorVersion=1\nMinorVersion=2\nBuildVersion=0\nRevisionVersion=0\nDisplayName=\"Example Game\"\n", ini);
            Assert.Contains("/m=html5", output);
            Assert.DoesNotContain("Failed to load Options", output);
            Assert.True(File.Exists(igor.InWork("out", "html5game", "Example.js")), output);
        }

        [Fact]
        public void Run_PrintsTheGamesLinesAndStopsTheServer()
        {
            var igor = Target("html5-run");
            igor.Igor("html5", "Run", out string output, "-device=headless-chrome").ShouldBe(0, output);
            Assert.Contains("Hello from the example game\n###game_end###0\nTotal time:", output);
            // The port is taken from the URL printed in the output; once Run has exited, a
            // connection to it must be refused, which throws SocketException.
            int port = int.Parse(Regex.Match(output, @"http://localhost:(\d+)/index\.html").Groups[1].Value);
            Assert.Throws<SocketException>(() => new TcpClient("localhost", port));
        }

        [Fact]
        public void Run_RerunServesTheExistingGameWithoutCompiling()
        {
            var igor = Target("html5-rerun");
            igor.Igor("html5", "Run", out string output, "-device=headless-chrome").ShouldBe(0, output);
            // A second run with -rerun in the same work folder must skip the asset compiler and
            // still run the game.
            igor.Igor("html5", "Run", out output, "-device=headless-chrome", "-rerun").ShouldBe(0, output);
            Assert.DoesNotContain("Running asset compiler", output);
            Assert.Contains("Hello from the example game", output);
        }

        [Fact]
        public void Run_PageWithoutTheDebugDivEndsWithTheTimeout()
        {
            var igor = Target("html5-timeout");
            string project = CopyProject(igor);
            Directory.CreateDirectory(Path.Combine(project, "datafiles"));
            File.WriteAllText(Path.Combine(project, "datafiles", "custom.html"), "<html><body>No game here</body></html>");
            // Starts from the example's platform.json and swaps only option_html5_index, so every
            // other option keeps its value.
            JsonObject options = JsonNode.Parse(File.ReadAllText(Path.Combine(IgorProcess.Root, "example", "platform.json"))).AsObject();
            options["option_html5_index"] = "custom.html";
            File.WriteAllText(igor.InWork("platform.json"), options.ToJsonString());
            igor.Set("platformConfig", igor.InWork("platform.json"));
            // The exit code is not checked here; because the page lacks the debug div, the run
            // must end at the 2 second timeout.
            igor.Igor("html5", "Run", out string output, "-device=headless-chrome", "-timeout=2");
            Assert.Contains("Timed out after 2 seconds", output);
            // The custom page becomes out/index.html and is not copied into html5game.
            Assert.Equal("<html><body>No game here</body></html>", File.ReadAllText(igor.InWork("out", "index.html")));
            Assert.False(File.Exists(igor.InWork("out", "html5game", "custom.html")));
        }

        [Fact]
        public void Run_BusyPortFallsBackToAnotherPort()
        {
            var igor = Target("html5-busy-port");
            // Port 0 lets the operating system pick a free port, which stays taken while the
            // listener is alive; using stops it when the test ends.
            using var busy = new TcpListener(IPAddress.Any, 0);
            busy.Start();
            int port = ((IPEndPoint)busy.LocalEndpoint).Port;
            // The device names a browser that cannot be found and the busy port; Run must still
            // exit 0, report the port, move to another port and then fail to find the browser.
            File.WriteAllText(igor.InWork("devices.json"), "{\"html5\": {\"nobrowser\": {\"browser_path\": \"selenium:nobrowser\", \"server_port\": \"" + port + "\"}}}");
            igor.Set("devices", igor.InWork("devices.json"));
            igor.Igor("html5", "Run", out string output, "-device=nobrowser").ShouldBe(0, output);
            Assert.Contains("cannot listen on port " + port, output);
            Assert.Matches(@"with URL ""http://localhost:\d+/index.html""", output);
            // No printed URL may use the busy port.
            Assert.DoesNotContain("localhost:" + port + "/", output);
            Assert.Contains("Unable to find browser nobrowser", output);
        }

        /// <summary>
        /// Two routes to the same zip: the zip verb with target type folder, and the Package verb
        /// with target type Zip.
        /// </summary>
        [Theory]
        [InlineData("zip", "folder")]
        [InlineData("Package", "Zip")]
        public void Zip_PackagesTheSiteWithoutDebugData(string verb, string targetType)
        {
            var igor = Target("html5-zip");
            igor.Set("targetType", targetType);
            igor.Igor("html5", verb, out string output).ShouldBe(0, output);
            string zip = igor.InWork("Example.zip");
            Assert.Contains("Manifest: " + zip, output);
            using var archive = ZipFile.OpenRead(zip);
            var names = archive.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("index.html", names);
            Assert.Contains("favicon.ico", names);
            Assert.Contains("html5game/Example.js", names);
            // The .yydebug file must be left out of the zip.
            Assert.DoesNotContain("Example.yydebug", names);
        }

        [Fact]
        public void Folder_CopiesTheSiteWithTheExtensionsCode()
        {
            var igor = Target("html5-folder");
            string extension = Path.Combine(CopyProject(igor), "extensions", "Inject");
            Directory.CreateDirectory(extension);
            // The extension injects a script into the HTML5 head; index.html must show it on the
            // line after the title and keep no unfilled ${ placeholder.
            File.WriteAllText(Path.Combine(extension, "Inject.yy"), "{\"name\": \"Inject\", \"HTML5CodeInjection\": \"<HTML5_Head><script>var injected = 1;</script></HTML5_Head>\"}");
            string site = igor.InWork("site");
            // targetFile names a folder here, and the site is copied into it.
            igor.Set("targetFile", site);
            igor.Igor("html5", "folder", out string output).ShouldBe(0, output);
            Assert.Contains("Manifest: " + Path.Combine(site, "index.html"), output);
            Assert.True(File.Exists(Path.Combine(site, "html5game", "runner.js")), output);
            string index = File.ReadAllText(Path.Combine(site, "index.html"));
            Assert.Contains("<title>Example</title>\n<script>var injected = 1;</script>\n", index);
            Assert.DoesNotContain("${", index);
        }

        [Theory]
        [InlineData("Clean", "")]
        [InlineData("CleanCode", "Example/Default/Scripts")]
        public void Clean_RemovesTheCacheAndTheOutputFolder(string verb, string part)
        {
            var igor = Target("html5-clean");
            igor.Igor("html5", "Compile", out string output).ShouldBe(0, output);
            // For Clean, part is empty and Path.Combine returns Example_cache itself; for
            // CleanCode only the Scripts folder inside it must go. Both verbs must also remove
            // out.
            string cache = Path.Combine(igor.InWork("cache", "Example_cache"), part);
            Assert.True(Directory.Exists(cache));
            igor.Igor("html5", verb, out output).ShouldBe(0, output);
            Assert.False(Directory.Exists(cache), output);
            Assert.False(Directory.Exists(igor.InWork("out")), output);
        }
    }
}
