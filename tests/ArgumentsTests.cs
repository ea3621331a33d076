/*
 * Checks how Arguments reads switches given with one or two dashes or a slash: a value comes after
 * "=" or as the next token, and a bare switch reads "true".
 */
using CommandLine.Utility;
using Xunit;

public class ArgumentsTests
{
    [Fact]
    public void ParsesSwitchesAndValues()
    {
        Arguments arguments = new Arguments(new string[] {
            "-a", "v", "--b=x=y", "/c", "-d", "-e='quoted'", "-a=second", "stray", "-F", "\"up\"" });

        Assert.Equal("v", arguments["a"]);
        Assert.Equal("x=y", arguments["b"]);
        Assert.Equal("true", arguments["c"]);
        Assert.Equal("true", arguments["d"]);
        Assert.Equal("quoted", arguments["e"]);
        Assert.Equal("up", arguments["f"]);
        // Keys ignore case, and the later "-a=second" leaves the first value "v" in place.
        Assert.Equal("v", arguments["A"]);
        Assert.Null(arguments["stray"]);
        Assert.Null(arguments["unknown"]);
    }
}
