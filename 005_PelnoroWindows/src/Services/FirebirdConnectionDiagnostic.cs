/*
 * Checks that the configured Firebird database can be reached and has the expected schema, and
 * returns a result instead of throwing. TestAsync builds the connection string.
 * ValidateDatabaseAsync then opens the connection and runs its probes in order: engine version,
 * presence of VERSIONE_SCHEMA, the four core tables, and finally the schema version. A failed
 * schema check raises InvalidOperationException, which TestAsync turns into a failed
 * FirebirdDiagnosticResult, as it does for driver and cancellation errors.
 */
using FirebirdSql.Data.FirebirdClient;
using Pelnoro.Windows.Configuration;

namespace Pelnoro.Windows.Services;

/// <summary>
/// Esegue una verifica fisica di connessione e validazione dello schema Firebird
/// </summary>
public sealed class FirebirdConnectionDiagnostic
{
    /// <summary>
    /// Must match the number of names in the IN list of CountRequiredTablesAsync; relation names
    /// are unique, so a count of 4 means every one of those tables exists.
    /// </summary>
    private const int RequiredTableCount = 4;
    public async Task<FirebirdDiagnosticResult> TestAsync(
        FirebirdClientSettings settings,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Trimmed once so the connection and the failure message name the same path.
        var database = settings.Database.Trim();

        try
        {
            // Disposed on leaving the try block, before any catch clause runs.
            await using var primaryConnection = new FbConnection(BuildConnectionString(settings, database));

            var (engineVersion, schemaVersion) = await ValidateDatabaseAsync(primaryConnection, database, cancellationToken);

            return FirebirdDiagnosticResult.Succeeded(
                server: settings.Server.Trim(),
                engineVersion: engineVersion,
                database: settings.Database.Trim(),
                schemaVersion: schemaVersion
            );
        }
        catch (FbException exception)
        {
            // Driver errors, including a failure to open the connection, keep the server's message
            // next to the database path.
            return FirebirdDiagnosticResult.Failed($"Connessione Firebird al database '{database}' non riuscita: {exception.Message}");
        }
        catch (InvalidOperationException exception)
        {
            // Passes on the schema check messages from ValidateDatabaseAsync unchanged.
            return FirebirdDiagnosticResult.Failed(exception.Message);
        }
        catch (OperationCanceledException)
        {
            return FirebirdDiagnosticResult.Failed("Verifica della connessione annullata.");
        }
        catch (Exception)
        {
            // Any other exception gets a fixed message with no detail of its cause.
            return FirebirdDiagnosticResult.Failed("Errore inatteso durante la verifica della connessione Firebird.");
        }
    }

    /// <summary>
    /// The database is passed apart from the settings so the caller decides how it is normalised;
    /// the password is the only text field not trimmed. WireCrypt Required makes the connection
    /// fail against a server that does not encrypt the wire protocol.
    /// </summary>
    internal static string BuildConnectionString(FirebirdClientSettings settings, string database)
    {
        FbConnectionStringBuilder builder = new()
        {
            DataSource = settings.Server.Trim(),
            Port = settings.Port,
            Database = database,
            UserID = settings.User.Trim(),
            Password = settings.Password,
            Charset = settings.Charset.Trim(),
            ServerType = FbServerType.Default,
            Pooling = true,
            ConnectionTimeout = settings.ConnectionTimeoutSeconds,
            WireCrypt = FbWireCrypt.Required,
            ApplicationName = "Pelnoro.Windows"
        };

        return builder.ConnectionString;
    }

    private static async Task<(string EngineVersion, int SchemaVersion)> ValidateDatabaseAsync(
        FbConnection connection,
        string database,
        CancellationToken cancellationToken)
    {
        // Opening here lets connection failures surface as FbException, which TestAsync catches.
        await connection.OpenAsync(cancellationToken);

        var engineVersion = await ReadEngineVersionAsync(connection, cancellationToken);

        // Checked before the core tables, so a database without it gets the more specific message.
        if (!await HasVersionTableAsync(connection, cancellationToken))
        {
            throw new InvalidOperationException(
                $"Il database '{database}' è raggiungibile, ma non contiene VERSIONE_SCHEMA.");
        }

        if (await CountRequiredTablesAsync(connection, cancellationToken) != RequiredTableCount)
        {
            throw new InvalidOperationException(
                $"Il database '{database}' è raggiungibile, ma lo schema Pelnoro è incompleto.");
        }

        // Read last, so the query runs only once VERSIONE_SCHEMA is known to exist.
        var schemaVersion = await ReadSchemaVersionAsync(connection, cancellationToken);

        return (engineVersion, schemaVersion);
    }

    private static async Task<string> ReadEngineVersionAsync(
        FbConnection connection,
        CancellationToken cancellationToken)
    {
        // RDB$DATABASE has one row, so the query yields a single value.
        await using var command = new FbCommand(
            "SELECT RDB$GET_CONTEXT('SYSTEM', 'ENGINE_VERSION') FROM RDB$DATABASE",
            connection);

        var value = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToString(value)?.Trim() ?? "Non disponibile";
    }

    private static async Task<bool> HasVersionTableAsync(
        FbConnection connection,
        CancellationToken cancellationToken)
    {
        // RDB$RELATION_NAME is a space-padded CHAR column, hence the TRIM before comparing.
        await using var command = new FbCommand(
            "SELECT COUNT(*) FROM RDB$RELATIONS WHERE TRIM(RDB$RELATION_NAME) = 'VERSIONE_SCHEMA'",
            connection);

        var value = await command.ExecuteScalarAsync(cancellationToken);
        // Relation names are unique, so a count of 1 means the table exists.
        return Convert.ToInt32(value) == 1;
    }

    private static async Task<int> CountRequiredTablesAsync(
        FbConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(
            "SELECT COUNT(*) FROM RDB$RELATIONS WHERE TRIM(RDB$RELATION_NAME) IN ('UTENTE', 'FASCICOLO', 'PRATICA', 'PREFERENZE_UTENTE')",
            connection);

        var value = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(value);
    }

    private static async Task<int> ReadSchemaVersionAsync(
        FbConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(
            "SELECT MAX(VERSIONE) FROM VERSIONE_SCHEMA",
            connection);

        var value = await command.ExecuteScalarAsync(cancellationToken);

        // MAX over an empty table returns NULL, which becomes 0.
        return value is null or DBNull ? 0 : Convert.ToInt32(value);
    }
}
