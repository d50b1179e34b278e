using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace MitaTia.Tests;

public class ConnectionRouterTests
{
    private readonly RecordingProcessRunner _runner = new();

    private ConnectionRouter CreateRouter()
    {
        return new ConnectionRouter(
            new CmdKeyCredentialManager(_runner),
            new RdpFileBuilder(),
            new RdpLauncher(_runner));
    }

    [Fact]
    public async Task DirectLinkLaunchesTheClientOnATempFileThatIsDeletedAfterwards()
    {
        var request = new ProtocolRequestParser().Parse(
            "zalnobex-rdp://connect?host=srv.example&port=3390&username=bob&fullscreen=1");

        await CreateRouter().RouteAsync(request);

        Assert.Equal($"mstsc.exe {_runner.RdpPath}", Assert.Single(_runner.Calls));
        Assert.Contains("full address:s:srv.example:3390", _runner.RdpContent);
        Assert.Contains("username:s:bob", _runner.RdpContent);
        Assert.Contains("screen mode id:i:2", _runner.RdpContent);
        Assert.Contains("prompt for credentials on client:i:1", _runner.RdpContent);
        Assert.False(File.Exists(_runner.RdpPath));
    }
}
