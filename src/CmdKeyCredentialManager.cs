/*
 * Stores a username and password in the Windows credential store through cmdkey.exe under a
 * TERMSRV target built from the host and port. It returns an async-disposable lease, and disposing
 * the lease runs cmdkey again to delete that entry. SeedAsync runs the add command through the
 * injected process runner and throws if cmdkey exits with a nonzero code. A request that lacks
 * either the username or the password stores nothing and gets a shared no-op lease.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace MitaTia;

public sealed class CmdKeyCredentialManager
{
    private readonly IProcessRunner _processRunner;

    public CmdKeyCredentialManager(IProcessRunner processRunner)
    {
        _processRunner = processRunner;
    }

    public async Task<IAsyncDisposable> SeedAsync(LaunchRequest request, CancellationToken cancellationToken = default)
    {
        if (!request.SeedsCredentials)
        {
            return NoopCredentialLease.Instance;
        }

        var target = BuildTarget(request);
        var addInfo = CreateAddStartInfo(target, request.Username, request.Password);
        // Nothing is stored unless cmdkey reports success, so a failed add leaves no lease to
        // clean up.
        var exitCode = await _processRunner.RunAsync(addInfo, cancellationToken);
        if (exitCode != 0)
        {
            throw new InvalidOperationException("The RDP credentials could not be prepared.");
        }

        return new SeededCredentialLease(_processRunner, target);
    }

    internal static string BuildTarget(LaunchRequest request)
    {
        // For host "srv", port 3389 gives "TERMSRV/srv" and port 4000 gives "TERMSRV/srv:4000".
        return request.Port == ConnectionParameterValidator.DefaultPort
            ? $"TERMSRV/{request.Host}"
            : $"TERMSRV/{request.Host}:{request.Port}";
    }

    internal static ProcessStartInfo CreateAddStartInfo(string target, string username, string password)
    {
        var startInfo = CreateBaseStartInfo();
        // Each switch is quoted as a whole, so a password with a space becomes "/pass:a b" wrapped
        // in quotes and reaches cmdkey as one argument.
        startInfo.Arguments = CommandLineArgumentBuilder.Build(
            $"/generic:{target}",
            $"/user:{username}",
            $"/pass:{password}");
        return startInfo;
    }

    internal static ProcessStartInfo CreateDeleteStartInfo(string target)
    {
        var startInfo = CreateBaseStartInfo();
        startInfo.Arguments = CommandLineArgumentBuilder.Build($"/delete:{target}");
        return startInfo;
    }

    private static ProcessStartInfo CreateBaseStartInfo()
    {
        return new ProcessStartInfo
        {
            FileName = "cmdkey.exe",
            UseShellExecute = false,
            CreateNoWindow = true
        };
    }

    private sealed class SeededCredentialLease : IAsyncDisposable
    {
        private readonly IProcessRunner _processRunner;
        private readonly string _target;

        public SeededCredentialLease(IProcessRunner processRunner, string target)
        {
            _processRunner = processRunner;
            _target = target;
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                // Passes no cancellation token so cleanup still runs after the caller's token is
                // cancelled.
                await _processRunner.RunAsync(CreateDeleteStartInfo(_target), default);
            }
            catch
            {
            }
        }
    }

    private sealed class NoopCredentialLease : IAsyncDisposable
    {
        /// <summary>
        /// Holds no state, so one shared instance serves every request that seeds nothing.
        /// </summary>
        public static NoopCredentialLease Instance { get; } = new();

        public ValueTask DisposeAsync()
        {
            return default;
        }
    }
}
