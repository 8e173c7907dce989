/*
 * Reads and writes debitori as rows of the Firebird SOGGETTO table, each public method opening its
 * own connection from the injected factory. Each write runs in one transaction and returns an
 * AnagraficaWriteResult instead of throwing for a duplicate, missing or stale row. Updates use
 * VERSIONE for optimistic concurrency, and a zero affected-row count is resolved by a follow-up
 * existence check. The private static helpers take the caller's connection and transaction, so
 * every query in a write sees the same uncommitted state.
 */
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using Pelnoro.Application.Data;
using Pelnoro.Shared.Anagrafiche;

namespace Pelnoro.Application.Anagrafiche;

public sealed class DebitoreRepository
{
    private readonly IDomainFirebirdConnectionFactory _connectionFactory;

    public DebitoreRepository(IDomainFirebirdConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Returns at most 100 rows, active ones first and then by name; any failure other than
    /// cancellation is rethrown as an InvalidOperationException with the original as inner
    /// exception.
    /// </summary>
    public async Task<IReadOnlyList<DebitoreDto>> SearchAsync(string? search, bool includeInactive, int limit, CancellationToken cancellationToken)
    {
        var results = new List<DebitoreDto>();

        try
        {
            var normalizedSearch = search?.Trim() ?? string.Empty;
            // Clamping keeps the row count between 1 and 100, so a limit of 0 fetches one row and
            // 500 fetches 100.
            var normalizedLimit = Math.Clamp(limit, 1, 100);
            await using var connection = _connectionFactory.Create();
            await connection.OpenAsync(cancellationToken);

            // When INCLUDI_INATTIVI is '1' the first condition is true for every row and the
            // ATTIVO filter has no effect; with '0' only active rows remain.
            var sql = new StringBuilder(
                "SELECT OID, DENOMINAZIONE, ATTIVO, VERSIONE FROM SOGGETTO WHERE (@INCLUDI_INATTIVI = '1' OR ATTIVO = '1') ");

            // An empty or whitespace-only search adds no name filter; otherwise CONTAINING matches
            // the trimmed text anywhere in DENOMINAZIONE, ignoring case.
            if (!string.IsNullOrEmpty(normalizedSearch))
            {
                sql.Append(" AND DENOMINAZIONE CONTAINING @RICERCA");
            }

            // The limit is written into the SQL text rather than bound, as an int already clamped;
            // ATTIVO DESC sorts '1' before '0'.
            sql.Append($" ORDER BY ATTIVO DESC, DENOMINAZIONE ROWS 1 TO {normalizedLimit}");

            await using var command = new FbCommand(sql.ToString(), connection);
            command.Parameters.AddWithValue("INCLUDI_INATTIVI", BoolToDb(includeInactive));
            // The parameter is added only when its clause was appended, so the two conditions must
            // stay in step.
            if (!string.IsNullOrEmpty(normalizedSearch))
            {
                command.Parameters.AddWithValue("RICERCA", normalizedSearch);
            }

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                results.Add(Read(reader));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new InvalidOperationException("An error occurred while searching for debitori.", ex);
        }

        return results;
    }

    /// <summary>
    /// Uses its own connection and no explicit transaction; returns null when no row has that OID.
    /// </summary>
    public async Task<DebitoreDto?> GetAsync(int oid, CancellationToken cancellationToken)
    {
        await using var connection = _connectionFactory.Create();
        await connection.OpenAsync(cancellationToken);
        return await GetAsync(connection, null, oid, cancellationToken);
    }

    public async Task<AnagraficaWriteResult<DebitoreDto>> CreateAsync(string denominazione, int oidUtente, CancellationToken cancellationToken)
    {
        oidUtente = _connectionFactory.ResolveAuditUserOid(oidUtente);
        var normalized = denominazione.Trim();
        await using var connection = _connectionFactory.Create();
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        // Excluded OID 0 lets every row count toward the duplicate check except one with OID 0.
        // Returning here disposes the transaction without committing it.
        if (await DuplicateExistsAsync(connection, transaction, normalized, 0, cancellationToken))
        {
            return AnagraficaWriteResult<DebitoreDto>.Duplicate();
        }

        // The new OID comes from the SQ_DEBITORE sequence, read inside the same transaction before
        // the insert.
        var oid = await GetNextOidAsync(connection, transaction, cancellationToken);
        var now = DateTime.UtcNow;

        await ExecuteAsync(
            connection,
            transaction,
            @"INSERT INTO SOGGETTO
    (OID, DENOMINAZIONE, ATTIVO, VERSIONE, CREATO_IL, CREATO_DA_UTENTE_OID)
VALUES
    (@OID, @DENOMINAZIONE, '1', 1, @CREATO_IL, @CREATO_DA)",
            cancellationToken,
            ("OID", oid),
            ("DENOMINAZIONE", normalized),
            ("CREATO_IL", now),
            ("CREATO_DA", oidUtente));

        await transaction.CommitAsync(cancellationToken);
        // The result is built from the inserted values, ATTIVO true and VERSIONE 1, rather than
        // read back.
        return AnagraficaWriteResult<DebitoreDto>.Succeeded(new DebitoreDto(oid, normalized, true, 1));
    }

    /// <summary>
    /// The caller's versione must match the stored VERSIONE, which the update then increments.
    /// </summary>
    public async Task<AnagraficaWriteResult<DebitoreDto>> UpdateAsync(
        int oid,
        string denominazione,
        int versione,
        int oidUtente,
        CancellationToken cancellationToken)
    {
        oidUtente = _connectionFactory.ResolveAuditUserOid(oidUtente);
        var normalized = denominazione.Trim();
        await using var connection = _connectionFactory.Create();
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        // Passing the row's own OID excludes it, so a name differing from the stored one only in
        // case or spacing is not a duplicate.
        if (await DuplicateExistsAsync(connection, transaction, normalized, oid, cancellationToken))
        {
            return AnagraficaWriteResult<DebitoreDto>.Duplicate();
        }

        var rows = await ExecuteAsync(
            connection,
            transaction,
            @"UPDATE SOGGETTO
SET DENOMINAZIONE = @DENOMINAZIONE,
    VERSIONE = VERSIONE + 1,
    AGGIORNATO_IL = @AGGIORNATO_IL,
    AGGIORNATO_DA_UTENTE_OID = @AGGIORNATO_DA
WHERE OID = @OID
  AND VERSIONE = @VERSIONE",
            cancellationToken,
            ("DENOMINAZIONE", normalized),
            ("AGGIORNATO_IL", DateTime.UtcNow),
            ("AGGIORNATO_DA", oidUtente),
            ("OID", oid),
            ("VERSIONE", versione));

        // Zero rows means the OID is unknown or VERSIONE moved on: a caller holding version 3
        // after another save raised it to 4 gets ConcurrencyConflict.
        if (rows == 0)
        {
            var exists = await ExistsAsync(connection, transaction, oid, cancellationToken);
            return exists ? AnagraficaWriteResult<DebitoreDto>.ConcurrencyConflict() : AnagraficaWriteResult<DebitoreDto>.NotFound();
        }

        // Re-reading inside the transaction returns the incremented VERSIONE the caller needs for
        // its next write.
        var updated = await GetAsync(connection, transaction, oid, cancellationToken)
            ?? throw new InvalidOperationException("Debitore aggiornato non trovato.");

        await transaction.CommitAsync(cancellationToken);
        return AnagraficaWriteResult<DebitoreDto>.Succeeded(updated);
    }

    /// <summary>
    /// Same versioned pattern as UpdateAsync, but only ATTIVO changes and no duplicate-name check
    /// runs.
    /// </summary>
    public async Task<AnagraficaWriteResult<DebitoreDto>> SetActiveAsync(int oid, bool active, int versione, int oidUtente, CancellationToken cancellationToken)
    {
        oidUtente = _connectionFactory.ResolveAuditUserOid(oidUtente);
        await using var connection = _connectionFactory.Create();
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        var rows = await ExecuteAsync(
            connection,
            transaction,
            @"UPDATE SOGGETTO
SET ATTIVO = @ATTIVO,
    VERSIONE = VERSIONE + 1,
    AGGIORNATO_IL = @AGGIORNATO_IL,
    AGGIORNATO_DA_UTENTE_OID = @AGGIORNATO_DA
WHERE OID = @OID
  AND VERSIONE = @VERSIONE",
            cancellationToken,
            ("ATTIVO", BoolToDb(active)),
            ("AGGIORNATO_IL", DateTime.UtcNow),
            ("AGGIORNATO_DA", oidUtente),
            ("OID", oid),
            ("VERSIONE", versione));

        if (rows == 0)
        {
            var exists = await ExistsAsync(connection, transaction, oid, cancellationToken);
            return exists ? AnagraficaWriteResult<DebitoreDto>.ConcurrencyConflict() : AnagraficaWriteResult<DebitoreDto>.NotFound();
        }

        var updated = await GetAsync(connection, transaction, oid, cancellationToken)
            ?? throw new InvalidOperationException("Debitore aggiornato non trovato.");

        await transaction.CommitAsync(cancellationToken);
        return AnagraficaWriteResult<DebitoreDto>.Succeeded(updated);
    }

    /// <summary>
    /// The public lookup passes no transaction; the write methods pass theirs so the read sees
    /// their uncommitted update.
    /// </summary>
    private static async Task<DebitoreDto?> GetAsync(FbConnection connection, System.Data.Common.DbTransaction? transaction, int oid, CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(
            @"SELECT OID, DENOMINAZIONE, ATTIVO, VERSIONE
FROM SOGGETTO
WHERE OID = @OID",
            connection);
        command.Transaction = transaction as FbTransaction;
        command.Parameters.AddWithValue("OID", oid);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? Read(reader) : null;
    }

    /// <summary>
    /// Compares trimmed, upper-cased names on both sides, so ' Acme ' and 'ACME' collide;
    /// excludedOid removes one row from the comparison.
    /// </summary>
    private static async Task<bool> DuplicateExistsAsync(
        FbConnection connection,
        System.Data.Common.DbTransaction transaction,
        string denominazione,
        int excludedOid,
        CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(
            @"SELECT COUNT(*)
FROM SOGGETTO
WHERE UPPER(TRIM(DENOMINAZIONE)) = UPPER(TRIM(@DENOMINAZIONE))
  AND OID <> @OID_ESCLUSO",
            connection);
        command.Transaction = transaction as FbTransaction;
        command.Parameters.AddWithValue("DENOMINAZIONE", denominazione);
        command.Parameters.AddWithValue("OID_ESCLUSO", excludedOid);
        var raw = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(raw) > 0;
    }

    /// <summary>
    /// Called only after an update touched no rows, to tell NotFound from ConcurrencyConflict.
    /// </summary>
    private static async Task<bool> ExistsAsync(FbConnection connection, System.Data.Common.DbTransaction transaction, int oid, CancellationToken cancellationToken)
    {
        await using var command = new FbCommand("SELECT COUNT(*) FROM SOGGETTO WHERE OID = @OID", connection);
        command.Transaction = transaction as FbTransaction;
        command.Parameters.AddWithValue("OID", oid);
        var raw = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(raw) > 0;
    }

    private static async Task<int> GetNextOidAsync(FbConnection connection, System.Data.Common.DbTransaction transaction, CancellationToken cancellationToken)
    {
        // RDB$DATABASE is Firebird's single-row system table, so the query yields exactly one
        // sequence value.
        await using var command = new FbCommand("SELECT NEXT VALUE FOR SQ_DEBITORE FROM RDB$DATABASE", connection);
        command.Transaction = transaction as FbTransaction;
        var raw = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(raw);
    }

    /// <summary>
    /// Returns the affected-row count, which the update methods compare to zero; null parameter
    /// values are sent as DBNull.Value.
    /// </summary>
    private static async Task<int> ExecuteAsync(
        FbConnection connection,
        System.Data.Common.DbTransaction transaction,
        string sql,
        CancellationToken cancellationToken,
        params (string Name, object? Value)[] parameters)
    {
        await using var command = new FbCommand(sql, connection);
        command.Transaction = transaction as FbTransaction;
        foreach (var parameter in parameters)
        {
            command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
        }

        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Column order must match the SELECT lists in SearchAsync and GetAsync: OID, DENOMINAZIONE,
    /// ATTIVO, VERSIONE; the name is trimmed on read.
    /// </summary>
    private static DebitoreDto Read(FbDataReader reader) =>
        new(reader.GetInt32(0), reader.GetString(1).Trim(), BoolFromDb(reader.GetString(2)), reader.GetInt32(3));

    private static string BoolToDb(bool value) => value ? "1" : "0";

    /// <summary>
    /// Any stored value other than '1', including '0', maps to false.
    /// </summary>
    private static bool BoolFromDb(string value) => value == "1";
}
