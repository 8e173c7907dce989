using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;

namespace Pelnoro.Tests;

/// <summary>
/// A fresh Firebird database for one test class, created on the local server from the schema
/// script that ships with the main code. The server and its credentials come from the
/// PELNORO_TEST_FB_* variables that scripts/test.sh sets.
/// </summary>
public sealed class FirebirdDatabase : IDisposable
{
    public FirebirdDatabase()
    {
        var folder = Environment.GetEnvironmentVariable("PELNORO_TEST_FB_DIR") ?? System.IO.Path.GetTempPath();
        Path = System.IO.Path.Combine(folder, $"pelnoro-test-{Guid.NewGuid():N}.fdb");
        ConnectionString = new FbConnectionStringBuilder
        {
            DataSource = Environment.GetEnvironmentVariable("PELNORO_TEST_FB_HOST") ?? "localhost",
            Port = 3050,
            Database = Path,
            UserID = Environment.GetEnvironmentVariable("PELNORO_TEST_FB_USER") ?? "SYSDBA",
            Password = Environment.GetEnvironmentVariable("PELNORO_TEST_FB_PASSWORD") ?? "masterkey",
            Charset = "UTF8",
            Pooling = false
        }.ToString();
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
