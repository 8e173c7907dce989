namespace Pelnoro.Installer;

using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using Pelnoro.Installer.Services;
using Pelnoro.Shared.Installazione;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

/// <summary>
/// The elevated side of the app's database backup (<c>--backup-database</c>). It connects to the
/// pipe the app opened, reads the target, asks the app for the SYSDBA password when none is
/// stored, and writes the backup into the backups folder. Every message is one line of JSON.
/// </summary>
internal static class DatabaseBackupWorker
{
    private const int ConnectTimeoutMilliseconds = 30_000;
    /// <summary>
    /// Longer than the app's 4.5-minute password prompt, so the app gives up first.
    /// </summary>
    private static readonly TimeSpan PasswordTimeout = TimeSpan.FromMinutes(5);

    public static async Task<int> RunAsync(Guid operationId)
    {
        using NamedPipeClientStream pipe = new(
            ".",
            WindowsDatabaseBackup.PipeName(operationId),
            PipeDirection.InOut,
            PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(ConnectTimeoutMilliseconds);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            return 1;
        }

        using StreamReader reader = new(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
        using StreamWriter writer = new(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
        WindowsDatabaseBackupResult result;
        try
        {
            WindowsDatabaseBackupTarget target = JsonSerializer.Deserialize<WindowsDatabaseBackupTarget>(
                    await reader.ReadLineAsync() ?? "null")
                ?? throw new InvalidOperationException("Richiesta di backup non valida.");
            string? password = string.IsNullOrEmpty(target.ConfiguredSysdbaPassword)
                ? LoadStoredSysdbaPassword()
                : target.ConfiguredSysdbaPassword;
            if (string.IsNullOrEmpty(password))
            {
                await writer.WriteLineAsync(JsonSerializer.Serialize(new WindowsDatabaseBackupResult(
                    WindowsDatabaseBackupStatus.PasswordRequired,
                    "Inserisci la password SYSDBA per creare il backup.")));
                Task<string?> answer = reader.ReadLineAsync();
                password = await Task.WhenAny(answer, Task.Delay(PasswordTimeout)) == answer
                    ? JsonSerializer.Deserialize<string?>(await answer ?? "null")
                    : null;
            }

            result = string.IsNullOrEmpty(password)
                ? new WindowsDatabaseBackupResult(
                    WindowsDatabaseBackupStatus.Cancelled,
                    "Backup annullato: password SYSDBA non inserita.")
                : await BackupAsync(target, password!);
        }
        catch (FbException)
        {
            result = new WindowsDatabaseBackupResult(
                WindowsDatabaseBackupStatus.Failed,
                "Backup non riuscito. Verifica la password SYSDBA e che il servizio Firebird sia avviato.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or JsonException or UnauthorizedAccessException)
        {
            result = new WindowsDatabaseBackupResult(
                WindowsDatabaseBackupStatus.Failed,
                "Backup non riuscito: " + ex.Message);
        }

        try
        {
            await writer.WriteLineAsync(JsonSerializer.Serialize(result));
        }
        catch (IOException)
        {
            // The app closed the pipe; the backup file, if any, stays in the backups folder.
        }

        return result.Status == WindowsDatabaseBackupStatus.Success ? 0 : 1;
    }

    /// <summary>
    /// The backup is streamed through this process into the backups folder, so it works for any
    /// database the local server can open, named by alias or by path.
    /// </summary>
    private static async Task<WindowsDatabaseBackupResult> BackupAsync(
        WindowsDatabaseBackupTarget target,
        string sysdbaPassword)
    {
        Directory.CreateDirectory(InstallerConstants.BackupDirectory);
        string path = Path.Combine(
            InstallerConstants.BackupDirectory,
            $"{Path.GetFileNameWithoutExtension(target.Database.Trim())}-{DateTime.Now:yyyyMMdd-HHmmss}.fbk");
        string connectionString = FirebirdSetupService.SysdbaConnectionString(target.Port, sysdbaPassword, target.Database.Trim());
        // Opened before the cleanup block: a file already standing under this name is never deleted.
        FileStream output = new(path, FileMode.CreateNew, FileAccess.Write);
        try
        {
            using (output)
            {
                FbStreamingBackup backup = new(connectionString) { OutputStream = output };
                await backup.ExecuteAsync(CancellationToken.None);
            }
        }
        catch
        {
            // A failed run leaves no partial backup file behind.
            File.Delete(path);
            throw;
        }

        return new WindowsDatabaseBackupResult(
            WindowsDatabaseBackupStatus.Success,
            "Backup del database completato.",
            path);
    }

    private static string? LoadStoredSysdbaPassword()
    {
        (_, ServerSecrets? secrets, string? legacyPassword) = FirebirdSetupService.LoadUpgradeCredentials();
        return secrets?.SysdbaPassword ?? legacyPassword;
    }
}
