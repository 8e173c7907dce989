using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;
using FirebirdSql.Data.Services;
using Pelnoro.Windows.Configuration;

namespace Pelnoro.Tests;

/// <summary>
/// A fresh Firebird database for one test class, created on the local server from the schema
/// script that ships with the main code. The server and its credentials come from the
/// PELNORO_TEST_FB_* variables that scripts/test.sh sets.
/// </summary>
public sealed class FirebirdDatabase : IDisposable
{
    /// <summary>The folder the Firebird server keeps the test databases in.</summary>
    public static string Folder { get; } = Environment.GetEnvironmentVariable("PELNORO_TEST_FB_DIR") ?? System.IO.Path.GetTempPath();

    public static string Host { get; } = Environment.GetEnvironmentVariable("PELNORO_TEST_FB_HOST") ?? "localhost";

    /// <summary>The server's administrator, who creates and drops the test databases.</summary>
    public static string User { get; } = Environment.GetEnvironmentVariable("PELNORO_TEST_FB_USER") ?? "SYSDBA";

    public static string Password { get; } = Environment.GetEnvironmentVariable("PELNORO_TEST_FB_PASSWORD") ?? "masterkey";

    /// <summary>A file name in <see cref="Folder"/> that no test has taken yet.</summary>
    public static string NewPath(string extension = ".fdb") =>
        System.IO.Path.Combine(Folder, $"pelnoro-test-{Guid.NewGuid():N}{extension}");

    /// <summary>
    /// A connection string to the database at <paramref name="path"/> on port 3050, as the
    /// administrator unless another user is named, on <see cref="Host"/> unless another is named.
    /// </summary>
    public static string ConnectionStringFor(string path, string? user = null, string? password = null, string? host = null) =>
        new FbConnectionStringBuilder
        {
            DataSource = host ?? Host,
            Port = 3050,
            Database = path,
            UserID = user ?? User,
            Password = password ?? Password,
            Charset = "UTF8",
            Pooling = false
        }.ToString();

    /// <summary>The app's connection settings for <paramref name="database"/> on the test server, as the administrator.</summary>
    public static FirebirdClientSettings ClientSettings(string database) => new()
    {
        Server = Host,
        Port = 3050,
        Database = database,
        User = User,
        Password = Password,
        Charset = "UTF8",
        ConnectionTimeoutSeconds = 15
    };

    public FirebirdDatabase()
    {
        Path = NewPath();
        ConnectionString = ConnectionStringFor(Path);
        FbConnection.CreateDatabase(ConnectionString, pageSize: 16384, forcedWrites: false, overwrite: false);
        var schema = System.IO.Path.Combine(AppContext.BaseDirectory, "schema.sql");
        if (File.Exists(schema))
        {
            using var connection = new FbConnection(ConnectionString);
            connection.Open();
            var script = new FbScript(File.ReadAllText(schema));
            script.Parse();
            var batch = new FbBatchExecution(connection);
            batch.AppendSqlStatements(script);
            batch.Execute(autoCommit: true);
        }
    }

    public string Path { get; }

    public string ConnectionString { get; }

    public FbConnection Open()
    {
        var connection = new FbConnection(ConnectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// A backup of the database made with FirebirdClient's backup service and read on this
    /// machine, written to <paramref name="path"/> or to a new file in <see cref="Folder"/>.
    /// </summary>
    public async Task<string> BackupAsync(string? path = null)
    {
        string backup = path ?? NewPath(".fbk");
        await using FileStream output = File.Create(backup);
        FbStreamingBackup service = new(ConnectionString) { OutputStream = output };
        await service.ExecuteAsync(CancellationToken.None);
        return backup;
    }

    public void Dispose()
    {
        FbConnection.ClearAllPools();
        try
        {
            FbConnection.DropDatabase(ConnectionString);
        }
        catch (FbException)
        {
        }
    }
}
