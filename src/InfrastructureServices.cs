/*
 * Provides process launching, clipboard copying, version lookup and user messages.
 * ProcessRunner.RunAsync starts a process through Start and awaits its exit with
 * WaitForExitCompatAsync, then returns the exit code. PasswordClipboard calls Clipboard.SetText on
 * a dedicated STA thread and rethrows any failure, wrapped, on the caller's thread. UserNotifier
 * shows errors in a message box. For usage and version text it first tries console output through
 * ConsoleHost and falls back to a message box only when nothing could be written.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MitaTia;

public interface IProcessRunner
{
    Task<int> RunAsync(ProcessStartInfo startInfo, CancellationToken cancellationToken = default);
    Process Start(ProcessStartInfo startInfo);
}

public interface IPasswordClipboard
{
    void CopyPassword(string password);
}

public sealed class ProcessRunner : IProcessRunner
{
    public async Task<int> RunAsync(ProcessStartInfo startInfo, CancellationToken cancellationToken = default)
    {
        // The process is disposed once its exit code has been read. Start throws instead of
        // returning null, so no null check is needed here.
        using var process = Start(startInfo);
        // If the token is cancelled, this await throws and ExitCode is never read.
        await process.WaitForExitCompatAsync(cancellationToken);
        return process.ExitCode;
    }

    public Process Start(ProcessStartInfo startInfo)
    {
        // Process.Start returns null when no new process is started; that case becomes an
        // exception naming the file.
        return Process.Start(startInfo)
            ?? throw new InvalidOperationException($"{startInfo.FileName} could not be started.");
    }
}

public static class ProcessExtensions
{
    /// <summary>
    /// .NET Framework has no Process.WaitForExitAsync; this waits for the Exited event instead.
    /// </summary>
    public static async Task WaitForExitCompatAsync(this Process process, CancellationToken cancellationToken = default)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the thread
        // that raises Exited or cancels the token.
        var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Without EnableRaisingEvents the Exited event is never raised, and the await below would
        // only end through cancellation.
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => exited.TrySetResult(true);
        // The process may have exited before the handler was attached.
        if (process.HasExited)
        {
            // TrySetResult lets both this check and the handler complete the source without either
            // one throwing.
            exited.TrySetResult(true);
        }

        // Disposing the registration unhooks the callback. A cancelled token makes the await throw
        // but leaves the process running.
        using (cancellationToken.Register(() => exited.TrySetCanceled(cancellationToken)))
        {
            await exited.Task;
        }
    }
}

/// <summary>
/// The clipboard needs an STA thread, and the router may call from a pool thread after an await, so
/// the copy runs on a thread of its own.
/// </summary>
public sealed class PasswordClipboard : IPasswordClipboard
{
    public void CopyPassword(string password)
    {
        // The lambda captures this variable so an exception from the STA thread can be rethrown on
        // the calling thread after Join.
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                Clipboard.SetText(password);
            }
            catch (Exception exception)
            {
                failure = exception;
            }
        });
        // The apartment state must be set before Start, and Clipboard.SetText throws on a thread
        // that is not STA.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Join blocks until the copy finishes, which keeps the method synchronous and ensures
        // failure is already set when it is checked.
        thread.Join();

        if (failure is not null)
        {
            throw new InvalidOperationException("The password could not be copied to the clipboard.", failure);
        }
    }
}

public sealed class VersionProvider
{
    private readonly Assembly _assembly;

    public VersionProvider(Assembly assembly)
    {
        _assembly = assembly;
    }

    public string GetDisplayVersion()
    {
        var informationalVersion = _assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        // The informational version is preferred, then the assembly version, then the literal
        // "unknown" when neither exists.
        return informationalVersion ?? _assembly.GetName().Version?.ToString() ?? "unknown";
    }
}

public sealed class RequestValidationException : Exception
{
    public RequestValidationException(string message) : base(message)
    {
    }
}

public sealed class UserNotifier
{
    public void ShowError(string title, string message)
    {
        MessageBox.Show(
            message,
            title,
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }

    public void ShowUsage(string message)
    {
        // The message box appears only when TryWriteLine reports that nothing reached a console.
        if (!ConsoleHost.TryWriteLine(message))
        {
            MessageBox.Show(
                message,
                "MitaTia",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }

    public void ShowVersion(string version)
    {
        if (!ConsoleHost.TryWriteLine(version))
        {
            MessageBox.Show(
                version,
                "MitaTia",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }

    private static class ConsoleHost
    {
        /// <summary>
        /// uint.MaxValue is the DWORD form of -1, which AttachConsole interprets as the parent
        /// process.
        /// </summary>
        private const uint AttachParentProcess = uint.MaxValue;
        /// <summary>
        /// -11 is STD_OUTPUT_HANDLE, which selects standard output in GetStdHandle.
        /// </summary>
        private const int StdOutputHandle = -11;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(uint dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeConsole();

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(
            IntPtr hFile,
            byte[] lpBuffer,
            uint nNumberOfBytesToWrite,
            out uint lpNumberOfBytesWritten,
            IntPtr lpOverlapped);

        /// <summary>
        /// First writes to the current stdout, which works when output is redirected to a file or
        /// pipe. Failing that, it borrows the parent's console when the process has none and
        /// retries. Any exception counts as failure.
        /// </summary>
        public static bool TryWriteLine(string message)
        {
            var attached = false;
            // The text is encoded once to UTF-8 bytes because WriteFile takes raw bytes. The
            // newline is appended here, so callers pass bare text.
            var text = Encoding.UTF8.GetBytes(message + Environment.NewLine);

            try
            {
                if (TryWriteToStdout(text))
                {
                    return true;
                }

                // When a console window already exists, nothing is attached and the write is
                // simply retried.
                if (GetConsoleWindow() == IntPtr.Zero)
                {
                    attached = AttachConsole(AttachParentProcess);
                    if (!attached)
                    {
                        return false;
                    }
                }

                return TryWriteToStdout(text);
            }
            catch
            {
                return false;
            }
            finally
            {
                // Only a console attached by this call is freed, so a console the process already
                // had is left alone.
                if (attached)
                {
                    FreeConsole();
                }
            }
        }

        private static bool TryWriteToStdout(byte[] text)
        {
            var handle = GetStdHandle(StdOutputHandle);
            // Zero means no handle is set and -1 is INVALID_HANDLE_VALUE; either way there is
            // nowhere to write.
            if (handle == IntPtr.Zero || handle == new IntPtr(-1))
            {
                return false;
            }

            // Success rests on WriteFile's result alone. The byte count is discarded, so a partial
            // write still counts as success.
            return WriteFile(handle, text, (uint)text.Length, out _, IntPtr.Zero);
        }
    }
}
