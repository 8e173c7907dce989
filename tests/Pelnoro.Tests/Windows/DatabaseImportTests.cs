using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using Pelnoro.Windows.Configuration;
using Pelnoro.Windows.Services;

namespace Pelnoro.Tests.Windows;

public class DatabaseImportTests
{
    private static readonly string Folder = Environment.GetEnvironmentVariable("PELNORO_TEST_FB_DIR") ?? Path.GetTempPath();
    private static readonly string Host = Environment.GetEnvironmentVariable("PELNORO_TEST_FB_HOST") ?? "localhost";
    private static readonly string AdminUser = Environment.GetEnvironmentVariable("PELNORO_TEST_FB_USER") ?? "SYSDBA";
    private static readonly string AdminPassword = Environment.GetEnvironmentVariable("PELNORO_TEST_FB_PASSWORD") ?? "masterkey";

    [Fact]
    public async Task Import_refuses_an_existing_target_and_a_wrong_administrator_password()
    {
        using var source = new FirebirdDatabase();
        string backup = await BackupAsync(source);
        // An empty database: were it overwritten, it would come back with the Pelnoro schema.
        string existing = NewPath();
        FbConnection.CreateDatabase(ConnectionString(existing), 16384, false, false);
        string target = NewPath();
        DatabaseImportService service = new();
        try
        {
            var refused = await service.ImportAsync(new DatabaseImportRequest(backup, existing, AdminUser, AdminPassword), Settings());
            var denied = await service.ImportAsync(new DatabaseImportRequest(backup, target, AdminUser, AdminPassword + "x"), Settings());

            Assert.False(refused.Success);
            Assert.Contains("esiste già e non è stato sovrascritto", refused.Message);
            await using (var connection = new FbConnection(ConnectionString(existing)))
            {
                await connection.OpenAsync();
                await using var command = new FbCommand(
                    "SELECT COUNT(*) FROM RDB$RELATIONS WHERE TRIM(RDB$RELATION_NAME) = 'VERSIONE_SCHEMA'", connection);
                Assert.Equal(0, Convert.ToInt32(await command.ExecuteScalarAsync()));
            }

            Assert.False(denied.Success);
            Assert.Equal("Utente o password dell'amministratore Firebird non validi.", denied.Message);
            Assert.False(File.Exists(target));
        }
        finally
        {
            FbConnection.ClearAllPools();
            FbConnection.DropDatabase(ConnectionString(existing));
            File.Delete(backup);
        }
    }

    /// <summary>A backup of the database made with FirebirdClient's backup service, read on this machine.</summary>
    internal static async Task<string> BackupAsync(FirebirdDatabase database)
    {
        string backup = Path.Combine(Folder, $"pelnoro-test-{Guid.NewGuid():N}.fbk");
        await using FileStream output = File.Create(backup);
        FbStreamingBackup service = new(database.ConnectionString) { OutputStream = output };
        await service.ExecuteAsync();
        return backup;
    }

    internal static string NewPath() => Path.Combine(Folder, $"pelnoro-test-{Guid.NewGuid():N}.fdb");

    private static FirebirdClientSettings Settings() => new()
    {
        Server = Host,
        Port = 3050,
        Database = "pelnoro",
        User = AdminUser,
        Password = AdminPassword,
        Charset = "UTF8",
        ConnectionTimeoutSeconds = 15
    };

    private static string ConnectionString(string path) => new FbConnectionStringBuilder
    {
        DataSource = Host,
        Port = 3050,
        Database = path,
        UserID = AdminUser,
        Password = AdminPassword,
        Pooling = false
    }.ToString();
}
