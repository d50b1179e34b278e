/*
 * Drives a real ConnectionRouter from a link string, with an in-memory HTTP handler for the hub, a
 * recording process runner for cmdkey and the client, and a list for the clipboard. Assertions
 * read the recorded command lines, the .rdp text captured while the file existed, the hub request
 * and the clipboard copies.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MitaTia.Tests;

public class ConnectionRouterTests
{
    private const string TokenLink = "zalnobex-rdp://connect?token=T1&hub=https://hub.example/resolve";

    /// <summary>
    /// xUnit creates a new instance of this class for each test, so every test starts with no
    /// recorded calls, the default hub answer and an empty clipboard.
    /// </summary>
    private readonly RecordingProcessRunner _runner = new();
    private readonly HubHandler _hub = new();
    private readonly List<string> _clipboard = new();

    private Task RouteAsync(string link)
    {
        // One recording runner serves both the credential manager and the launcher, so Calls shows
        // cmdkey and the client interleaved in their real order.
        var router = new ConnectionRouter(
            new TokenResolver(new HttpClient(_hub)),
            new CmdKeyCredentialManager(_runner),
            new RdpFileBuilder(),
            new RdpLauncher(_runner),
            new RecordingClipboard(_clipboard));
        return router.RouteAsync(new ProtocolRequestParser().Parse(link));
    }

    [Fact]
    public async Task DirectLinkLaunchesTheClientOnATempFileThatIsDeletedAfterwards()
    {
        await RouteAsync("zalnobex-rdp://connect?host=srv.example&port=3390&username=bob&fullscreen=1");

        // A direct link has no password, so no cmdkey call is made and the client run is the only
        // recorded command.
        Assert.Equal($"mstsc.exe {_runner.RdpPath}", Assert.Single(_runner.Calls));
        Assert.Contains("full address:s:srv.example:3390", _runner.RdpContent);
        Assert.Contains("username:s:bob", _runner.RdpContent);
        Assert.Contains("screen mode id:i:2", _runner.RdpContent);
        Assert.Contains("prompt for credentials on client:i:1", _runner.RdpContent);
        // The runner read the file while it existed, and its absence now shows it was removed
        // after the run.
        Assert.False(File.Exists(_runner.RdpPath));
    }

    [Fact]
    public async Task TokenLinkSeedsTheHubsSignInForTheLengthOfTheSession()
    {
        _hub.Answer = "{\"host\":\"srv.example\",\"port\":3390,\"username\":\"bob\",\"password\":\"p w\",\"label\":\"Office\"}";

        await RouteAsync(TokenLink + "&multimon=1");

        Assert.Equal("https://hub.example/resolve application/json {\"token\":\"T1\"}", _hub.Request);
        // The order is seed, launch, delete, because the lease is disposed only after the client
        // run. The port appears in the target because it differs from 3389.
        Assert.Equal(
            new[]
            {
                "cmdkey.exe /generic:TERMSRV/srv.example:3390 /user:bob \"/pass:p w\"",
                $"mstsc.exe {_runner.RdpPath}",
                "cmdkey.exe /delete:TERMSRV/srv.example:3390"
            },
            _runner.Calls);
        Assert.Contains("prompt for credentials on client:i:0", _runner.RdpContent);
        Assert.Contains("use multimon:i:1", _runner.RdpContent);
        Assert.Empty(_clipboard);
    }

    [Fact]
    public async Task PasswordWithoutUsernameGoesToTheClipboardAndSeedsNothing()
    {
        // No port and no username: the port falls back to 3389, and the password cannot be stored,
        // so it is copied to the clipboard instead.
        _hub.Answer = "{\"host\":\"lab.example\",\"password\":\"pw\"}";

        await RouteAsync(TokenLink);

        Assert.Equal(new[] { "pw" }, _clipboard);
        Assert.Equal($"mstsc.exe {_runner.RdpPath}", Assert.Single(_runner.Calls));
        Assert.Contains("full address:s:lab.example:3389", _runner.RdpContent);
        Assert.Contains("prompt for credentials on client:i:1", _runner.RdpContent);
    }

    [Theory]
    [InlineData(HttpStatusCode.NotFound, "{}", "The hub refused the token (404 Not Found).")]
    [InlineData(HttpStatusCode.OK, "[\"srv.example\"]", "The hub answer is not a session.")]
    [InlineData(HttpStatusCode.OK, "{\"port\":3390}", "The hub answer has no host.")]
    [InlineData(HttpStatusCode.OK, "{\"host\":\"srv/example\"}", "The host is invalid.")]
    [InlineData(HttpStatusCode.OK, "{\"host\":\"srv.example\",\"port\":\"3390\"}", "The port must be between 1 and 65535.")]
    public async Task RefusedHubAnswersStopBeforeAnythingRuns(HttpStatusCode status, string answer, string message)
    {
        _hub.Status = status;
        _hub.Answer = answer;

        var exception = await Assert.ThrowsAnyAsync<Exception>(() => RouteAsync(TokenLink));

        Assert.Equal(message, exception.Message);
        // Every refusal happens while resolving, before seeding, so neither cmdkey nor the client
        // is run.
        Assert.Empty(_runner.Calls);
    }

    [Fact]
    public async Task SeededSignInIsDeletedWhenTheClientCannotStart()
    {
        _hub.Answer = "{\"host\":\"srv.example\",\"username\":\"bob\",\"password\":\"pw\"}";
        _runner.StartFailure = new Win32Exception("mstsc.exe is missing.");

        await Assert.ThrowsAsync<Win32Exception>(() => RouteAsync(TokenLink));

        // Start records the client call before throwing, so the delete being the last entry shows
        // the lease is disposed on failure. The target has no port because the answer gave none.
        Assert.Equal("cmdkey.exe /delete:TERMSRV/srv.example", _runner.Calls[_runner.Calls.Count - 1]);
    }

    private sealed class HubHandler : HttpMessageHandler
    {
        public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
        public string Answer { get; set; } = "{}";
        public string? Request { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = $"{request.RequestUri} {request.Content!.Headers.ContentType!.MediaType} {await request.Content.ReadAsStringAsync()}";
            return new HttpResponseMessage(Status) { Content = new StringContent(Answer, Encoding.UTF8, "application/json") };
        }
    }

    private sealed class RecordingClipboard : IPasswordClipboard
    {
        private readonly List<string> _copies;

        public RecordingClipboard(List<string> copies)
        {
            _copies = copies;
        }

        public void CopyPassword(string password)
        {
            _copies.Add(password);
        }
    }
}
