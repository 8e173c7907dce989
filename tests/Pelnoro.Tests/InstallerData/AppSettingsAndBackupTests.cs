/*
 * Checks two handoffs between the installer and the app, against the real file system and a local
 * Firebird server. The first test writes the per-user settings through the installer's
 * provisioner, loads them with the app's store, and then restores whatever settings file was there
 * before. The second test seeds a row into a throwaway database and drives the app's backup
 * service together with the elevated worker. A declined SYSDBA prompt cancels, a supplied password
 * succeeds, and a run whose file names are all taken fails without touching them. The successful
 * backup is then streamed into a fresh database to prove the row survived.
 */
extern alias Installer;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using Installer::Pelnoro.Installer;
using Installer::Pelnoro.Installer.Services;
using Pelnoro.Shared.Installazione;
using Pelnoro.Windows.Configuration;
using Pelnoro.Windows.Services;

namespace Pelnoro.Tests.InstallerData;

public sealed class AppSettingsAndBackupTests
{
    [Fact]
    public async Task The_settings_written_after_a_client_install_are_what_the_app_loads()
    {
        string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Pelnoro", "Windows", "settings.json");
        // The user's own settings file is kept as raw bytes so the finally block can put it back
        // byte for byte, or delete the test's file when none existed.
        byte[]? saved = File.Exists(path) ? File.ReadAllBytes(path) : null;
        try
        {
            WindowsSettingsProvisioner.WriteForCurrentUser(new ClientConnectionConfiguration(
                "STUDIO-SERVER", 3051, "pelnoro_01", "pelnoro_demo_01", "PELNORO_WINDOWS_APP",
                "application-password", "mfa-key"));

            FirebirdClientSettings settings = await new WindowsSettingsStore().LoadAsync();

            // The demo database name and the MFA key are written as well, but only the five fields
            // the loaded settings expose are compared.
            Assert.Equal(
                ("STUDIO-SERVER", 3051, "pelnoro_01", "PELNORO_WINDOWS_APP", "application-password"),
                (settings.Server, settings.Port, settings.Database, settings.User, settings.Password));
        }
        finally
        {
            if (saved is null)
            {
                File.Delete(path);
            }
            else
            {
                File.WriteAllBytes(path, saved);
            }
        }
    }

    [Fact]
    public async Task The_app_and_the_elevated_worker_make_a_backup_over_the_pipe_that_restores()
    {
        using FirebirdDatabase database = new();
        using (FbConnection connection = database.Open())
        using (FbCommand insert = new(
            "INSERT INTO UTENTE (OID, NOME_UTENTE, HASH_PASSWORD, PASSWORD_SCADE_IL) VALUES (5, 'bianchi', 'x', CURRENT_TIMESTAMP)",
            connection))
        {
            insert.ExecuteNonQuery();
        }

        // The app connects as the application user, so the worker must ask for SYSDBA. The
        // worker always connects to localhost, whatever server the settings name.
        FirebirdClientSettings target = new()
        {
            Server = "localhost",
            Port = 3050,
            Database = database.Path,
            User = "PELNORO_WINDOWS_APP",
            Password = "not-sysdba"
        };
        // worker holds the task started by the launch callback so its exit code can be awaited
        // after each run; requests counts prompts across the first two runs, hence the later
        // expectation of two.
        Task<int>? worker = null;
        int requests = 0;

        // The prompt returns null, as when the SYSDBA request is declined: the service reports
        // Cancelled, yet the worker was still launched and ends with exit code 1.
        WindowsDatabaseBackupResult cancelled = await DatabaseBackupService.RunAsync(
            target,
            () => { requests++; return Task.FromResult<string?>(null); },
            id => worker = DatabaseBackupWorker.RunAsync(id),
            CancellationToken.None);
        Assert.Equal(WindowsDatabaseBackupStatus.Cancelled, cancelled.Status);
        Assert.Equal(1, await worker!);

        // With the SYSDBA password supplied the worker exits with 0, and the backup file is
        // written directly in the installer's backup directory.
        WindowsDatabaseBackupResult result = await DatabaseBackupService.RunAsync(
            target,
            () => { requests++; return Task.FromResult<string?>(FirebirdDatabase.Password); },
            id => worker = DatabaseBackupWorker.RunAsync(id),
            CancellationToken.None);
        Assert.Equal(WindowsDatabaseBackupStatus.Success, result.Status);
        Assert.Equal(0, await worker!);
        Assert.Equal(2, requests);
        Assert.Equal(InstallerConstants.BackupDirectory, Path.GetDirectoryName(result.Path));

        // Files already standing under the names the next backup may take stay intact when it fails.
        string stem = Path.Combine(InstallerConstants.BackupDirectory, Path.GetFileNameWithoutExtension(database.Path) + "-");
        // Backup names follow the database file name, a dash, a yyyyMMdd-HHmmss stamp and .fbk.
        // Pre-creating one name for each of the next 30 seconds covers the stamps a run in that
        // window could choose. The Where filter skips names that already exist, so the cleanup
        // deletes only files this test made.
        string[] standing = Enumerable.Range(0, 30)
            .Select(s => $"{stem}{DateTime.Now.AddSeconds(s):yyyyMMdd-HHmmss}.fbk")
            .Where(p => !File.Exists(p)).ToArray();
        foreach (string p in standing) File.WriteAllText(p, "earlier");
        // This prompt does not increment requests, so the count checked earlier stays meaningful.
        WindowsDatabaseBackupResult clash = await DatabaseBackupService.RunAsync(
            target,
            () => Task.FromResult<string?>(FirebirdDatabase.Password),
            id => worker = DatabaseBackupWorker.RunAsync(id),
            CancellationToken.None);
        Assert.Equal(WindowsDatabaseBackupStatus.Failed, clash.Status);
        Assert.All(standing, p => Assert.Equal("earlier", File.ReadAllText(p)));
        foreach (string p in standing) File.Delete(p);

        string restoredConnection = FirebirdDatabase.ConnectionStringFor(FirebirdDatabase.NewPath());
        try
        {
            using (FileStream input = File.OpenRead(result.Path!))
            {
                // FbRestoreFlags.Create builds a new database at the fresh path from NewPath,
                // reading the backup from the open file stream.
                FbStreamingRestore restore = new(restoredConnection) { InputStream = input, Options = FbRestoreFlags.Create };
                await restore.ExecuteAsync(CancellationToken.None);
            }

            using FbConnection connection = new(restoredConnection);
            await connection.OpenAsync();
            using FbCommand select = new("SELECT NOME_UTENTE FROM UTENTE WHERE OID = 5", connection);
            Assert.Equal("bianchi", await select.ExecuteScalarAsync());
        }
        finally
        {
            // This runs even when the restore or the query fails, so neither the backup file nor
            // the restored database is left behind.
            File.Delete(result.Path!);
            FbConnection.DropDatabase(restoredConnection);
        }
    }
}
