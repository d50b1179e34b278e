/*
 * Writes prepared .rdp content to a uniquely named file in a MitaTia folder under the temp
 * directory, starts mstsc.exe on it and waits for that process to exit. The file is then deleted
 * in a finally block, with retries, whether the start and the wait succeeded or threw.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace MitaTia;

public sealed class RdpLauncher
{
    /// <summary>
    /// Passing false omits the byte-order mark from the written file.
    /// </summary>
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);

    private readonly IProcessRunner _processRunner;

    public RdpLauncher(IProcessRunner processRunner)
    {
        _processRunner = processRunner;
    }

    public async Task LaunchAsync(LaunchRequest request, string rdpContent)
    {
        var builder = new RdpFileBuilder();
        var tempDirectory = Path.Combine(Path.GetTempPath(), "MitaTia");
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(tempDirectory);

        var tempFilePath = Path.Combine(tempDirectory, builder.CreateTempFileName(request));
        File.WriteAllText(tempFilePath, rdpContent, Utf8WithoutBom);

        try
        {
            using var process = StartMstsc(tempFilePath);
            // Waiting for exit keeps the file on disk for the whole lifetime of the mstsc process.
            await process.WaitForExitCompatAsync();
        }
        finally
        {
            await DeleteWithRetryAsync(tempFilePath);
        }
    }

    private Process StartMstsc(string tempFilePath)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "mstsc.exe",
            Arguments = CommandLineArgumentBuilder.Build(tempFilePath),
            UseShellExecute = false
        };

        return _processRunner.Start(startInfo);
    }

    private static async Task DeleteWithRetryAsync(string tempFilePath)
    {
        // Makes up to five tries, 250 ms apart. On tries 0 to 3, an IOException or
        // UnauthorizedAccessException waits and retries; on the fifth try, the exception filters
        // fail and the error propagates out of the finally block.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }

                return;
            }
            catch (IOException) when (attempt < 4)
            {
                await Task.Delay(250);
            }
            catch (UnauthorizedAccessException) when (attempt < 4)
            {
                await Task.Delay(250);
            }
        }
    }
}
