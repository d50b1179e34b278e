using System;
using System.Threading;
using System.Threading.Tasks;

namespace MitaTia;

/// <summary>
/// Turns a parsed link into one launched session: the launch request, its credential lease, the
/// .rdp content and the client run.
/// </summary>
public sealed class ConnectionRouter
{
    private readonly CmdKeyCredentialManager _credentialManager;
    private readonly RdpFileBuilder _rdpFileBuilder;
    private readonly RdpLauncher _rdpLauncher;

    public ConnectionRouter(
        CmdKeyCredentialManager credentialManager,
        RdpFileBuilder rdpFileBuilder,
        RdpLauncher rdpLauncher)
    {
        _credentialManager = credentialManager;
        _rdpFileBuilder = rdpFileBuilder;
        _rdpLauncher = rdpLauncher;
    }

    public async Task RouteAsync(ConnectRequest request, CancellationToken cancellationToken = default)
    {
        var launchRequest = request switch
        {
            // A direct link never carries a password, so nothing is seeded for it.
            DirectConnectRequest direct => new LaunchRequest(
                direct.Host,
                direct.Port,
                direct.Username,
                null,
                direct.Label,
                direct.Fullscreen,
                direct.Multimon),
            _ => throw new NotSupportedException("Token links are not supported yet.")
        };

        // The lease is disposed after the client exits, also when the launch fails.
        await using var lease = await _credentialManager.SeedAsync(launchRequest, cancellationToken);
        await _rdpLauncher.LaunchAsync(launchRequest, _rdpFileBuilder.BuildContent(launchRequest));
    }
}
