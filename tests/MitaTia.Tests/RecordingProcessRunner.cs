using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MitaTia.Tests;

/// <summary>
/// Records each command line instead of running cmdkey.exe or mstsc.exe; the client "run" reads the
/// .rdp file while it exists and hands back a real process that exits at once.
/// </summary>
internal sealed class RecordingProcessRunner : IProcessRunner
{
    public List<string> Calls { get; } = new();
    public string? RdpPath { get; private set; }
    public string? RdpContent { get; private set; }
    public Exception? StartFailure { get; set; }

    public Task<int> RunAsync(ProcessStartInfo startInfo, CancellationToken cancellationToken = default)
    {
        Calls.Add($"{startInfo.FileName} {startInfo.Arguments}");
        return Task.FromResult(0);
    }

    public Process Start(ProcessStartInfo startInfo)
    {
        Calls.Add($"{startInfo.FileName} {startInfo.Arguments}");
        if (StartFailure is not null)
        {
            throw StartFailure;
        }

        RdpPath = startInfo.Arguments.Trim('"');
        RdpContent = File.ReadAllText(RdpPath);
        return new ProcessRunner().Start(new ProcessStartInfo("true") { UseShellExecute = false });
    }
}
