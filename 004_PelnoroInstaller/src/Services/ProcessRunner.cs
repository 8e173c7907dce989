/*
 * Arguments are quoted and joined into one command line, and each stdout and stderr line is logged
 * as it arrives. The Exited event completes a TaskCompletionSource, so the caller awaits the exit
 * without blocking. On cancellation the process is killed and OperationCanceledException is
 * thrown.
 */
using System.Diagnostics;
using System.Text;

namespace Pelnoro.Installer.Services;

/// <summary>
/// Runs a command-line tool (sc.exe, icacls.exe, netsh.exe, the WebView2 bootstrapper) and writes
/// its output to the installer log. A non-zero exit code throws, with the code in the message.
/// </summary>
internal sealed class ProcessRunner(InstallerLog log)
{
    public async Task RunAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        string? workingDirectory = null,
        CancellationToken cancellationToken = default)
    {
        string tool = Path.GetFileName(fileName);
        using Process process = new()
        {
            StartInfo = new ProcessStartInfo(fileName, string.Join(" ", arguments.Select(QuoteArgument)))
            {
                // Shell execution must be off for output to be redirected; an empty working
                // directory means the current one.
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDirectory ?? string.Empty
            },
            EnableRaisingEvents = true
        };
        // RunContinuationsAsynchronously keeps the awaiting code from running on the thread that
        // raises Exited.
        TaskCompletionSource<bool> exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
        process.Exited += (_, _) => exited.TrySetResult(true);
        process.OutputDataReceived += (_, e) => WriteOutput(tool, e.Data);
        process.ErrorDataReceived += (_, e) => WriteOutput(tool, e.Data);

        log.Write($"Esecuzione di {tool}.");
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The registration is disposed once the process exits, so a later cancellation kills
        // nothing.
        using (cancellationToken.Register(() => TryKill(process)))
        {
            await exited.Task.ConfigureAwait(false);
        }

        // The parameterless wait also drains the redirected output.
        process.WaitForExit();
        // This is checked before the exit code, so a process killed on cancellation reports
        // cancellation rather than a tool failure.
        cancellationToken.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"{tool} è terminato con il codice {process.ExitCode}.");
        }
    }

    private void WriteOutput(string tool, string? line)
    {
        if (!string.IsNullOrWhiteSpace(line))
        {
            log.Write($"{tool}: {line}");
        }
    }

    /// <summary>
    /// Kill throws InvalidOperationException if the process has already exited; that and
    /// Win32Exception are both ignored.
    /// </summary>
    private static void TryKill(Process process)
    {
        try
        {
            process.Kill();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
    }

    /// <summary>
    /// Quotes one argument by the rules Windows programs use to split their command line.
    /// </summary>
    private static string QuoteArgument(string argument)
    {
        // A non-empty argument without a space, tab or quote passes through unchanged, backslashes
        // included; an empty one becomes "".
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0)
        {
            return argument;
        }

        StringBuilder quoted = new("\"");
        int backslashes = 0;
        foreach (char character in argument)
        {
            if (character == '\\')
            {
                backslashes++;
                continue;
            }

            // Backslashes stay literal unless a quote follows. Before a quote, n backslashes
            // become 2n+1, the last one escaping the quote, so say "hi" becomes "say \"hi\"".
            quoted.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes).Append(character);
            backslashes = 0;
        }

        // Trailing backslashes are doubled so they don't escape the closing quote: a b\ becomes "a
        // b\\".
        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }
}
