/*
 * Runs the program with an unknown platform or verb, or without its options file, and checks for a
 * nonzero exit code and the matching message. It also shows that an upper-case platform and a
 * lower-case verb are still accepted.
 */
using Xunit;

namespace Igor.Tests
{
    /// <summary>What the program does with a command line it cannot run.</summary>
    public class CommandLineTests
    {
        /// <summary>
        /// "windows" is rejected exactly like a made-up platform name.
        /// </summary>
        [Theory]
        [InlineData("atari", "Run", "unknown platform atari")]
        [InlineData("windows", "Run", "unknown platform windows")]
        [InlineData("linux", "Fly", "unknown verb Fly")]
        public void UnknownPlatformOrVerb_IsAnError(string platform, string verb, string message)
        {
            var igor = new IgorProcess("cmdline");
            Assert.NotEqual(0, igor.Igor(platform, verb, out string output));
            Assert.Contains(message, output);
        }

        [Fact]
        public void MissingOptionsFile_IsAnError()
        {
            var igor = new IgorProcess("no-options");
            // With variables.json deleted, -options points at a file that does not exist.
            File.Delete(igor.Variables);
            Assert.NotEqual(0, igor.Igor("linux", "Run", out string output));
            Assert.Contains("options file not found", output);
        }

        [Fact]
        public void VerbIsMatchedWithoutCase()
        {
            var igor = new IgorProcess("verb-case");
            igor.Igor("LINUX", "stop", out string output).ShouldBe(0, output);
            Assert.Contains("Igor complete.", output);
        }
    }
}
