/*
 * Runs the linux target with the user's shell step scripts and with -debug. The first test writes
 * four step scripts next to a copied project, each appending its name to one log, and checks their
 * order. It then makes pre_build_step fail and expects Compile to stop before the asset compiler.
 * The second test checks the debugger hand-over line and the written game.yydebug.
 */
using Xunit;

namespace Igor.Tests
{
    /// <summary>The user's step scripts in the project folder, and the IDE debugger hand-over.</summary>
    public class UserStepTests
    {
        [Fact]
        public void StepScripts_RunAroundTheBuild_AndAFailingOneStopsIt()
        {
            var igor = new IgorProcess("steps");
            igor.PathFirst.Add(Path.Combine(IgorProcess.Stubs, "arch", "aarch64"));
            string project = LinuxTests.CopyProjectWithScript(igor, "show_debug_message(\"stepped\");\n");
            igor.Set("projectPath", project).Set("projectDir", Path.GetDirectoryName(project));
            string log = igor.InWork("steps.log");
            foreach (string step in new[] { "pre_build_step", "post_build_step", "pre_run_step", "post_run_step" })
            {
                // Each script appends its own name to steps.log. The log path is single-quoted so
                // the shell takes it as one word even with spaces.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(project), step + ".sh"), "echo " + step + " >> '" + log + "'\n");
            }
            igor.Igor("linux", "Run", out string output).ShouldBe(0, output);
            // The run steps must wrap the build steps: pre_run, pre_build, post_build, then
            // post_run, each exactly once.
            Assert.Equal(new[] { "pre_run_step", "pre_build_step", "post_build_step", "post_run_step" }, File.ReadAllLines(log));

            // The same work folder and project are reused. Rewriting pre_build_step to exit with
            // status 4 must give Compile a nonzero code before any assets are compiled.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(project), "pre_build_step.sh"), "exit 4\n");
            Assert.NotEqual(0, igor.Igor("linux", "Compile", out output));
            Assert.DoesNotContain("Running asset compiler", output);
        }

        [Fact]
        public void DebugRun_HandsTheDebugDataToTheIDE()
        {
            var igor = new IgorProcess("debug");
            igor.PathFirst.Add(Path.Combine(IgorProcess.Stubs, "arch", "aarch64"));
            igor.Igor("linux", "Run", out string output, "-debug").ShouldBe(0, output);
            // The game must be started with /dbgp=6509, and the IDE hand-over line must name
            // localhost, that port and the quoted out/game.yydebug path.
            Assert.Contains("/dbgp=6509", output);
            Assert.Contains("Launching debugger: localhost:6509 \"" + igor.InWork("out", "game.yydebug") + "\"", output);
            Assert.True(File.Exists(igor.InWork("out", "game.yydebug")));
        }
    }
}
