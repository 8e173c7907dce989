/*
 * Exercises the database import end to end against a real Firebird server. The first test seeds a
 * user into a source database, backs it up, and starts WindowsApp with settings that name no
 * database. It hands an import request to WindowsApp through the connection panel's callback. It
 * then checks that the saved settings point at the restored file, signs in as the seeded user, and
 * starts again from the same settings folder. The second test calls DatabaseImportService directly
 * and checks that it refuses an existing target and a wrong administrator password. Each test
 * clears the Firebird connection pools before removing its databases, backup and folder.
 */
using Bunit;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.DependencyInjection;
using Pelnoro.Shared.Auth;
using Pelnoro.UI.Services;
using Pelnoro.Windows;
using Pelnoro.Windows.Auth;
using Pelnoro.Windows.Configuration;
using Pelnoro.Windows.Services;

namespace Pelnoro.Tests.Windows;

public class DatabaseImportTests
{
    [Fact]
    public async Task A_backup_is_imported_from_the_connection_panel_into_a_new_database_and_signed_in_on()
    {
        // Declared with using var, so the source database is disposed when the method returns,
        // after the finally block has already run.
        using var source = new FirebirdDatabase();
        // The connection and command are scoped to this block, so both are released before
        // BackupAsync reads the database.
        await using (var connection = source.Open())
        await using (var command = new FbCommand(
            "INSERT INTO UTENTE (OID, NOME_UTENTE, HASH_PASSWORD, PASSWORD_SCADE_IL) VALUES (1, 'importato', @HASH, DATEADD(1 YEAR TO CURRENT_TIMESTAMP))",
            connection))
        {
            // The hash comes from the same PasswordHasher the sign-in checks against, with
            // "Password-Import-1". The expiry a year ahead keeps the account out of the forced
            // password change.
            command.Parameters.AddWithValue("HASH", new PasswordHasher().Hash("Password-Import-1"));
            await command.ExecuteNonQueryAsync();
        }
        // The backup file is deleted in finally. The target is only a fresh path that the import
        // has to create.
        string backup = await source.BackupAsync();
        string target = FirebirdDatabase.NewPath();
        // Both contexts share this folder, so the second start reads the settings the import
        // saved.
        string folder = Directory.CreateTempSubdirectory("pelnoro-import-").FullName;
        // First start: the defaults name the server but no database, so the connection panel opens.
        var defaults = FirebirdDatabase.ClientSettings("pelnoro");
        defaults.Database = "";
        await File.WriteAllTextAsync(Path.Combine(folder, "appsettings.json"),
            System.Text.Json.JsonSerializer.Serialize(new { FirebirdClient = defaults }));
        var ctx = Context(folder);
        // Stays null until the second start, so finally disposes only a context that was actually
        // created.
        BunitContext? restarted = null;
        try
        {
            var app = ctx.Render<WindowsApp>();
            app.WaitForElement("#database-path");
            // The backup file comes from the Windows open-file dialog, so the request the panel
            // builds is handed to WindowsApp through the panel's own callback.
            var setup = app.FindComponent<ConnectionSetup>();
            // InvokeAsync runs the callback on the renderer's dispatcher, the same way a click in
            // the panel would.
            await app.InvokeAsync(() => setup.Instance.OnImportDatabase.InvokeAsync(
                new DatabaseImportRequest(backup, target, FirebirdDatabase.User, FirebirdDatabase.Password)));

            app.WaitForAssertion(() => Assert.Contains("Database importato correttamente.", app.Markup));
            // Loading through the registered store reads the saved settings, so the test proves
            // the imported path was persisted and not only applied in memory.
            Assert.Equal(target, (await ctx.Services.GetRequiredService<WindowsSettingsStore>().LoadAsync()).Database);
            app.Find("#username").Change("importato");
            app.Find("#password").Change("Password-Import-1");
            app.Find("form").Submit();
            // The sign-in is complete only once the session's current user is the imported one.
            app.WaitForAssertion(() => Assert.Equal("importato", ctx.Services.GetRequiredService<DesktopAuthSession>().CurrentUser?.NomeUtente));

            // The next start opens the imported database from the saved settings. Restoring a
            // remembered session fails here (no Windows registry), which must leave them applied.
            restarted = Context(folder);
            var next = restarted.Render<WindowsApp>();
            next.WaitForElement("#username");
            Assert.DoesNotContain("La configurazione salvata non può essere letta", next.Markup);
        }
        finally
        {
            await ctx.DisposeAsync();
            if (restarted is not null) await restarted.DisposeAsync();
            // Connections pooled by either context could still be attached to the target, and
            // Firebird does not drop a database with open attachments.
            FbConnection.ClearAllPools();
            // The target file exists only if the import got as far as creating it.
            if (File.Exists(target)) FbConnection.DropDatabase(FirebirdDatabase.ConnectionStringFor(target));
            File.Delete(backup);
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task Import_refuses_an_existing_target_and_a_wrong_administrator_password()
    {
        using var source = new FirebirdDatabase();
        // The backup is taken from an untouched source, so a restore would bring back the full
        // schema.
        string backup = await source.BackupAsync();
        // An empty database: were it overwritten, it would come back with the Pelnoro schema.
        string existing = FirebirdDatabase.NewPath();
        // The arguments give a page size of 16384, no forced writes and no overwrite, which
        // creates an empty database with no Pelnoro tables.
        FbConnection.CreateDatabase(FirebirdDatabase.ConnectionStringFor(existing), 16384, false, false);
        string target = FirebirdDatabase.NewPath();
        DatabaseImportService service = new();
        try
        {
            // The request is valid except that its target is the existing file.
            var refused = await service.ImportAsync(new DatabaseImportRequest(backup, existing, FirebirdDatabase.User, FirebirdDatabase.Password), FirebirdDatabase.ClientSettings("pelnoro"));
            // The request is valid except that a trailing "x" makes the administrator password
            // wrong.
            var denied = await service.ImportAsync(new DatabaseImportRequest(backup, target, FirebirdDatabase.User, FirebirdDatabase.Password + "x"), FirebirdDatabase.ClientSettings("pelnoro"));

            Assert.False(refused.Success);
            Assert.Contains("esiste già e non è stato sovrascritto", refused.Message);
            await using (var connection = new FbConnection(FirebirdDatabase.ConnectionStringFor(existing)))
            {
                await connection.OpenAsync();
                await using var command = new FbCommand(
                    "SELECT COUNT(*) FROM RDB$RELATIONS WHERE TRIM(RDB$RELATION_NAME) = 'VERSIONE_SCHEMA'", connection);
                // Zero VERSIONE_SCHEMA relations shows that the existing database still holds no
                // restored schema.
                Assert.Equal(0, Convert.ToInt32(await command.ExecuteScalarAsync()));
            }

            Assert.False(denied.Success);
            Assert.Equal("Utente o password dell'amministratore Firebird non validi.", denied.Message);
            // The refused login leaves no file at the target, so finally has nothing to drop for
            // it.
            Assert.False(File.Exists(target));
        }
        finally
        {
            FbConnection.ClearAllPools();
            FbConnection.DropDatabase(FirebirdDatabase.ConnectionStringFor(existing));
            File.Delete(backup);
        }
    }

    /// <summary>WindowsApp's services as MainWindow registers them, with the settings kept in the folder.</summary>
    private static BunitContext Context(string folder) => new BunitContext().AddWindowsAppServices(
        new WindowsSettingsStore(Path.Combine(folder, "appsettings.json"), Path.Combine(folder, "settings.json")), folder);
}
