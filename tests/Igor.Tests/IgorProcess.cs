/*
 * Creates a separate work folder for each test and runs the built Igor.dll on it with dotnet,
 * collecting stdout and stderr into one string. The constructor runs example/setup.sh to fill the
 * folder. Tests then edit variables.json with Set, add Env and PathFirst entries, and call Igor.
 * Igor builds the argument list and an environment with HOME inside the work folder and stubs/bin
 * ahead of the inherited PATH. Run serves both steps and returns the exit code, or -1 after a
 * ten-minute timeout.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Igor.Tests
{
    /// <summary>
    /// A work folder made by example/setup.sh, and the built program run on it as a child
    /// process, as the IDE runs it.
    /// </summary>
    public class IgorProcess
    {
        /// <summary>
        /// Found once, when the class is first used, by walking up from the test binaries.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static readonly string Stubs = Path.Combine(Root, "stubs");

        public string Work { get; }
        public string Home { get; }
        public string Variables { get; }
        /// <summary>Folders put first on PATH, before stubs/bin.</summary>
        public List<string> PathFirst { get; } = new List<string>();
        public Dictionary<string, string> Env { get; } = new Dictionary<string, string>();

        public IgorProcess(string name)
        {
            // Eight hex digits of a new Guid keep repeated names such as "html5-clean" in separate
            // folders.
            Work = Path.Combine(Path.GetTempPath(), "igor-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Home = Path.Combine(Work, "home");
            Directory.CreateDirectory(Home);
            // setup.sh runs from the repository root and must exit 0, or ShouldBe fails the
            // constructor with its output.
            Run("bash", new[] { Path.Combine(Root, "example", "setup.sh"), Work }, Root, null, out string output).ShouldBe(0, output);
            Variables = Path.Combine(Work, "variables.json");
        }

        /// <summary>Sets build variables in the work folder's variables file.</summary>
        public IgorProcess Set(string key, string value)
        {
            // The whole file is parsed and written back, so other keys are kept and setting an
            // existing key replaces its value.
            JsonObject vars = JsonNode.Parse(File.ReadAllText(Variables)).AsObject();
            vars[key] = value;
            File.WriteAllText(Variables, vars.ToJsonString());
            return this;
        }

        public string InWork(params string[] parts) => Path.Combine(new[] { Work }.Concat(parts).ToArray());

        /// <summary>Runs Igor -options=variables [flags] -- platform verb; returns the exit code.</summary>
        public int Igor(string platform, string verb, out string output, params string[] flags)
        {
            // e.g. Igor("ios", "Run", out o, "-runtime=VM") runs dotnet Igor.dll
            // -options=<work>/variables.json -runtime=VM -- ios Run.
            var args = new List<string> { Path.Combine(AppContext.BaseDirectory, "Igor.dll"), "-options=" + Variables };
            args.AddRange(flags);
            args.AddRange(new[] { "--", platform, verb });
            // HOME and PATH are assigned after Env is copied, so they override the same keys if
            // Env holds them.
            var env = new Dictionary<string, string>(Env)
            {
                ["HOME"] = Home,
                ["PATH"] = string.Join(":", PathFirst.Concat(new[] { Path.Combine(Stubs, "bin"), Environment.GetEnvironmentVariable("PATH") })),
            };
            return Run("dotnet", args, Work, env, out output);
        }

        public static int Run(string file, IEnumerable<string> args, string workDir, Dictionary<string, string> env, out string output)
        {
            // Both streams are redirected and appended to one builder in the order lines arrive;
            // the lock keeps the two event threads from appending at the same time.
            var info = new ProcessStartInfo(file) { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string a in args) info.ArgumentList.Add(a);
            if (env != null) foreach (var pair in env) info.Environment[pair.Key] = pair.Value;
            var sb = new StringBuilder();
            using var p = new Process { StartInfo = info };
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // Waits up to 600000 ms, ten minutes; on timeout the whole process tree is killed and
            // -1 is returned with the output gathered so far.
            if (!p.WaitForExit(600_000))
            {
                p.Kill(true);
                output = sb + "\n(timed out)";
                return -1;
            }
            // The parameterless WaitForExit also waits for the asynchronous readers to finish, so
            // the last lines are not lost.
            p.WaitForExit();
            output = sb.ToString();
            return p.ExitCode;
        }

        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "example", "setup.sh"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }

    public static class AssertExtensions
    {
        /// <summary>Asserts the exit code, showing the program's output when it differs.</summary>
        public static void ShouldBe(this int code, int expected, string output)
        {
            // Puts the program's output into the failure message, so a wrong exit code shows what
            // it printed.
            Xunit.Assert.True(code == expected, $"exit code {code}, expected {expected}; output:\n{output}");
        }
    }
}
