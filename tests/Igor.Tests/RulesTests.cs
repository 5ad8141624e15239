/*
 * Checks three helpers directly, with no process run: JsonParser.Decode on valid and broken text,
 * Command.SplitArguments on shell-quoted strings, and BuildEnv.MacroExpand against the static
 * Macros table. The macro test assigns that static table, and the values stay set after it ends.
 */
using Xunit;

namespace Igor.Tests
{
    /// <summary>The pure rules the jobs rest on: JSON reading, argument splitting, macro expansion.</summary>
    public class RulesTests
    {
        [Fact]
        public void JsonParser_GivesTheTypesTheBuildersCastTo()
        {
            var obj = (YYDictionary<string, object>)new JsonParser("{\"a\": 5, \"b\": 1.5, \"c\": true, \"d\": [\"x\", null,], \"e\": {\"f\": \"\\u0041\\n\"},}").Decode();
            Assert.IsType<long>(obj["a"]);
            Assert.Equal(1.5, obj["b"]);
            Assert.Equal(true, obj["c"]);
            Assert.Equal(new List<object> { "x", null }, obj["d"]);
            Assert.Equal("A\n", ((YYDictionary<string, object>)obj["e"])["f"]);
            // A missing key throws KeyNotFoundException rather than giving null.
            Assert.Throws<KeyNotFoundException>(() => obj["missing"]);
        }

        [Theory]
        [InlineData("{\"a\": }")]
        [InlineData("{\"a\": 1} x")]
        [InlineData("[1 2]")]
        [InlineData("\"open")]
        public void JsonParser_RejectsBrokenText(string text)
        {
            // The cases are a missing value, text after the object, array items without a comma
            // and an unclosed string. Each must throw FormatException rather than return a partial
            // result.
            Assert.Throws<FormatException>(() => new JsonParser(text).Decode());
        }

        [Fact]
        public void SplitArguments_FollowsPosixShellQuoting()
        {
            // Inside single quotes everything is literal. '\'' ends the quote, adds an escaped
            // quote and reopens it, and pieces with no space between them join into one argument.
            Assert.Equal(new[] { "-c", "cd ~ && echo 'it'\\''s'" }, Command.SplitArguments("-c 'cd ~ && echo '\\''it'\\'\\\\\\'''\\''s'\\'''"));
            // '' gives an empty argument. Inside double quotes a backslash escapes \" and $, and
            // outside quotes a backslash before a space keeps "d e" as one word.
            Assert.Equal(new[] { "-N", "", "-f", "a \"b\" $c", "d e" }, Command.SplitArguments("-N '' -f \"a \\\"b\\\" \\$c\" d\\ e"));
            // Inside double quotes a backslash before an ordinary letter is kept, so "a\b" stays
            // a\b.
            Assert.Equal(new[] { "a\\b" }, Command.SplitArguments("\"a\\b\""));
        }

        [Fact]
        public void MacroExpand_ExpandsNestedMacrosAndKeepsUnknownOnes()
        {
            // Macro a contains ${b}, so ${a} expands to root/x. ${d} comes from the local table as
            // v, and ${c}, found in neither table, stays as written: root/x/${c}/v.
            BuildEnv.Macros = new YYDictionary<string, object> { { "a", "${b}/x" }, { "b", "root" } };
            Assert.Equal("root/x/${c}/v", BuildEnv.MacroExpand("${a}/${c}/${d}", new YYDictionary<string, string> { { "d", "v" } }));
        }
    }
}
