/*
 * Sign-in data access over Firebird. Every public method gets a fresh connection from OpenAsync,
 * builds its command through Command, and disposes both before returning, so no connection or
 * transaction outlives a call. Reads map one row into UtenteRecord or RefreshTokenRecord by column
 * ordinal, trimming text columns and turning '1' flag columns into booleans. Single-statement
 * writes go through ExecuteAsync, which commits each one on its own; the password change runs its
 * two statements in one transaction. DateTime.MinValue is written where a lock or revocation date
 * is empty, and the active-token filters depend on that.
 */
using FirebirdSql.Data.FirebirdClient;
using Pelnoro.Application.Data;

namespace Pelnoro.Application.Auth;

/// <summary>
/// Reads and writes the sign-in data: UTENTE, UTENTE_RUOLO, TOKEN_REFRESH and LOG_ACCESSO. Each
/// call opens its own connection and, for writes, its own transaction.
/// </summary>
public sealed class AuthRepository
{
    /// <summary>
    /// Shared column list for both user lookups. GetUtenteAsync reads the columns by position, so
    /// adding or moving a column here means changing that mapping as well.
    /// </summary>
    private const string SelectUtente = """
SELECT OID, NOME_UTENTE, HASH_PASSWORD, NOME, COGNOME, ALIAS, EMAIL, ATTIVO,
       TENTATIVI_FALLITI, BLOCCATO_FINO_AL, PASSWORD_SCADE_IL, MFA_SECRET_CIFRATO,
       MFA_ATTIVA, MFA_ULTIMO_STEP
FROM UTENTE
""";

    private readonly IFirebirdConnectionFactory connectionFactory;

    public AuthRepository(IFirebirdConnectionFactory connectionFactory)
    {
        this.connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Appends the WHERE clause to SelectUtente. The parameter must be named VALORE because
    /// GetUtenteAsync binds that name for every lookup.
    /// </summary>
    public Task<UtenteRecord?> GetUtenteByOidAsync(int oid, CancellationToken cancellationToken) =>
        GetUtenteAsync(SelectUtente + "\nWHERE OID = @VALORE", oid, cancellationToken);

    /// <summary>
    /// User names match trimmed and ignoring case, as the unique index on UTENTE does.
    /// </summary>
    public Task<UtenteRecord?> GetUtenteByNomeAsync(string nomeUtente, CancellationToken cancellationToken) =>
        GetUtenteAsync(SelectUtente + "\nWHERE UPPER(TRIM(NOME_UTENTE)) = UPPER(TRIM(CAST(@VALORE AS VARCHAR(80))))", nomeUtente, cancellationToken);

    /// <summary>
    /// Roles come back sorted by RUOLO and trimmed of column padding. A user with no role rows gets
    /// an empty list, not null.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetRuoliUtenteAsync(int userOid, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = Command(connection, null,
            "SELECT RUOLO FROM UTENTE_RUOLO WHERE UTENTE_OID = @UTENTE_OID ORDER BY RUOLO",
            ("UTENTE_OID", userOid));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var ruoli = new List<string>();
        while (await reader.ReadAsync(cancellationToken))
        {
            ruoli.Add(reader.GetString(0).Trim());
        }

        return ruoli;
    }

    /// <summary>
    /// The sequence name is written into the SQL; callers pass fixed names only.
    /// </summary>
    public async Task<int> GetNextOidAsync(string sequenceName, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // RDB$DATABASE is Firebird's one-row system table, so the query yields exactly one value.
        // Convert.ToInt32 throws OverflowException if the sequence has passed the int range.
        await using var command = Command(connection, null, $"SELECT NEXT VALUE FOR {sequenceName} FROM RDB$DATABASE");
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken));
    }

    /// <summary>
    /// REVOCATO_IL starts at DateTime.MinValue, which is earlier than any creation time. The
    /// revocation updates treat REVOCATO_IL &lt; CREATO_IL as still active, so a new token stays
    /// active until one of them sets a real date.
    /// </summary>
    public Task InsertRefreshTokenAsync(
        int oid, int userOid, string tokenHash, DateTime expiresAt, DateTime createdAt, string createdByIp,
        CancellationToken cancellationToken) =>
        ExecuteAsync(
            """
INSERT INTO TOKEN_REFRESH (OID, UTENTE_OID, HASH_TOKEN, SCADE_IL, REVOCATO_IL, CREATO_IL, CREATO_DA_IP)
VALUES (@OID, @UTENTE_OID, @HASH_TOKEN, @SCADE_IL, @REVOCATO_IL, @CREATO_IL, @CREATO_DA_IP)
""",
            cancellationToken,
            ("OID", oid),
            ("UTENTE_OID", userOid),
            ("HASH_TOKEN", tokenHash),
            ("SCADE_IL", expiresAt),
            ("REVOCATO_IL", DateTime.MinValue),
            ("CREATO_IL", createdAt),
            ("CREATO_DA_IP", createdByIp));

    /// <summary>
    /// Looks the token up by its stored hash and returns null when no row matches. The dates are
    /// returned as stored, so an unrevoked token carries its initial revocation value. A NULL
    /// creating IP becomes an empty string.
    /// </summary>
    public async Task<RefreshTokenRecord?> GetRefreshTokenAsync(string tokenHash, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = Command(connection, null,
            "SELECT OID, UTENTE_OID, SCADE_IL, REVOCATO_IL, CREATO_DA_IP FROM TOKEN_REFRESH WHERE HASH_TOKEN = @HASH_TOKEN",
            ("HASH_TOKEN", tokenHash));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        return new RefreshTokenRecord(
            reader.GetInt32(0),
            reader.GetInt32(1),
            reader.GetDateTime(2),
            reader.GetDateTime(3),
            reader.IsDBNull(4) ? string.Empty : reader.GetString(4).Trim());
    }

    /// <summary>
    /// Revokes only a token that is still active, so an earlier revocation time is kept.
    /// </summary>
    public Task TryRevokeRefreshTokenAsync(int tokenOid, DateTime now, CancellationToken cancellationToken) =>
        ExecuteAsync(
            "UPDATE TOKEN_REFRESH SET REVOCATO_IL = @REVOCATO_IL WHERE OID = @OID AND REVOCATO_IL < CREATO_IL",
            cancellationToken,
            ("REVOCATO_IL", now),
            ("OID", tokenOid));

    /// <summary>
    /// The count and lock end are written exactly as passed; this method computes neither.
    /// AGGIORNATO_IL takes the server clock here, while the success and password paths use the
    /// caller's now.
    /// </summary>
    public Task UpdateLoginFailureAsync(int userOid, int failedAttempts, DateTime lockedUntil, CancellationToken cancellationToken) =>
        ExecuteAsync(
            """
UPDATE UTENTE
SET TENTATIVI_FALLITI = @TENTATIVI_FALLITI, BLOCCATO_FINO_AL = @BLOCCATO_FINO_AL, AGGIORNATO_IL = @AGGIORNATO_IL
WHERE OID = @OID
""",
            cancellationToken,
            ("TENTATIVI_FALLITI", failedAttempts),
            ("BLOCCATO_FINO_AL", lockedUntil),
            ("AGGIORNATO_IL", DateTime.UtcNow),
            ("OID", userOid));

    /// <summary>
    /// A correct password clears the failure count and the lock and records the access, as the MFA
    /// verification does in MfaRepository.
    /// </summary>
    public Task UpdateLoginSuccessAsync(int userOid, DateTime now, CancellationToken cancellationToken) =>
        ExecuteAsync(
            """
UPDATE UTENTE
SET TENTATIVI_FALLITI = 0, BLOCCATO_FINO_AL = @BLOCCATO_FINO_AL, ULTIMO_ACCESSO_IL = @ULTIMO_ACCESSO_IL,
    AGGIORNATO_IL = @ULTIMO_ACCESSO_IL
WHERE OID = @OID
""",
            cancellationToken,
            ("BLOCCATO_FINO_AL", DateTime.MinValue),
            ("ULTIMO_ACCESSO_IL", now),
            ("OID", userOid));

    /// <summary>
    /// Stores the new hash and expiry and revokes every active refresh token of the user in one
    /// transaction.
    /// </summary>
    public async Task UpdatePasswordAndRevokeTokensAsync(
        int userOid, string passwordHash, DateTime passwordExpiresAt, DateTime now, CancellationToken cancellationToken)
    {
        // Both updates share this transaction. If either throws, CommitAsync is never reached and
        // disposing the uncommitted transaction discards the password change as well.
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        // VERSIONE is bumped so any other writer that still holds the old version stops matching.
        // The user is recorded as the one who updated their own row.
        await using (var command = Command(connection, transaction,
            """
UPDATE UTENTE
SET HASH_PASSWORD = @HASH_PASSWORD, PASSWORD_SCADE_IL = @PASSWORD_SCADE_IL, VERSIONE = VERSIONE + 1,
    AGGIORNATO_IL = @AGGIORNATO_IL, AGGIORNATO_DA_UTENTE_OID = @OID
WHERE OID = @OID
""",
            ("HASH_PASSWORD", passwordHash),
            ("PASSWORD_SCADE_IL", passwordExpiresAt),
            ("AGGIORNATO_IL", now),
            ("OID", userOid)))
        {
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // Uses the same active-token test as TryRevokeRefreshTokenAsync, applied to all of the
        // user's tokens. Tokens that were already revoked keep their earlier revocation time.
        await using (var command = Command(connection, transaction,
            "UPDATE TOKEN_REFRESH SET REVOCATO_IL = @REVOCATO_IL WHERE UTENTE_OID = @UTENTE_OID AND REVOCATO_IL < CREATO_IL",
            ("REVOCATO_IL", now),
            ("UTENTE_OID", userOid)))
        {
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// The OID is drawn from SQ_LOG_ACCESSO inside the INSERT, so no separate GetNextOidAsync round
    /// trip is needed. A null error or IP is stored as NULL through Command. For example, a
    /// 95-character name keeps its first 80 characters.
    /// </summary>
    public Task InsertAccessoLogAsync(
        int userOid, string userName, bool success, string? error, string? ip, string userAgent, DateTime now,
        CancellationToken cancellationToken) =>
        ExecuteAsync(
            """
INSERT INTO LOG_ACCESSO (OID, UTENTE_OID, NOME_UTENTE, SUCCESSO, ERRORE, IP, USER_AGENT, CREATO_IL)
VALUES (NEXT VALUE FOR SQ_LOG_ACCESSO, @UTENTE_OID, @NOME_UTENTE, @SUCCESSO, @ERRORE, @IP, @USER_AGENT, @CREATO_IL)
""",
            cancellationToken,
            ("UTENTE_OID", userOid),
            // The name comes from the sign-in form and is cut to the column size.
            ("NOME_UTENTE", userName.Length > 80 ? userName[..80] : userName),
            ("SUCCESSO", success ? "1" : "0"),
            ("ERRORE", error),
            ("IP", ip),
            ("USER_AGENT", userAgent),
            ("CREATO_IL", now));

    /// <summary>
    /// Reads only the first row; null means no user matched. ATTIVO and MFA_ATTIVA are true only
    /// for '1'. A NULL encrypted secret becomes an empty string, while a NULL MFA_ULTIMO_STEP stays
    /// null so it is distinct from step 0.
    /// </summary>
    private async Task<UtenteRecord?> GetUtenteAsync(string sql, object valore, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = Command(connection, null, sql, ("VALORE", valore));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        return new UtenteRecord(
            reader.GetInt32(0),
            reader.GetString(1).Trim(),
            reader.GetString(2).Trim(),
            reader.GetString(3).Trim(),
            reader.GetString(4).Trim(),
            reader.GetString(5).Trim(),
            reader.GetString(6).Trim(),
            reader.GetString(7) == "1",
            reader.GetInt32(8),
            reader.GetDateTime(9),
            reader.GetDateTime(10),
            reader.IsDBNull(11) ? string.Empty : reader.GetString(11).Trim(),
            reader.GetString(12) == "1",
            reader.IsDBNull(13) ? null : reader.GetInt64(13));
    }

    /// <summary>
    /// The caller owns the returned open connection and disposes it with await using.
    /// </summary>
    private async Task<FbConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = connectionFactory.Create();
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    /// <summary>
    /// Wraps one statement in its own transaction and commits only after it has run. On an
    /// exception the commit is skipped and disposal leaves nothing applied.
    /// </summary>
    private async Task ExecuteAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        await using (var command = Command(connection, transaction, sql, parameters))
        {
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// A C# null is sent as DBNull.Value, the ADO.NET form of SQL NULL. The transaction is null for
    /// reads, which then run outside an explicit transaction.
    /// </summary>
    private static FbCommand Command(
        FbConnection connection, FbTransaction? transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = new FbCommand(sql, connection, transaction);
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }
}
