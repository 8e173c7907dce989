using FirebirdSql.Data.FirebirdClient;

namespace Pelnoro.Application;

/// <summary>
/// The rows a user has ticked in a grid, kept in SELEZIONE_GRIGLIA as (UTENTE_OID, TIPO_RIGA,
/// RIGA_OID). No call takes a transaction: each statement commits on its own.
/// </summary>
public static class SelezioneGriglia
{
    /// <summary>
    /// Adds the (OID, TIPO_RIGA) rows that selectSql returns, skipping those already selected.
    /// </summary>
    public static async Task AggiungiAsync(
        FbConnection connection,
        int utente,
        string selectSql,
        (string Nome, object Valore)[] parametri,
        CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(
            $"""
INSERT INTO SELEZIONE_GRIGLIA (UTENTE_OID, TIPO_RIGA, RIGA_OID)
SELECT CAST(@SEL_UTENTE AS INTEGER), R.TIPO_RIGA, R.OID
FROM ({selectSql}) R (OID, TIPO_RIGA)
WHERE NOT EXISTS (
    SELECT 1 FROM SELEZIONE_GRIGLIA G
    WHERE G.UTENTE_OID = @SEL_UTENTE AND G.TIPO_RIGA = R.TIPO_RIGA AND G.RIGA_OID = R.OID)
""",
            connection);
        command.Parameters.AddWithValue("SEL_UTENTE", utente);
        foreach (var (nome, valore) in parametri)
        {
            command.Parameters.AddWithValue(nome, valore);
        }

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public static async Task RimuoviAsync(
        FbConnection connection,
        int utente,
        string tipoRiga,
        int rigaOid,
        CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(
            "DELETE FROM SELEZIONE_GRIGLIA WHERE UTENTE_OID = @UTENTE AND TIPO_RIGA = @TIPO AND RIGA_OID = @OID",
            connection);
        command.Parameters.AddWithValue("UTENTE", utente);
        command.Parameters.AddWithValue("TIPO", tipoRiga);
        command.Parameters.AddWithValue("OID", rigaOid);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// With tuttiTipi every selected row of the user goes, whatever the grid; otherwise only the
    /// rows of the given types.
    /// </summary>
    public static async Task SvuotaAsync(
        FbConnection connection,
        int utente,
        bool tuttiTipi,
        CancellationToken cancellationToken,
        params string[] tipiRiga)
    {
        var parametri = new List<(string, object)> { ("UTENTE", utente) };
        var filtro = tuttiTipi ? string.Empty : " AND " + FiltroSql.In("TIPO_RIGA", "TIPO", tipiRiga, parametri);
        await using var command = new FbCommand("DELETE FROM SELEZIONE_GRIGLIA WHERE UTENTE_OID = @UTENTE" + filtro, connection);
        foreach (var (nome, valore) in parametri)
        {
            command.Parameters.AddWithValue(nome, valore);
        }

        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
