/*
 * Entry point for a single link argument. Help and version requests are answered with a message
 * box. Any other link is parsed and passed through a ConnectionRouter built on one shared HTTP
 * client and one process runner. Any failure is reported as an error box with exit code 1.
 */
using System;
using System.Net.Http;

namespace MitaTia;

internal static class Program
{
    private const string Title = "MitaTia";

    private const string Usage =
        "Usage:\n" +
        "  MitaTia.exe \"zalnobex-rdp://connect?host=HOST[&port=PORT][&username=USER][&label=LABEL][&fullscreen=0|1][&multimon=0|1]\"\n" +
        "  MitaTia.exe \"zalnobex-rdp://connect?token=TOKEN&hub=https://HUB/PATH[&fullscreen=0|1][&multimon=0|1]\"\n" +
        "  MitaTia.exe --version";

    /// <summary>
    /// Runs synchronously on the STA thread and blocks on the async work, so every message box is
    /// shown from this thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        var notifier = new UserNotifier();
        if (args.Length != 1 || args[0] is "--help" or "-h" or "/?")
        {
            notifier.ShowUsage(Usage);
            // Zero arguments or a help flag exits 0, while two or more arguments are a misuse and
            // exit 1.
            return args.Length > 1 ? 1 : 0;
        }

        if (args[0] == "--version")
        {
            notifier.ShowVersion(new VersionProvider(typeof(Program).Assembly).GetDisplayVersion());
            return 0;
        }

        try
        {
            using var httpClient = new HttpClient();
            var processRunner = new ProcessRunner();
            var router = new ConnectionRouter(
                new TokenResolver(httpClient),
                new CmdKeyCredentialManager(processRunner),
                new RdpFileBuilder(),
                new RdpLauncher(processRunner),
                new PasswordClipboard());

            var request = new ProtocolRequestParser().Parse(args[0]);
            // Blocking here keeps the HTTP client's using scope open until the whole session,
            // including the client run, has finished.
            router.RouteAsync(request).GetAwaiter().GetResult();
            return 0;
        }
        catch (Exception exception)
        {
            notifier.ShowError(Title, exception.Message);
            return 1;
        }
    }
}
