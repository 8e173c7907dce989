/*
 * Carries out a database backup as a conversation over a named pipe with an elevated worker
 * process. RunAsync creates the pipe under a fresh operation id, starts the worker with that id
 * and waits up to two minutes for it to connect. It then sends the target and reads JSON replies
 * line by line, answering each password request through the caller's prompt until a final result
 * arrives. StartAsync plugs in StartInstaller, which starts the cached installer elevated only
 * after its hash matches the registry; tests can pass their own starter instead.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Pelnoro.Shared.Installazione;
using Pelnoro.Windows.Configuration;

// The tests drive the pipe conversation with the worker run in-process.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Pelnoro.Tests")]

namespace Pelnoro.Windows.Services;

/// <summary>
/// Runs a database backup through the installer cached in ProgramData, started elevated with
/// <c>--backup-database &lt;id&gt;</c>. The app opens the pipe, the worker connects to it; each
/// message is one line of JSON.
/// </summary>
public sealed class DatabaseBackupService
{
    /// <summary>
    /// Covers the elevation prompt and the worker's start; once it passes, the wait ends as a
    /// failure.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// The Win32 error code returned when the user declines the elevation prompt.
    /// </summary>
    private const int ErrorCancelled = 1223;

    public Task<WindowsDatabaseBackupResult> StartAsync(
        FirebirdClientSettings target,
        Func<Task<string?>> requestPassword,
        CancellationToken cancellationToken)
    {
        return RunAsync(target, requestPassword, StartInstaller, cancellationToken);
    }

    internal static async Task<WindowsDatabaseBackupResult> RunAsync(
        FirebirdClientSettings target,
        Func<Task<string?>> requestPassword,
        Action<Guid> startWorker,
        CancellationToken cancellationToken)
    {
        // The pipe is created before the worker starts, so it already exists when the worker
        // connects; the one-instance limit lets only one client in.
        Guid operationId = Guid.NewGuid();
        using NamedPipeServerStream pipe = new(
            WindowsDatabaseBackup.PipeName(operationId),
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);
        try
        {
            // Start failures become results instead of exceptions: a declined prompt is Cancelled,
            // and the other listed errors are Failed with their message.
            startWorker(operationId);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return new WindowsDatabaseBackupResult(
                WindowsDatabaseBackupStatus.Cancelled,
                "Backup annullato: l'autorizzazione di Windows è stata negata.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or Win32Exception)
        {
            return new WindowsDatabaseBackupResult(WindowsDatabaseBackupStatus.Failed, ex.Message);
        }

        using (CancellationTokenSource connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            connectTimeout.CancelAfter(ConnectTimeout);
            try
            {
                // Only the timeout becomes Failed here; a cancel from the caller propagates as
                // OperationCanceledException.
                await pipe.WaitForConnectionAsync(connectTimeout.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return new WindowsDatabaseBackupResult(
                    WindowsDatabaseBackupStatus.Failed,
                    "Il programma di backup non ha risposto.");
            }
        }

        using StreamReader reader = new(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
        using StreamWriter writer = new(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
        // The password is passed on only when the app itself connects as SYSDBA.
        string? sysdbaPassword = target.User.Trim().Equals("SYSDBA", StringComparison.OrdinalIgnoreCase)
            ? target.Password
            : null;
        // The first message is the target; the database is trimmed, as the connection factory
        // trims it.
        await writer.WriteLineAsync(JsonSerializer.Serialize(
            new WindowsDatabaseBackupTarget(target.Port, target.Database.Trim(), sysdbaPassword)));
        while (true)
        {
            string? line = await reader.ReadLineAsync(cancellationToken);
            // The worker closing the pipe before sending a final status counts as a failure.
            if (line is null)
            {
                return new WindowsDatabaseBackupResult(
                    WindowsDatabaseBackupStatus.Failed,
                    "Il programma di backup si è interrotto senza completare il backup.");
            }

            // Every status except PasswordRequired ends the conversation; that one loops back to
            // ask the user.
            WindowsDatabaseBackupResult result = JsonSerializer.Deserialize<WindowsDatabaseBackupResult>(line)!;
            if (result.Status != WindowsDatabaseBackupStatus.PasswordRequired)
            {
                return result;
            }

            // A null from the prompt is still sent, serialized as JSON null.
            string? password = await requestPassword();
            await writer.WriteLineAsync(JsonSerializer.Serialize(password));
        }
    }

    /// <summary>
    /// Starts the cached installer only when its SHA-256 matches the value the installer recorded
    /// in HKLM; the current registration is tried before the legacy one.
    /// </summary>
    private static void StartInstaller(Guid operationId)
    {
        // The current registration is tried first; a key without the hash value is skipped.
        foreach (bool legacy in new[] { false, true })
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(legacy
                ? WindowsDatabaseBackup.LegacyInstallerRegistryPath
                : WindowsDatabaseBackup.InstallerRegistryPath);
            if (key?.GetValue(WindowsDatabaseBackup.InstallerHashRegistryValue) is not string expectedHash)
            {
                continue;
            }

            string installerPath = WindowsDatabaseBackup.GetInstallerPath(legacy);
            string actualHash;
            using (FileStream stream = File.OpenRead(installerPath))
            {
                actualHash = Convert.ToHexString(SHA256.HashData(stream));
            }

            // The stored hash is trimmed and compared without regard to case, so it matches the
            // uppercase hex that Convert.ToHexString produces.
            if (!actualHash.Equals(expectedHash.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Il programma di backup installato non è integro. Ripara l'installazione di Pelnoro.");
            }

            using Process? process = Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = $"{WindowsDatabaseBackup.Command} {operationId:N}",
                UseShellExecute = true,
                Verb = "runas"
            });
            // The process handle is disposed at once; the worker is not waited on, because the
            // pipe carries its progress.
            return;
        }

        throw new InvalidOperationException(
            "Il programma di backup di Pelnoro non è registrato. Ripara l'installazione di Pelnoro.");
    }
}
