/*
 * Checks the rules without any process or network: the parser's refusals and their exact messages,
 * which lines the .rdp text gains or drops, how command-line arguments are quoted, and how the
 * cmdkey target is named.
 */
using System;
using Xunit;

namespace MitaTia.Tests;

public class RulesTests
{
    [Theory]
    [InlineData("zalnobex-rdp://connect?host=srv.example&password=x", "Query parameter 'password' is not supported.")]
    [InlineData("zalnobex-rdp://connect?host=srv.example&token=t&hub=https://hub.example", "Specify either host-based parameters or token-based parameters, not both.")]
    [InlineData("zalnobex-rdp://connect?host=srv.example&port=0", "The port must be between 1 and 65535.")]
    [InlineData("zalnobex-rdp://connect?host=srv.example&port=%2B80", "The port must be between 1 and 65535.")]
    [InlineData("zalnobex-rdp://connect?host=srv_example", "The host is invalid.")]
    [InlineData("zalnobex-rdp://connect?host=a&Host=b", "Duplicate query parameter 'Host' is not supported.")]
    [InlineData("zalnobex-rdp://connect?host=srv.example&fullscreen=true", "The fullscreen value must be 0 or 1.")]
    [InlineData("zalnobex-rdp://connect?token=t&hub=http://hub.example", "The hub value must be an absolute HTTPS URL.")]
    [InlineData("zalnobex-rdp://connect?port=3390", "The host query parameter is required.")]
    public void ParserRejectsBadLinksWithTheValidatorsMessage(string link, string message)
    {
        var exception = Assert.Throws<RequestValidationException>(() => new ProtocolRequestParser().Parse(link));

        Assert.Equal(message, exception.Message);
    }

    [Fact]
    public void RdpContentFollowsUsernameFullscreenAndMultimon()
    {
        var builder = new RdpFileBuilder();

        // Empty entries are removed, so the indexes count only non-blank lines: index 1 is the
        // username and the last line is the multimon setting.
        var full = builder.BuildContent(new LaunchRequest("srv.example", 3389, "bob", null, null, true, true))
            .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        var plain = builder.BuildContent(new LaunchRequest("::1", 3390, null, null, null, false, false));

        Assert.Equal("username:s:bob", full[1]);
        Assert.Contains("screen mode id:i:2", full);
        Assert.Equal("use multimon:i:1", full[full.Length - 1]);
        // An IPv6 host is put in brackets so its colons are not read as the port separator.
        Assert.Contains("full address:s:[::1]:3390", plain);
        Assert.Contains("screen mode id:i:1", plain);
        // The variable plain stays one string, so these checks look for the text anywhere in it. A
        // null username and a false multimon leave their lines out.
        Assert.DoesNotContain("username:s:", plain);
        Assert.DoesNotContain("use multimon", plain);
    }

    /// <summary>
    /// A word without spaces stays bare, and an empty argument becomes a pair of quotes. A space
    /// forces quoting. A backslash before a quote is doubled and the quote is escaped. A trailing
    /// backslash is doubled before the closing quote.
    /// </summary>
    [Theory]
    [InlineData(new[] { "plain" }, "plain")]
    [InlineData(new[] { "", "x" }, "\"\" x")]
    [InlineData(new[] { "/pass:a b" }, "\"/pass:a b\"")]
    [InlineData(new[] { "a\\\"b" }, "\"a\\\\\\\"b\"")]
    [InlineData(new[] { "C:\\my dir\\" }, "\"C:\\my dir\\\\\"")]
    public void CommandLineQuotingKeepsEachArgumentWhole(string[] arguments, string expected)
    {
        Assert.Equal(expected, CommandLineArgumentBuilder.Build(arguments));
    }

    [Theory]
    [InlineData(3389, "TERMSRV/srv.example")]
    [InlineData(3390, "TERMSRV/srv.example:3390")]
    public void CmdKeyTargetNamesThePortOnlyWhenItIsNotTheDefault(int port, string target)
    {
        Assert.Equal(target, CmdKeyCredentialManager.BuildTarget(new LaunchRequest("srv.example", port, "bob", "pw", null, false, false)));
    }
}
