using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;
using FirebirdSql.Data.Services;
using Pelnoro.Shared.Auth;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Pelnoro.Installer.Services;

/// <summary>
/// Creates, restores and upgrades the Pelnoro databases on the local Firebird server as SYSDBA.
/// The schema script is the one shipped with the main code, embedded in the installer.
/// </summary>
internal sealed class DatabaseProvisioner
{
    /// <summary>
    /// The highest VERSIONE_SCHEMA row the schema script records.
    /// </summary>
    private const int CurrentSchemaVersion = 13;
    private const string SchemaResourceName = "schema.sql";

    /// <summary>
    /// Firebird errors that mean a statement of the script is already applied: a failed metadata
    /// update (the object exists) and a duplicate key (the row exists).
    /// </summary>
    private static readonly int[] AlreadyAppliedErrors = [335544351, 335544665, 335544349];

    private readonly InstallerLog _log;

    /// <summary>
    /// Backups are restored through FirebirdClient's services API, so no Firebird tool is run.
    /// </summary>
    public DatabaseProvisioner(InstallerLog log, ProcessRunner processRunner)
    {
        _log = log;
    }

    public async Task ProvisionAsync(
        int port,
        ServerSecrets secrets,
        string administratorUserName,
        string administratorPassword,
        CancellationToken cancellationToken = default)
    {
        string script = ReadSchemaScript();
        string realDatabase = FirebirdSetupService.SysdbaConnectionString(port, secrets.SysdbaPassword, RealDatabasePath);
        string demoDatabase = FirebirdSetupService.SysdbaConnectionString(port, secrets.SysdbaPassword, DemoDatabasePath);
        List<string> created = [];
        try
        {
            await CreateDatabaseAsync(realDatabase, script, created, cancellationToken);
            await CreateDatabaseAsync(demoDatabase, script, created, cancellationToken);
            await PrepareDatabasesAsync(
                realDatabase,
                demoDatabase,
                secrets,
                administratorUserName,
                administratorPassword,
                cancellationToken);
        }
        catch
        {
            // Only the databases created by this run are dropped, so a rerun of the install finds
            // the data folder free again and an existing file is never touched.
            created.ForEach(TryDropDatabase);
            throw;
        }

        _log.Write("Database reale e demo creati.");
    }

    public async Task ProvisionMigratedAsync(
        int port,
        ServerSecrets secrets,
        string backupPath,
        string backupSha256,
        string administratorUserName,
        string administratorPassword,
        CancellationToken cancellationToken = default)
    {
        string script = ReadSchemaScript();
        string realDatabase = FirebirdSetupService.SysdbaConnectionString(port, secrets.SysdbaPassword, RealDatabasePath);
        string demoDatabase = FirebirdSetupService.SysdbaConnectionString(port, secrets.SysdbaPassword, DemoDatabasePath);
        // The backup is streamed from this process, so the Firebird service needs no access to
        // the installer's temporary folder. One open stream is hashed and then restored, so the
        // file restored is the one checked.
        using (FileStream backup = File.OpenRead(backupPath))
        {
            if (!Convert.ToHexString(SHA256.HashData(backup)).Equals(backupSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Il backup di migrazione non corrisponde a quello autorizzato. Nessun database è stato creato.");
            }

            backup.Position = 0;
            _log.Write("Ripristino del backup di migrazione nel database reale.");
            FbStreamingRestore restore = new(realDatabase)
            {
                InputStream = backup,
                PageSize = 16384,
                Options = FbRestoreFlags.Create,
            };
            await restore.ExecuteAsync(cancellationToken);
        }

        List<string> created = [realDatabase];
        try
        {
            await UpgradeSchemaAsync(realDatabase, script, cancellationToken);
            await CreateDatabaseAsync(demoDatabase, script, created, cancellationToken);
            await PrepareDatabasesAsync(
                realDatabase,
                demoDatabase,
                secrets,
                administratorUserName,
                administratorPassword,
                cancellationToken);
        }
        catch
        {
            created.ForEach(TryDropDatabase);
            throw;
        }

        _log.Write("Database migrato da Pelnoro Cloud e database demo creati.");
    }

    /// <summary>
    /// Brings an existing server database to the current schema before the application files are
    /// replaced. Only missing objects and rows are added; nothing is dropped.
    /// </summary>
    public async Task UpgradeExistingServerDatabaseAsync(
        bool useRegisteredServer,
        ExistingDatabaseTarget? target,
        CancellationToken cancellationToken = default)
    {
        int port;
        string? sysdbaPassword;
        ExistingFirebirdDatabase? database;
        if (useRegisteredServer)
        {
            (port, ServerSecrets secrets) = FirebirdSetupService.LoadServerConfiguration();
            sysdbaPassword = secrets.SysdbaPassword;
            database = FirebirdSetupService.ResolveRegisteredUpgradeDatabase(port, secrets);
        }
        else
        {
            (port, ServerSecrets? secrets, string? legacyPassword) = FirebirdSetupService.LoadUpgradeCredentials();
            sysdbaPassword = secrets?.SysdbaPassword ?? legacyPassword;
            if (target is not null)
            {
                port = target.Port;
                database = FirebirdSetupService.ResolveLocalExistingDatabase(target);
            }
            else
            {
                database = FirebirdSetupService.ResolveLegacyUpgradeDatabase(port);
            }
        }

        if (database is null || string.IsNullOrWhiteSpace(sysdbaPassword))
        {
            throw new InvalidOperationException(
                "Database Pelnoro del server non trovato: l'aggiornamento del database non è possibile.");
        }

        string connectionString = FirebirdSetupService.SysdbaConnectionString(port, sysdbaPassword!, database.DatabasePath);
        if (await UpgradeSchemaAsync(connectionString, ReadSchemaScript(), cancellationToken))
        {
            using FbConnection connection = new(connectionString);
            await connection.OpenAsync(cancellationToken);
            await GrantApplicationUserAsync(connection, cancellationToken);
        }
    }

    /// <summary>
    /// Returns false when VERSIONE_SCHEMA already holds the current version. Otherwise every
    /// statement of the script runs on its own, those already applied are skipped, and the
    /// current version must be recorded at the end.
    /// </summary>
    internal async Task<bool> UpgradeSchemaAsync(
        string connectionString,
        string script,
        CancellationToken cancellationToken)
    {
        using FbConnection connection = new(connectionString);
        await connection.OpenAsync(cancellationToken);
        if (await HasCurrentSchemaAsync(connection, cancellationToken))
        {
            _log.Write($"Schema del database già alla versione {CurrentSchemaVersion}.");
            return false;
        }

        FbScript parsed = new(script);
        parsed.Parse();
        foreach (FbStatement statement in parsed.Results)
        {
            FbBatchExecution batch = new(connection);
            batch.Statements.Add(statement);
            try
            {
                await batch.ExecuteAsync(autoCommit: true, cancellationToken);
            }
            catch (FbException ex) when ((ex.InnerException as FbException ?? ex).Errors
                .Any(error => AlreadyAppliedErrors.Contains(error.Number)))
            {
                // The batch wraps the server's error, whose codes tell an applied statement.
            }
        }

        if (!await HasCurrentSchemaAsync(connection, cancellationToken))
        {
            throw new InvalidOperationException(
                $"Lo schema del database non è stato portato alla versione {CurrentSchemaVersion}.");
        }

        _log.Write($"Schema del database aggiornato alla versione {CurrentSchemaVersion}.");
        return true;
    }

    private static async Task<bool> HasCurrentSchemaAsync(FbConnection connection, CancellationToken cancellationToken)
    {
        using FbCommand table = new(
            "SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME = 'VERSIONE_SCHEMA'",
            connection);
        if (Convert.ToInt32(await table.ExecuteScalarAsync(cancellationToken)) == 0)
        {
            return false;
        }

        using FbCommand version = new(
            "SELECT COUNT(*) FROM VERSIONE_SCHEMA WHERE VERSIONE = @VERSIONE",
            connection);
        version.Parameters.AddWithValue("@VERSIONE", CurrentSchemaVersion);
        return Convert.ToInt32(await version.ExecuteScalarAsync(cancellationToken)) > 0;
    }

    private async Task CreateDatabaseAsync(
        string connectionString,
        string script,
        List<string> created,
        CancellationToken cancellationToken)
    {
        await FbConnection.CreateDatabaseAsync(
            connectionString,
            pageSize: 16384,
            forcedWrites: true,
            overwrite: false,
            cancellationToken);
        created.Add(connectionString);
        using FbConnection connection = new(connectionString);
        await connection.OpenAsync(cancellationToken);
        FbScript parsed = new(script);
        parsed.Parse();
        FbBatchExecution batch = new(connection);
        batch.AppendSqlStatements(parsed);
        await batch.ExecuteAsync(autoCommit: true, cancellationToken);
        _log.Write("Database creato: " + new FbConnectionStringBuilder(connectionString).Database);
    }

    /// <summary>
    /// The application user is server-wide: it is created (or gets the current password) once,
    /// then granted on both databases. The first administrator lives in the real database only.
    /// </summary>
    private async Task PrepareDatabasesAsync(
        string realDatabase,
        string demoDatabase,
        ServerSecrets secrets,
        string administratorUserName,
        string administratorPassword,
        CancellationToken cancellationToken)
    {
        using (FbConnection connection = new(realDatabase))
        {
            await connection.OpenAsync(cancellationToken);
            // DDL takes no parameters: the user is a fixed identifier and the password a quoted
            // literal.
            await ExecuteNonQueryAsync(
                connection,
                $"CREATE OR ALTER USER {InstallerConstants.AppFirebirdUser} PASSWORD {QuoteLiteral(secrets.ApplicationPassword)}",
                cancellationToken);
            await GrantApplicationUserAsync(connection, cancellationToken);
            await EnsureAdministratorAsync(connection, administratorUserName, administratorPassword, cancellationToken);
        }

        using (FbConnection connection = new(demoDatabase))
        {
            await connection.OpenAsync(cancellationToken);
            await GrantApplicationUserAsync(connection, cancellationToken);
        }

        _log.Write($"Utente applicativo {InstallerConstants.AppFirebirdUser} autorizzato sui database.");
    }

    /// <summary>
    /// The application user gets data rights on every user table and view, and usage of every
    /// sequence and procedure; the names come from the system tables.
    /// </summary>
    private static async Task GrantApplicationUserAsync(FbConnection connection, CancellationToken cancellationToken)
    {
        List<string> grants = [];
        foreach ((string query, string rights) in new[]
        {
            ("SELECT TRIM(RDB$RELATION_NAME) FROM RDB$RELATIONS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0",
                "SELECT, INSERT, UPDATE, DELETE ON "),
            ("SELECT TRIM(RDB$GENERATOR_NAME) FROM RDB$GENERATORS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0",
                "USAGE ON SEQUENCE "),
            ("SELECT TRIM(RDB$PROCEDURE_NAME) FROM RDB$PROCEDURES WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0",
                "EXECUTE ON PROCEDURE "),
        })
        {
            using FbCommand command = new(query, connection);
            using FbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                grants.Add($"GRANT {rights}{QuoteIdentifier(reader.GetString(0))} TO USER {InstallerConstants.AppFirebirdUser}");
            }
        }

        foreach (string grant in grants)
        {
            await ExecuteNonQueryAsync(connection, grant, cancellationToken);
        }
    }

    /// <summary>
    /// Creates the first administrator (role ADMIN) with the wizard's name and password, or, when
    /// a user of that name already exists (a migrated database), gives it that password, unlocks
    /// and activates it and adds the ADMIN role. The password lasts two years, as after a change.
    /// </summary>
    private static async Task EnsureAdministratorAsync(
        FbConnection connection,
        string userName,
        string password,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrEmpty(password))
        {
            throw new InvalidOperationException("Nome e password del primo amministratore sono obbligatori.");
        }

        DateTime now = DateTime.UtcNow;
        string hash = new PasswordHasher().Hash(password);
        using FbTransaction transaction = await connection.BeginTransactionAsync(cancellationToken);
        using FbCommand find = new(
            "SELECT OID FROM UTENTE WHERE UPPER(TRIM(NOME_UTENTE)) = UPPER(TRIM(@NOME_UTENTE))",
            connection,
            transaction);
        find.Parameters.AddWithValue("@NOME_UTENTE", userName.Trim());
        object? existing = await find.ExecuteScalarAsync(cancellationToken);
        int oid;
        string sql;
        if (existing is null or DBNull)
        {
            using FbCommand next = new("SELECT NEXT VALUE FOR SQ_UTENTE FROM RDB$DATABASE", connection, transaction);
            oid = Convert.ToInt32(await next.ExecuteScalarAsync(cancellationToken));
            sql = "INSERT INTO UTENTE (OID, NOME_UTENTE, HASH_PASSWORD, PASSWORD_SCADE_IL, CREATO_IL) " +
                  "VALUES (@OID, @NOME_UTENTE, @HASH_PASSWORD, @PASSWORD_SCADE_IL, @ORA)";
        }
        else
        {
            oid = Convert.ToInt32(existing);
            sql = "UPDATE UTENTE SET HASH_PASSWORD = @HASH_PASSWORD, PASSWORD_SCADE_IL = @PASSWORD_SCADE_IL, " +
                  "ATTIVO = '1', TENTATIVI_FALLITI = 0, BLOCCATO_FINO_AL = '0001-01-01 00:00:00', " +
                  "VERSIONE = VERSIONE + 1, AGGIORNATO_IL = @ORA WHERE OID = @OID";
        }

        using (FbCommand write = new(sql, connection, transaction))
        {
            write.Parameters.AddWithValue("@OID", oid);
            write.Parameters.AddWithValue("@NOME_UTENTE", userName.Trim());
            write.Parameters.AddWithValue("@HASH_PASSWORD", hash);
            write.Parameters.AddWithValue("@PASSWORD_SCADE_IL", now.AddYears(2));
            write.Parameters.AddWithValue("@ORA", now);
            await write.ExecuteNonQueryAsync(cancellationToken);
        }

        using (FbCommand role = new(
            "UPDATE OR INSERT INTO UTENTE_RUOLO (UTENTE_OID, RUOLO) VALUES (@OID, 'ADMIN') MATCHING (UTENTE_OID, RUOLO)",
            connection,
            transaction))
        {
            role.Parameters.AddWithValue("@OID", oid);
            await role.ExecuteNonQueryAsync(cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
    }

    private static async Task ExecuteNonQueryAsync(FbConnection connection, string sql, CancellationToken cancellationToken)
    {
        using FbTransaction transaction = await connection.BeginTransactionAsync(cancellationToken);
        using FbCommand command = new(sql, connection, transaction);
        await command.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    private static void TryDropDatabase(string connectionString)
    {
        try
        {
            FbConnection.DropDatabase(connectionString);
        }
        catch
        {
        }
    }

    private static string ReadSchemaScript()
    {
        using Stream stream = typeof(DatabaseProvisioner).Assembly.GetManifestResourceStream(SchemaResourceName)
            ?? throw new InvalidOperationException("Installer di sviluppo privo dello schema del database.");
        using StreamReader reader = new(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static string QuoteLiteral(string value) => "'" + value.Replace("'", "''") + "'";

    private static string QuoteIdentifier(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// The real and demo files sit where FirebirdSetupService points the aliases.
    /// </summary>
    internal string DatabaseDirectory { get; set; } = InstallerConstants.DatabaseDirectory;

    private string RealDatabasePath => Path.Combine(DatabaseDirectory, "pelnoro.fdb");

    private string DemoDatabasePath => Path.Combine(DatabaseDirectory, "pelnoro_demo.fdb");
}
