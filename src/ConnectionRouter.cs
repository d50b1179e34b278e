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
    private readonly TokenResolver _tokenResolver;
    private readonly CmdKeyCredentialManager _credentialManager;
    private readonly RdpFileBuilder _rdpFileBuilder;
    private readonly RdpLauncher _rdpLauncher;
    private readonly IPasswordClipboard _passwordClipboard;

    public ConnectionRouter(
        TokenResolver tokenResolver,
        CmdKeyCredentialManager credentialManager,
        RdpFileBuilder rdpFileBuilder,
        RdpLauncher rdpLauncher,
        IPasswordClipboard passwordClipboard)
    {
        _tokenResolver = tokenResolver;
        _credentialManager = credentialManager;
        _rdpFileBuilder = rdpFileBuilder;
        _rdpLauncher = rdpLauncher;
        _passwordClipboard = passwordClipboard;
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
            TokenConnectRequest token => await _tokenResolver.ResolveAsync(token, cancellationToken),
            _ => throw new ArgumentException("Unknown kind of link.", nameof(request))
        };

        // A password without a username can't be stored with cmdkey: the client prompts for the
        // sign-in, and the password is on the clipboard, ready to paste.
        if (launchRequest.Password is not null && launchRequest.Username is null)
        {
            _passwordClipboard.CopyPassword(launchRequest.Password);
        }

        // The lease is disposed after the client exits, also when the launch fails.
        await using var lease = await _credentialManager.SeedAsync(launchRequest, cancellationToken);
        await _rdpLauncher.LaunchAsync(launchRequest, _rdpFileBuilder.BuildContent(launchRequest));
    }
}
