using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using Pelnoro.Application.Data;
using Pelnoro.Shared.Preferenze;

namespace Pelnoro.Application.Preferenze;

/// <summary>
/// One PREFERENZE_UTENTE row per user: the theme and the saved filters and sort of the pratiche
/// list. A user without a row reads the default theme; the first save creates the row.
/// </summary>
public sealed class PreferenzeUtenteRepository
{
    private readonly IFirebirdConnectionFactory _connectionFactory;

    public PreferenzeUtenteRepository(IFirebirdConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<PreferenzeUtenteDto> GetAsync(int utenteOid, CancellationToken cancellationToken)
    {
        await using var connection = _connectionFactory.Create();
        await connection.OpenAsync(cancellationToken);
        return await GetAsync(connection, null, utenteOid, cancellationToken);
    }

    public Task<PreferenzeUtenteDto> SaveAsync(int utenteOid, string codiceTema, CancellationToken cancellationToken) =>
        WriteAsync(
            utenteOid,
            "UPDATE PREFERENZE_UTENTE SET CODICE_TEMA = @CODICE_TEMA, AGGIORNATO_IL = @ORA WHERE UTENTE_OID = @UTENTE",
            """
            INSERT INTO PREFERENZE_UTENTE (UTENTE_OID, CODICE_TEMA, AGGIORNATO_IL)
            VALUES (@UTENTE, @CODICE_TEMA, @ORA)
            """,
            cancellationToken,
            ("CODICE_TEMA", codiceTema));

    public Task<PreferenzeUtenteDto> SavePracticesAsync(
        int utenteOid,
        string? filtriPratiche,
        string? ordinamentoPratiche,
        CancellationToken cancellationToken) =>
        WriteAsync(
            utenteOid,
            """
            UPDATE PREFERENZE_UTENTE
            SET FILTRI_PRATICHE = @FILTRI, ORDINAMENTO_PRATICHE = @ORDINAMENTO, AGGIORNATO_IL = @ORA
            WHERE UTENTE_OID = @UTENTE
            """,
            """
            INSERT INTO PREFERENZE_UTENTE (UTENTE_OID, CODICE_TEMA, FILTRI_PRATICHE, ORDINAMENTO_PRATICHE, AGGIORNATO_IL)
            VALUES (@UTENTE, @CODICE_TEMA, @FILTRI, @ORDINAMENTO, @ORA)
            """,
            cancellationToken,
            ("CODICE_TEMA", TemiPelnoro.BluIstituzionale),
            ("FILTRI", filtriPratiche),
            ("ORDINAMENTO", ordinamentoPratiche));

    /// <summary>
    /// Updates the user's row, or inserts it when there is none, then re-reads it in the same
    /// transaction.
    /// </summary>
    private async Task<PreferenzeUtenteDto> WriteAsync(
        int utenteOid,
        string updateSql,
        string insertSql,
        CancellationToken cancellationToken,
        params (string Name, object? Value)[] parameters)
    {
        await using var connection = _connectionFactory.Create();
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        if (await ExecuteAsync(connection, transaction, updateSql, utenteOid, parameters, cancellationToken) == 0)
        {
            await ExecuteAsync(connection, transaction, insertSql, utenteOid, parameters, cancellationToken);
        }

        var saved = await GetAsync(connection, transaction, utenteOid, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return saved;
    }

    private static async Task<PreferenzeUtenteDto> GetAsync(
        FbConnection connection,
        DbTransaction? transaction,
        int utenteOid,
        CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(
            """
            SELECT CODICE_TEMA, FILTRI_PRATICHE, ORDINAMENTO_PRATICHE
            FROM PREFERENZE_UTENTE
            WHERE UTENTE_OID = @UTENTE
            """,
            connection)
        {
            Transaction = transaction as FbTransaction
        };
        command.Parameters.AddWithValue("UTENTE", utenteOid);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return new PreferenzeUtenteDto(TemiPelnoro.BluIstituzionale);
        }

        return new PreferenzeUtenteDto(
            reader.GetString(0).Trim(),
            reader.IsDBNull(1) ? null : reader.GetString(1),
            reader.IsDBNull(2) ? null : reader.GetString(2));
    }

    private static async Task<int> ExecuteAsync(
        FbConnection connection,
        DbTransaction transaction,
        string sql,
        int utenteOid,
        (string Name, object? Value)[] parameters,
        CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(sql, connection)
        {
            Transaction = transaction as FbTransaction
        };
        command.Parameters.AddWithValue("UTENTE", utenteOid);
        command.Parameters.AddWithValue("ORA", DateTime.UtcNow);
        foreach (var parameter in parameters.Where(item => sql.Contains("@" + item.Name, StringComparison.Ordinal)))
        {
            command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
        }

        return await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
