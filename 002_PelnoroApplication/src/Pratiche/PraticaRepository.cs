/*
 * Turns PRATICA and RICORSO rows into list, detail, summary and lookup results, and writes
 * pratiche with optimistic version checks. Each public method opens its own Firebird connection.
 * SearchAsync, GetSummaryAsync and the selection of results share CercaAsync, which filters in SQL
 * over a union of both tables, asks PraticaService for each row's deadline and filters on deadline
 * state in memory. SearchAsync then sorts and pages in memory. Detail reads go through
 * DettagliAsync, which loads the files' subjects before the rows, and writes run in one
 * transaction that is committed only after the written row is re-read. TimelineColonne's order
 * binds the SELECT lists, LeggiTimeline and ParametriTimeline together.
 */
using FirebirdSql.Data.FirebirdClient;
using Pelnoro.Application.Data;
using Pelnoro.Application.Fascicoli;
using Pelnoro.Shared.Anagrafiche;
using Pelnoro.Shared.Fascicoli;
using Pelnoro.Shared.Preferenze;
using Pelnoro.Shared.Pratiche;

namespace Pelnoro.Application.Pratiche;

/// <summary>
/// Reads and writes pratiche (table PRATICA) and lists them together with the ricorsi (table
/// RICORSO). The next deadline and its state are not stored: they come from
/// PraticaService.GetNextDeadline on every read, so they follow the calendar.
/// </summary>
public sealed class PraticaRepository
{
    /// <summary>
    /// Serves as the literal procedure type given to every RICORSO row in the union queries and as
    /// the TIPO_RIGA key of selected ricorsi. It is pasted into the SQL between quotes, not bound
    /// as a parameter.
    /// </summary>
    private const string Ricorso = TipiProcedura.RicorsoDecretoIngiuntivo;

    /// <summary>
    /// In the order of the PraticaTimeline constructor; LeggiTimeline reads them by position.
    /// </summary>
    private static readonly string[] TimelineColonne =
    [
        "DATA_NOTIFICA_PRECETTO", "TERMINE_PAGAMENTO_PRECETTO", "DATA_PERENZIONE_PRECETTO", "DATA_PERENZIONE_PROROGATA",
        "DATA_INVIO_ISTANZA_492BIS", "DATA_RESTITUZIONE_VERB_492BIS", "GIORNI_SOSPENSIONE_492BIS", "TERMINE_SCELTA_BENI",
        "DATA_SCELTA_BENI_UNEP", "DATA_INVIO_ATTO_UNEP", "TERMINE_ART_497_CPC", "DATA_RESTITUZIONE_VERB_PIGN",
        "TERMINE_ISCRIZIONE_RUOLO", "DATA_ISCRIZIONE_RUOLO", "DATA_UDIENZA", "TERMINE_NOTIFICA_AVVISO",
        "DATA_NOTIFICA_AVVISO", "TERMINE_DEPOSITO_AVVISO", "DATA_DEPOSITO_AVVISO", "PROCEDURA_DEFINITA",
        "TIPO_PROCEDURA", "DATA_ISTANZA_PIGN_MOBILIARE"
    ];

    /// <summary>
    /// Prefixes every timeline column with the PR alias, e.g. "PR.DATA_NOTIFICA_PRECETTO,
    /// PR.TERMINE_PAGAMENTO_PRECETTO, …". In ElencoSelect PR is a left join, so for a ricorso all
    /// 22 come back null.
    /// </summary>
    private static readonly string TimelineSelect = string.Join(", ", TimelineColonne.Select(colonna => "PR." + colonna));

    /// <summary>
    /// Procedures of the file: its pratiche that are not deleted, plus its ricorso.
    /// </summary>
    private const string NumeroProcedure = """
(SELECT COUNT(*) FROM PRATICA X WHERE X.FASCICOLO_OID = F.OID AND X.ELIMINATA = '0')
+ (SELECT COUNT(*) FROM RICORSO X WHERE X.FASCICOLO_OID = F.OID)
""";

    private static readonly string DettaglioSelect = $"""
SELECT PR.OID, PR.FASCICOLO_OID, F.NUMERO_ARCHIVIO, F.POSIZIONE_OID, PO.DESCRIZIONE, PR.FASE_OID, FP.CODICE,
       FP.DESCRIZIONE, PR.ARCHIVIATA, PR.DATA_ARCHIVIAZIONE, PR.ELIMINATA, PR.DATA_ELIMINAZIONE, PR.VERSIONE,
       PR.VERSIONE_PIGNORAMENTO, PR.DICHIARAZIONI_TERZI, PR.NOTE, {NumeroProcedure}, {TimelineSelect}
FROM PRATICA PR
INNER JOIN FASCICOLO F ON F.OID = PR.FASCICOLO_OID
LEFT JOIN POSIZIONE PO ON PO.OID = F.POSIZIONE_OID
INNER JOIN FASE_PRATICA FP ON FP.OID = PR.FASE_OID
""";

    /// <summary>
    /// One row per pratica or ricorso (V), with the user's selection (G). A ricorso has no phase,
    /// archive or deletion state and no PRATICA row, so its timeline columns are null.
    /// </summary>
    private static readonly string ElencoSelect = $"""
SELECT V.OID, V.TIPO_PROCEDURA, F.NUMERO_ARCHIVIO, F.POSIZIONE_OID, PO.DESCRIZIONE, V.FASE_OID, FP.CODICE,
       FP.DESCRIZIONE, FP.ORDINE_AVANZAMENTO, V.ARCHIVIATA, V.ELIMINATA, V.VERSIONE,
       (SELECT LIST(S.DENOMINAZIONE, ', ') FROM FASCICOLO_SOGGETTO FS INNER JOIN SOGGETTO S ON S.OID = FS.SOGGETTO_OID
        WHERE FS.FASCICOLO_OID = F.OID AND FS.RUOLO = 'DEBITORE'),
       {NumeroProcedure}, G.RIGA_OID, PR.OID, {TimelineSelect}
FROM (SELECT OID, TIPO_PROCEDURA, FASCICOLO_OID, FASE_OID, ARCHIVIATA, ELIMINATA, VERSIONE FROM PRATICA
      UNION ALL
      SELECT OID, '{Ricorso}', FASCICOLO_OID, NULL, '0', '0', VERSIONE FROM RICORSO) V
INNER JOIN FASCICOLO F ON F.OID = V.FASCICOLO_OID
LEFT JOIN POSIZIONE PO ON PO.OID = F.POSIZIONE_OID
LEFT JOIN FASE_PRATICA FP ON FP.OID = V.FASE_OID
LEFT JOIN PRATICA PR ON PR.OID = V.OID AND V.TIPO_PROCEDURA <> '{Ricorso}'
LEFT JOIN SELEZIONE_GRIGLIA G ON G.UTENTE_OID = @UTENTE AND G.TIPO_RIGA = V.TIPO_PROCEDURA AND G.RIGA_OID = V.OID
""";

    /// <summary>
    /// Supplies connections and the audit user OID; each operation creates and disposes its own
    /// connection.
    /// </summary>
    private readonly IDomainFirebirdConnectionFactory _database;
    /// <summary>
    /// Used only to compute the next deadline from a timeline.
    /// </summary>
    private readonly PraticaService _praticaService;

    public PraticaRepository(IDomainFirebirdConnectionFactory database, PraticaService praticaService)
    {
        _database = database;
        _praticaService = praticaService;
    }

    /// <summary>
    /// Loads every matching row, sorts them all in memory and then cuts one page. A negative offset
    /// counts as 0 and a page size below 1 counts as 1. With 45 rows, offset 20 and size 20, it
    /// returns rows 20–39 and the more-rows flag is true because 45 &gt; 40. With offset 40 it
    /// returns 5 rows and false, since 45 is not above 60.
    /// </summary>
    public async Task<PratichePageDto> SearchAsync(PraticheSearchOptions options, int utenteOid, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        var righe = Ordina(await CercaAsync(connection, options, utenteOid, cancellationToken), options.Sort);
        var offset = Math.Max(0, options.Offset);
        var pagina = Math.Max(1, options.PageSize);
        return new PratichePageDto(
            righe.Skip(offset).Take(pagina).Select(riga => riga.Elemento).ToArray(),
            righe.Count > offset + pagina);
    }

    /// <summary>
    /// The selection key of a row is its procedure type (TIPO_RIGA) and its OID. "Deselect all"
    /// clears the rows of every procedure type and leaves the other grids alone.
    /// </summary>
    public async Task<bool> AggiornaSelezioneAsync(
        AggiornaSelezioneGrigliaRequest<PraticheSearchOptions> richiesta,
        int utenteOid,
        CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        switch (richiesta.Operazione)
        {
            // The selection key is the type and the OID together, so both are required. A request
            // missing either falls through to the default branch and returns false.
            case OperazioneSelezioneGriglia.ImpostaRiga when richiesta.Oid > 0 && !string.IsNullOrEmpty(richiesta.TipoProcedura):
                if (richiesta.Selezionata)
                {
                    await AggiungiSelezioneAsync(connection, utenteOid, richiesta.TipoProcedura, [richiesta.Oid], cancellationToken);
                }
                else
                {
                    await SelezioneGriglia.RimuoviAsync(connection, utenteOid, richiesta.TipoProcedura, richiesta.Oid, cancellationToken);
                }

                return true;
            case OperazioneSelezioneGriglia.SelezionaRisultati when richiesta.Filtri is not null:
                // When the filters already show only the selected rows there is nothing new to
                // add, so the request succeeds without touching the selection. A null Filtri falls
                // to the default branch instead.
                if (!richiesta.Filtri.SoloSelezionate)
                {
                    var righe = await CercaAsync(connection, richiesta.Filtri, utenteOid, cancellationToken);
                    // Rows are grouped by procedure type because AggiungiSelezioneAsync takes one
                    // type per call; 3 pignoramenti and 2 ricorsi give two calls.
                    foreach (var tipo in righe.GroupBy(riga => riga.Elemento.TipoProcedura))
                    {
                        await AggiungiSelezioneAsync(connection, utenteOid, tipo.Key, tipo.Select(riga => riga.Elemento.Oid), cancellationToken);
                    }
                }

                return true;
            case OperazioneSelezioneGriglia.DeselezionaTutto:
                await SelezioneGriglia.SvuotaAsync(connection, utenteOid, false, cancellationToken,
                    TipiProcedura.PignoramentoPressoTerzi, TipiProcedura.PignoramentoMobiliare, Ricorso, TipiProcedura.Opposizione);
                return true;
            // False covers unknown operations and the guarded cases whose conditions failed.
            default:
                return false;
        }
    }

    /// <summary>
    /// Counters over the procedures of one type (all types when empty): active, active with the
    /// next deadline within 7 days (today included), active and overdue, archived.
    /// </summary>
    public async Task<PraticheRiepilogoDto> GetSummaryAsync(string tipoProcedura, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // Reuses the search with only the type and the active and archived states, so deleted
        // procedures are never counted. The user OID 0 only feeds the selection join, which no
        // filter here uses.
        var righe = (await CercaAsync(
                connection,
                new PraticheSearchOptions { TipoProcedura = tipoProcedura, Stati = "ATTIVA,ARCHIVIATA" },
                0,
                cancellationToken))
            .Select(riga => riga.Elemento)
            .ToArray();
        // CercaAsync returned only active or archived rows, so archived is the remainder: 10 rows
        // with 3 archived give 7 active and 3 archived. The deadline counters consider active rows
        // only.
        var attive = righe.Where(riga => !riga.Archiviata).ToArray();
        return new PraticheRiepilogoDto(
            attive.Length,
            attive.Count(riga => riga.StatoScadenza is StatoScadenzaPratica.Oggi or StatoScadenzaPratica.Imminente),
            attive.Count(riga => riga.StatoScadenza == StatoScadenzaPratica.Scaduta),
            righe.Length - attive.Length);
    }

    /// <summary>
    /// Phases of one procedure type (those of both seizure types included); every phase when the
    /// type is empty.
    /// </summary>
    public Task<IReadOnlyList<FasePraticaDto>> GetPhasesAsync(string tipoProcedura, CancellationToken cancellationToken) =>
        FasiAsync(
            string.IsNullOrWhiteSpace(tipoProcedura) ? string.Empty : "WHERE TIPO_PROCEDURA IS NULL OR TIPO_PROCEDURA = @VALORE",
            tipoProcedura,
            cancellationToken);

    /// <summary>
    /// Null gives every phase; true only the closing phase, false the others.
    /// </summary>
    public Task<IReadOnlyList<FasePraticaDto>> GetPhasesAsync(bool? proceduraDefinita, CancellationToken cancellationToken) =>
        FasiAsync(
            proceduraDefinita is null ? string.Empty : "WHERE PROCEDURA_DEFINITA = @VALORE",
            proceduraDefinita is true ? "1" : "0",
            cancellationToken);

    /// <summary>
    /// Positions whose files hold at least one procedure of the type (any type when empty).
    /// </summary>
    public async Task<IReadOnlyList<PosizioneDto>> GetPositionsAsync(string tipoProcedura, CancellationToken cancellationToken)
    {
        // The type test and its parameter are added together; with an empty type the command gets
        // no parameters at all.
        var tipo = string.IsNullOrWhiteSpace(tipoProcedura) ? string.Empty : " AND V.TIPO_PROCEDURA = @TIPO";
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = Comando(connection, null, $"""
SELECT P.OID, P.DESCRIZIONE, P.ATTIVO, P.VERSIONE FROM POSIZIONE P
WHERE EXISTS (
    SELECT 1 FROM FASCICOLO F
    INNER JOIN (SELECT FASCICOLO_OID, TIPO_PROCEDURA FROM PRATICA
                UNION ALL SELECT FASCICOLO_OID, '{Ricorso}' FROM RICORSO) V ON V.FASCICOLO_OID = F.OID
    WHERE F.POSIZIONE_OID = P.OID{tipo})
ORDER BY P.DESCRIZIONE, P.OID
""", tipo.Length == 0 ? [] : [("TIPO", tipoProcedura)]);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var posizioni = new List<PosizioneDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // ATTIVO is stored as '1' or '0'; the description is trimmed of surrounding spaces.
            posizioni.Add(new PosizioneDto(reader.GetInt32(0), reader.GetString(1).Trim(), reader.GetString(2) == "1", reader.GetInt32(3)));
        }

        return posizioni;
    }

    public async Task<PraticaDettaglioDto?> GetAsync(int oid, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // Null when no pratica has that OID, and also when its phase row is missing because of the
        // inner join. A ricorso OID is never found here, since only PRATICA is read.
        return (await DettagliAsync(connection, null, "WHERE PR.OID = @OID", oid, cancellationToken)).FirstOrDefault();
    }

    /// <summary>
    /// Active pratiche (neither archived nor deleted) with their subjects and next deadline.
    /// </summary>
    public async Task<IReadOnlyList<PraticaDettaglioDto>> GetActiveForExcelExportAsync(CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        return await DettagliAsync(connection, null, "WHERE PR.ARCHIVIATA = '0' AND PR.ELIMINATA = '0'", 0, cancellationToken);
    }

    /// <summary>
    /// Creates the pratica on the given file, or first creates the file from NuovoFascicolo
    /// through FascicoloDataWriter when the request carries no FascicoloOid. All in one
    /// transaction.
    /// </summary>
    public async Task<PraticaWriteResult> CreateAsync(
        SalvaPraticaRequest request,
        PraticaCalculationResult calcolo,
        int utenteOid,
        CancellationToken cancellationToken)
    {
        // Resolved once and used both for the new file, if any, and for CREATO_DA_UTENTE_OID of
        // the pratica.
        var utente = _database.ResolveAuditUserOid(utenteOid);
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        var fascicoloOid = request.FascicoloOid;
        // An OID of zero or less means the pratica goes on a new file described by NuovoFascicolo.
        if (fascicoloOid <= 0)
        {
            if (request.NuovoFascicolo is null)
            {
                return PraticaWriteResult.InvalidReference();
            }

            var creazione = await FascicoloDataWriter.CreateAsync(connection, transaction, request.NuovoFascicolo, utente, cancellationToken);
            // Each creation failure maps onto a pratica result and returns without committing the
            // transaction. Every other status continues with the new file's OID.
            switch (creazione.Status)
            {
                case FascicoloCreationStatus.DuplicateNumeroArchivio: return PraticaWriteResult.Duplicate();
                case FascicoloCreationStatus.DuplicateAffido: return PraticaWriteResult.DuplicateAffido();
                case FascicoloCreationStatus.InvalidReference: return PraticaWriteResult.InvalidReference();
            }

            fascicoloOid = creazione.FascicoloOid;
        }
        else if (!await FascicoloDataWriter.ExistingFascicoloValidAsync(connection, transaction, fascicoloOid, cancellationToken))
        {
            // A file OID that fails the writer's check ends the call before any write.
            return PraticaWriteResult.InvalidReference();
        }

        // The phase comes from the calculation result's code, not from the request. A code with no
        // FASE_PRATICA row stops the creation before the transaction is committed.
        if (await FaseOidAsync(connection, transaction, calcolo.PhaseCode, cancellationToken) is not { } faseOid)
        {
            return PraticaWriteResult.InvalidReference();
        }

        // The OID is drawn from SQ_PRATICA before the insert so it can be written explicitly and
        // used for the re-read. RDB$DATABASE is Firebird's one-row system table, so the select
        // yields exactly one value.
        await using var sequenza = Comando(connection, transaction, "SELECT NEXT VALUE FOR SQ_PRATICA FROM RDB$DATABASE");
        var oid = Convert.ToInt32(await sequenza.ExecuteScalarAsync(cancellationToken));
        // There are 22 timeline columns plus 7 others. Each parameter is named after its column,
        // so the VALUES list runs @DATA_NOTIFICA_PRECETTO … @CREATO_DA_UTENTE_OID and the tuples
        // below must cover every name. TIPO_PROCEDURA is among the timeline columns, and this is
        // the only place in the class where the type is written.
        var colonne = TimelineColonne.Concat(["OID", "FASCICOLO_OID", "FASE_OID", "DICHIARAZIONI_TERZI", "NOTE", "CREATO_IL", "CREATO_DA_UTENTE_OID"]).ToArray();
        await using var inserisci = Comando(connection, transaction,
            $"INSERT INTO PRATICA ({string.Join(", ", colonne)}) VALUES ({string.Join(", ", colonne.Select(colonna => "@" + colonna))})",
            [.. ParametriTimeline(calcolo.Timeline), .. ParametriTesto(request),
                ("OID", oid), ("FASCICOLO_OID", fascicoloOid), ("FASE_OID", faseOid),
                ("CREATO_IL", DateTime.UtcNow), ("CREATO_DA_UTENTE_OID", utente)]);
        await inserisci.ExecuteNonQueryAsync(cancellationToken);
        // Re-reads the row and commits, so the insert is kept only if that re-read succeeds.
        return await RiletturaAsync(connection, transaction, oid, cancellationToken);
    }

    /// <summary>
    /// Stores the dates, computed terms, phase and texts. Both versions must match; both grow by
    /// one. The file and the procedure type are not changed.
    /// </summary>
    public async Task<PraticaWriteResult> UpdateAsync(
        int oid,
        SalvaPraticaRequest request,
        PraticaCalculationResult calcolo,
        int utenteOid,
        CancellationToken cancellationToken)
    {
        var utente = _database.ResolveAuditUserOid(utenteOid);
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        // Looked up before the update, so an unknown phase code returns InvalidReference without
        // changing anything.
        if (await FaseOidAsync(connection, transaction, calcolo.PhaseCode, cancellationToken) is not { } faseOid)
        {
            return PraticaWriteResult.InvalidReference();
        }

        // TIPO_PROCEDURA is dropped from both the SET list and the parameters. That leaves 21
        // timeline columns plus the phase and the two texts, and FASCICOLO_OID is never set.
        var colonne = TimelineColonne.Where(colonna => colonna != "TIPO_PROCEDURA").Concat(["FASE_OID", "DICHIARAZIONI_TERZI", "NOTE"]);
        // ImpostaStatoAsync bumps only VERSIONE, so archiving also makes an open edit stale. A
        // form loaded at VERSIONE 4 and VERSIONE_PIGNORAMENTO 2 becomes 5/2 after archiving, and
        // saving it with 4/2 matches no row, which gives ConcurrencyConflict.
        await using var aggiorna = Comando(connection, transaction, $"""
UPDATE PRATICA
SET {string.Join(", ", colonne.Select(colonna => $"{colonna} = @{colonna}"))},
    VERSIONE = VERSIONE + 1, VERSIONE_PIGNORAMENTO = VERSIONE_PIGNORAMENTO + 1,
    AGGIORNATO_IL = @AGGIORNATO_IL, AGGIORNATO_DA_UTENTE_OID = @UTENTE
WHERE OID = @OID AND VERSIONE = @VERSIONE AND VERSIONE_PIGNORAMENTO = @VERSIONE_PIGNORAMENTO
""",
            [.. ParametriTimeline(calcolo.Timeline).Where(parametro => parametro.Nome != "TIPO_PROCEDURA"), .. ParametriTesto(request),
                ("FASE_OID", faseOid), ("AGGIORNATO_IL", DateTime.UtcNow), ("UTENTE", utente), ("OID", oid),
                ("VERSIONE", request.Versione), ("VERSIONE_PIGNORAMENTO", request.VersionePignoramento)]);
        return await DopoScritturaAsync(connection, transaction, oid, await aggiorna.ExecuteNonQueryAsync(cancellationToken), cancellationToken);
    }

    public Task<PraticaWriteResult> SetArchivedAsync(int oid, bool archiviata, int versione, int utenteOid, CancellationToken cancellationToken) =>
        ImpostaStatoAsync(oid, "ARCHIVIATA", "DATA_ARCHIVIAZIONE", archiviata, versione, utenteOid, cancellationToken);

    public Task<PraticaWriteResult> SetDeletedAsync(int oid, bool eliminata, int versione, int utenteOid, CancellationToken cancellationToken) =>
        ImpostaStatoAsync(oid, "ELIMINATA", "DATA_ELIMINAZIONE", eliminata, versione, utenteOid, cancellationToken);

    /// <summary>
    /// Sets a flag and its time stamp (cleared when the flag goes back to '0') with the version
    /// check on VERSIONE.
    /// </summary>
    private async Task<PraticaWriteResult> ImpostaStatoAsync(
        int oid, string flag, string data, bool valore, int versione, int utenteOid, CancellationToken cancellationToken)
    {
        // One timestamp serves both the flag's date column and AGGIORNATO_IL, so the two are equal
        // when the flag is set.
        var utente = _database.ResolveAuditUserOid(utenteOid);
        var ora = DateTime.UtcNow;
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        // flag and data are column names spliced into the SQL; the two wrappers pass only fixed
        // names. Only VERSIONE is checked and incremented, so archiving at VERSIONE 5 leaves 6 and
        // the seizure counter unchanged. Setting the flag to false stores '0' and a null date.
        await using var aggiorna = Comando(connection, transaction, $"""
UPDATE PRATICA
SET {flag} = @VALORE, {data} = @DATA, VERSIONE = VERSIONE + 1, AGGIORNATO_IL = @ORA, AGGIORNATO_DA_UTENTE_OID = @UTENTE
WHERE OID = @OID AND VERSIONE = @VERSIONE
""",
            ("VALORE", valore ? "1" : "0"), ("DATA", valore ? ora : null), ("ORA", ora), ("UTENTE", utente),
            ("OID", oid), ("VERSIONE", versione));
        return await DopoScritturaAsync(connection, transaction, oid, await aggiorna.ExecuteNonQueryAsync(cancellationToken), cancellationToken);
    }

    /// <summary>
    /// One updated row commits and returns the re-read pratica; none tells a stale version from a
    /// missing row.
    /// </summary>
    private async Task<PraticaWriteResult> DopoScritturaAsync(
        FbConnection connection, FbTransaction transaction, int oid, int righe, CancellationToken cancellationToken)
    {
        // OID is the key, so a matching update touches exactly one row. Any other count is treated
        // as a failed version check or a missing row.
        if (righe == 1)
        {
            return await RiletturaAsync(connection, transaction, oid, cancellationToken);
        }

        // The transaction is left uncommitted here, since no row changed. A pratica at VERSIONE 7
        // updated with 6 counts 1 and gives ConcurrencyConflict; an unknown OID counts 0 and gives
        // NotFound.
        await using var esiste = Comando(connection, transaction, "SELECT COUNT(*) FROM PRATICA WHERE OID = @OID", ("OID", oid));
        return Convert.ToInt32(await esiste.ExecuteScalarAsync(cancellationToken)) > 0
            ? PraticaWriteResult.ConcurrencyConflict()
            : PraticaWriteResult.NotFound();
    }

    private async Task<PraticaWriteResult> RiletturaAsync(
        FbConnection connection, FbTransaction transaction, int oid, CancellationToken cancellationToken)
    {
        // The read runs inside the open transaction, so the uncommitted write is visible. It also
        // runs before the commit, so a failing read leaves the write uncommitted. Single throws
        // unless exactly one row comes back.
        var pratica = (await DettagliAsync(connection, transaction, "WHERE PR.OID = @OID", oid, cancellationToken)).Single();
        await transaction.CommitAsync(cancellationToken);
        return PraticaWriteResult.Succeeded(pratica);
    }

    /// <summary>
    /// Rows matching every filter except the deadline state, which is tested after the next
    /// deadline is worked out. "Only selected" keeps the procedure type and drops the other
    /// filters.
    /// </summary>
    private async Task<List<Riga>> CercaAsync(
        FbConnection connection, PraticheSearchOptions options, int utente, CancellationToken cancellationToken)
    {
        var condizioni = new List<string>();
        // UTENTE is always bound, even without the selected-only filter, because ElencoSelect
        // joins SELEZIONE_GRIGLIA on @UTENTE.
        var parametri = new List<(string, object)> { ("UTENTE", utente) };
        if (!string.IsNullOrWhiteSpace(options.TipoProcedura))
        {
            condizioni.Add("V.TIPO_PROCEDURA = @TIPO");
            parametri.Add(("TIPO", options.TipoProcedura));
        }

        // Selected rows of the requested type are returned whatever their state, search text,
        // debtor, position, phase or deadline.
        if (options.SoloSelezionate)
        {
            condizioni.Add("G.RIGA_OID IS NOT NULL");
        }
        else
        {
            // Stati is a comma list matched case-insensitively: " attiva, Eliminata ,x" gives the
            // active and deleted conditions joined by OR, and x is ignored. When nothing valid
            // remains, 1 = 0 returns no rows rather than all of them.
            var stati = (options.Stati ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var condizioniStato = stati.Select(stato => stato.ToUpperInvariant() switch
            {
                "ATTIVA" => "(V.ELIMINATA = '0' AND V.ARCHIVIATA = '0')",
                "ARCHIVIATA" => "(V.ELIMINATA = '0' AND V.ARCHIVIATA = '1')",
                "ELIMINATA" => "V.ELIMINATA = '1'",
                _ => null
            }).OfType<string>().ToArray();
            condizioni.Add(condizioniStato.Length == 0 ? "1 = 0" : "(" + string.Join(" OR ", condizioniStato) + ")");

            var cerca = options.Search?.Trim();
            if (!string.IsNullOrEmpty(cerca))
            {
                condizioni.Add("""
(F.NUMERO_ARCHIVIO CONTAINING CAST(@CERCA AS VARCHAR(250)) OR PO.DESCRIZIONE CONTAINING CAST(@CERCA AS VARCHAR(250))
 OR EXISTS (SELECT 1 FROM FASCICOLO_SOGGETTO FS INNER JOIN SOGGETTO S ON S.OID = FS.SOGGETTO_OID
            WHERE FS.FASCICOLO_OID = F.OID AND S.DENOMINAZIONE CONTAINING CAST(@CERCA AS VARCHAR(250))))
""");
                // The text is cut to 250 characters to fit the VARCHAR(250) casts. CONTAINING is
                // Firebird's case-insensitive substring test, applied here to the archive number,
                // the position and any subject name of the file.
                parametri.Add(("CERCA", cerca[..Math.Min(250, cerca.Length)]));
            }

            // Only files that have at least one of these OIDs in the DEBITORE role pass. Their
            // parameters are named DEB0, DEB1, and so on.
            var debitori = FiltriGriglia.LeggiOid(options.DebitoriOid, options.DebitoreOid);
            if (debitori.Length > 0)
            {
                condizioni.Add("EXISTS (SELECT 1 FROM FASCICOLO_SOGGETTO FS WHERE FS.FASCICOLO_OID = F.OID AND FS.RUOLO = 'DEBITORE' AND "
                    + FiltroSql.In("FS.SOGGETTO_OID", "DEB", debitori, parametri) + ")");
            }

            // -1 is "Da assegnare": a file without a position.
            var posizioni = FiltriGriglia.LeggiOid(options.PosizioniOid, options.PosizioneOid, ammettiDaAssegnare: true);
            if (posizioni.Length > 0)
            {
                // [5, -1] gives "(F.POSIZIONE_OID IN (@POS0) OR F.POSIZIONE_OID IS NULL)". [-1]
                // alone gives "(1 = 0 OR F.POSIZIONE_OID IS NULL)", which keeps only files without
                // a position. [5] gives the IN alone.
                var condizione = FiltroSql.In("F.POSIZIONE_OID", "POS", posizioni.Where(oid => oid > 0), parametri);
                condizioni.Add(posizioni.Contains(-1) ? $"({condizione} OR F.POSIZIONE_OID IS NULL)" : condizione);
            }

            var fasi = FiltriGriglia.LeggiOid(options.FasiOid, options.FaseOid);
            if (fasi.Length > 0)
            {
                // A ricorso has a null FASE_OID, so any phase filter leaves ricorsi out.
                condizioni.Add(FiltroSql.In("V.FASE_OID", "FASE", fasi, parametri));
            }
        }

        // Conditions are joined with AND. Each filter binds parameters under its own name or
        // prefix (TIPO, CERCA, DEB, POS, FASE), so their names do not clash.
        await using var command = Comando(connection, null,
            ElencoSelect + (condizioni.Count == 0 ? string.Empty : "\nWHERE " + string.Join("\nAND ", condizioni)),
            [.. parametri]);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var righe = new List<Riga>();
        // The deadline filter is ignored in selected-only mode, like the SQL filters above.
        var filtroScadenza = options.SoloSelezionate ? null : options.StatoScadenza;
        while (await reader.ReadAsync(cancellationToken))
        {
            // A ricorso (no PRATICA row) has no deadline.
            var scadenza = reader.IsDBNull(15) ? PraticaDeadline.None : _praticaService.GetNextDeadline(LeggiTimeline(reader, 16));
            // EntroSetteGiorni is not a status of its own: it matches Oggi or Imminente, while any
            // other value must equal the computed status. Rows failing the test are dropped here,
            // after the SQL, so they never reach paging or counters.
            if (!string.IsNullOrWhiteSpace(filtroScadenza) && !(filtroScadenza == StatoScadenzaPratica.EntroSetteGiorni
                    ? scadenza.Status is StatoScadenzaPratica.Oggi or StatoScadenzaPratica.Imminente
                    : scadenza.Status == filtroScadenza))
            {
                continue;
            }

            // Positions follow ElencoSelect. Column 12 is the debtor name list, and 13 is the
            // procedure count, converted because it is a sum of counts. Column 8 is the phase
            // order, kept beside the DTO for sorting. A ricorso's null position, phase and order
            // become 0, and its null texts become empty strings.
            righe.Add(new Riga(
                new PraticaElencoDto(
                    reader.GetInt32(0),
                    Testo(reader, 2),
                    Testo(reader, 12),
                    reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                    Testo(reader, 4),
                    reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                    Testo(reader, 6),
                    Testo(reader, 7),
                    reader.GetString(9) == "1",
                    reader.GetString(10) == "1",
                    scadenza.Date,
                    scadenza.Description,
                    scadenza.Status,
                    reader.GetInt32(11),
                    reader.GetString(1).Trim(),
                    Convert.ToInt32(reader.GetValue(13)))
                {
                    // Column 14 is the selection row's OID, null when this user has not selected
                    // the row.
                    Selezionata = !reader.IsDBNull(14)
                },
                reader.IsDBNull(8) ? 0 : reader.GetInt32(8)));
        }

        return righe;
    }

    /// <summary>
    /// Multi-column sort from the grid's serialized ordering (field names of the Pratiche page),
    /// then type and OID so pages are stable.
    /// </summary>
    private static List<Riga> Ordina(List<Riga> righe, string? sort)
    {
        // Criteria come from the sort string restored into a GridOrdering built with Debtor; each
        // criterion adds one key in order.
        var ordinamento = new GridOrdering<CampoOrdinamento>(CampoOrdinamento.Debtor);
        ordinamento.Restore(sort);
        var testo = StringComparer.CurrentCultureIgnoreCase;
        // A constant key turns the list into an IOrderedEnumerable, so every criterion, the first
        // one included, can be added with ThenBy.
        IOrderedEnumerable<Riga> ordinate = righe.OrderBy(_ => 0);
        foreach (var criterio in ordinamento.Criteria)
        {
            var discendente = criterio.Direction == GridSortDirection.Descending;
            // Texts compare in the current culture ignoring case, and phases sort by
            // ORDINE_AVANZAMENTO rather than by name. A missing deadline counts as
            // DateOnly.MaxValue, so it sorts last ascending and first descending.
            ordinate = criterio.Field switch
            {
                CampoOrdinamento.Type => Per(ordinate, riga => riga.Elemento.TipoProcedura, testo, discendente),
                CampoOrdinamento.Practice => Per(ordinate, riga => riga.Elemento.NumeroArchivio, testo, discendente),
                CampoOrdinamento.FascicoloCount => Per(ordinate, riga => riga.Elemento.NumeroPraticheFascicolo, Comparer<int>.Default, discendente),
                CampoOrdinamento.Position => Per(ordinate, riga => riga.Elemento.Posizione, testo, discendente),
                CampoOrdinamento.Phase => Per(ordinate, riga => riga.OrdineFase, Comparer<int>.Default, discendente),
                CampoOrdinamento.Deadline => Per(ordinate, riga => riga.Elemento.ProssimaScadenza ?? DateOnly.MaxValue, Comparer<DateOnly>.Default, discendente),
                _ => Per(ordinate, riga => riga.Elemento.Debitore, testo, discendente)
            };
        }

        // Type (ordinal) and OID break every remaining tie. This makes the order total, so Skip
        // and Take over the same data neither repeat nor skip rows.
        return ordinate.ThenBy(riga => riga.Elemento.TipoProcedura, StringComparer.Ordinal).ThenBy(riga => riga.Elemento.Oid).ToList();
    }

    /// <summary>
    /// Appends one key, ascending or descending, to an existing ordering.
    /// </summary>
    private static IOrderedEnumerable<Riga> Per<TChiave>(
        IOrderedEnumerable<Riga> righe, Func<Riga, TChiave> chiave, IComparer<TChiave> confronto, bool discendente) =>
        discendente ? righe.ThenByDescending(chiave, confronto) : righe.ThenBy(chiave, confronto);

    /// <summary>
    /// Adds the rows of one procedure type to the selection, a few hundred OIDs per statement.
    /// </summary>
    private static async Task AggiungiSelezioneAsync(
        FbConnection connection, int utente, string tipo, IEnumerable<int> oids, CancellationToken cancellationToken)
    {
        // Each statement takes at most 500 OIDs: 1,200 OIDs give three statements of 500, 500 and
        // 200, each also binding TIPO.
        foreach (var blocco in oids.Chunk(500))
        {
            var parametri = new List<(string, object)> { ("TIPO", tipo) };
            var filtro = FiltroSql.In("V.OID", "OID", blocco, parametri);
            // The query yields only OIDs that exist in PRATICA or RICORSO under the given type, so
            // OIDs of another type or no longer present produce no rows.
            await SelezioneGriglia.AggiungiAsync(connection, utente, $"""
SELECT V.OID, V.TIPO_PROCEDURA
FROM (SELECT OID, TIPO_PROCEDURA FROM PRATICA UNION ALL SELECT OID, '{Ricorso}' FROM RICORSO) V
WHERE V.TIPO_PROCEDURA = @TIPO AND {filtro}
""", [.. parametri], cancellationToken);
        }
    }

    private async Task<IReadOnlyList<PraticaDettaglioDto>> DettagliAsync(
        FbConnection connection, FbTransaction? transaction, string where, int oid, CancellationToken cancellationToken)
    {
        // Fetched with the same where and OID before the rows, then looked up for each row by file
        // OID and role.
        var soggetti = await SoggettiAsync(connection, transaction, where, oid, cancellationToken);
        await using var command = Comando(connection, transaction, DettaglioSelect + "\n" + where + "\nORDER BY PR.OID", ("OID", oid));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var pratiche = new List<PraticaDettaglioDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // Here the timeline starts at reader position 17, after the procedure count, against
            // 16 in the list query.
            var t = LeggiTimeline(reader, 17);
            var scadenza = _praticaService.GetNextDeadline(t);
            var fascicolo = reader.GetInt32(1);
            // A file with no subject in a role leaves the lookup null, which becomes an empty list
            // below.
            soggetti.TryGetValue((fascicolo, "DEBITORE"), out var debitori);
            soggetti.TryGetValue((fascicolo, "CREDITORE"), out var creditori);
            pratiche.Add(new PraticaDettaglioDto
            {
                Oid = reader.GetInt32(0),
                FascicoloOid = fascicolo,
                NumeroArchivio = Testo(reader, 2),
                PosizioneOid = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                Posizione = Testo(reader, 4),
                FaseOid = reader.GetInt32(5),
                CodiceFase = Testo(reader, 6),
                Fase = Testo(reader, 7),
                Archiviata = reader.GetString(8) == "1",
                DataArchiviazione = reader.IsDBNull(9) ? null : reader.GetDateTime(9),
                Eliminata = reader.GetString(10) == "1",
                DataEliminazione = reader.IsDBNull(11) ? null : reader.GetDateTime(11),
                Versione = reader.GetInt32(12),
                VersionePignoramento = reader.GetInt32(13),
                DichiarazioniTerzi = reader.IsDBNull(14) ? null : reader.GetString(14),
                Note = reader.IsDBNull(15) ? null : reader.GetString(15),
                NumeroPraticheFascicolo = Convert.ToInt32(reader.GetValue(16)),
                Debitori = debitori ?? [],
                Creditori = creditori ?? [],
                TipoProcedura = t.TipoProcedura,
                ProceduraDefinita = t.ProceduraDefinita,
                DataNotificaPrecetto = t.DataNotificaPrecetto,
                TerminePagamentoPrecetto = t.TerminePagamentoPrecetto,
                DataPerenzionePrecetto = t.DataPerenzionePrecetto,
                DataPerenzioneProrogata = t.DataPerenzioneProrogata,
                DataInvioIstanza492Bis = t.DataInvioIstanza492Bis,
                DataRestituzioneVerbale492Bis = t.DataRestituzioneVerbale492Bis,
                GiorniSospensionePrecetto492Bis = t.GiorniSospensionePrecetto492Bis,
                TermineComunicazioneSceltaBeni = t.TermineComunicazioneSceltaBeni,
                DataComunicazioneSceltaBeniUnep = t.DataComunicazioneSceltaBeniUnep,
                DataInvioAttoPignoramentoUnep = t.DataInvioAttoPignoramentoUnep,
                DataInvioIstanzaPignoramentoMobiliare = t.DataInvioIstanzaPignoramentoMobiliare,
                TermineArt497Cpc = t.TermineArt497Cpc,
                DataRestituzioneVerbalePignoramento = t.DataRestituzioneVerbalePignoramento,
                TermineIscrizioneRuolo = t.TermineIscrizioneRuolo,
                DataIscrizioneRuolo = t.DataIscrizioneRuolo,
                DataUdienza = t.DataUdienza,
                TermineNotificaAvvisoDecreto = t.TermineNotificaAvvisoDecreto,
                DataNotificaAvvisoDecretoUdienza = t.DataNotificaAvvisoDecretoUdienza,
                TermineDepositoAvvisoDecreto = t.TermineDepositoAvvisoDecreto,
                DataDepositoAvvisoDecretoNotificato = t.DataDepositoAvvisoDecretoNotificato,
                ProssimaScadenza = scadenza.Date,
                DescrizioneProssimaScadenza = scadenza.Description,
                StatoScadenza = scadenza.Status
            });
        }

        return pratiche;
    }

    /// <summary>
    /// Debtors and creditors of the files of the pratiche that the same where clause (on PR) and
    /// OID select, by (file, role), in name order.
    /// </summary>
    private static async Task<Dictionary<(int, string), List<SoggettoProceduraDto>>> SoggettiAsync(
        FbConnection connection, FbTransaction? transaction, string where, int oid, CancellationToken cancellationToken)
    {
        // The caller's where is pasted inside a derived table over PRATICA PR, so it may refer
        // only to PR and @OID. DISTINCT lists each file once even when several of its pratiche
        // match, as in the export.
        await using var command = Comando(connection, transaction, $"""
SELECT FS.FASCICOLO_OID, FS.RUOLO, S.OID, S.DENOMINAZIONE
FROM (SELECT DISTINCT PR.FASCICOLO_OID FROM PRATICA PR
      {where}) P
INNER JOIN FASCICOLO_SOGGETTO FS ON FS.FASCICOLO_OID = P.FASCICOLO_OID
INNER JOIN SOGGETTO S ON S.OID = FS.SOGGETTO_OID
ORDER BY S.DENOMINAZIONE, S.OID
""", ("OID", oid));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var soggetti = new Dictionary<(int, string), List<SoggettoProceduraDto>>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // The role is trimmed before it becomes a key, so lookups for "DEBITORE" and
            // "CREDITORE" match. Rows arrive in name-then-OID order, which keeps each list in that
            // order.
            var chiave = (reader.GetInt32(0), reader.GetString(1).Trim());
            if (!soggetti.TryGetValue(chiave, out var elenco))
            {
                soggetti[chiave] = elenco = [];
            }

            elenco.Add(new SoggettoProceduraDto(reader.GetInt32(2), reader.GetString(3).Trim()));
        }

        return soggetti;
    }

    private async Task<IReadOnlyList<FasePraticaDto>> FasiAsync(string where, string valore, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = Comando(connection, null,
            $"SELECT OID, CODICE, DESCRIZIONE, ORDINE_AVANZAMENTO FROM FASE_PRATICA {where} ORDER BY ORDINE_AVANZAMENTO, OID",
            where.Length == 0 ? [] : [("VALORE", valore)]);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var fasi = new List<FasePraticaDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            fasi.Add(new FasePraticaDto(reader.GetInt32(0), reader.GetString(1).Trim(), reader.GetString(2).Trim(), reader.GetInt32(3)));
        }

        return fasi;
    }

    private static async Task<int?> FaseOidAsync(
        FbConnection connection, FbTransaction transaction, string codice, CancellationToken cancellationToken)
    {
        await using var command = Comando(connection, transaction, "SELECT OID FROM FASE_PRATICA WHERE CODICE = @CODICE", ("CODICE", codice));
        // No row, or a null OID, gives null, which callers turn into InvalidReference.
        return await command.ExecuteScalarAsync(cancellationToken) is { } oid and not DBNull ? Convert.ToInt32(oid) : null;
    }

    private static PraticaTimeline LeggiTimeline(FbDataReader reader, int inizio)
    {
        // Dates come back as DateTime and drop their time part. Index 6 is the suspension days
        // count, 19 the '1'/'0' closing flag and 20 the trimmed type, following TimelineColonne.
        DateOnly? Data(int indice) => reader.IsDBNull(inizio + indice) ? null : DateOnly.FromDateTime(reader.GetDateTime(inizio + indice));
        return new PraticaTimeline(
            Data(0), Data(1), Data(2), Data(3), Data(4), Data(5),
            reader.IsDBNull(inizio + 6) ? null : reader.GetInt32(inizio + 6),
            Data(7), Data(8), Data(9), Data(10), Data(11), Data(12), Data(13), Data(14), Data(15), Data(16), Data(17), Data(18),
            reader.GetString(inizio + 19) == "1",
            reader.GetString(inizio + 20).Trim(),
            Data(21));
    }

    private static IEnumerable<(string Nome, object? Valore)> ParametriTimeline(PraticaTimeline t)
    {
        // DateOnly is sent as a DateTime at midnight; null stays null and becomes DBNull in
        // Comando.
        DateTime? Data(DateOnly? data) => data?.ToDateTime(TimeOnly.MinValue);
        object?[] valori =
        [
            Data(t.DataNotificaPrecetto), Data(t.TerminePagamentoPrecetto), Data(t.DataPerenzionePrecetto), Data(t.DataPerenzioneProrogata),
            Data(t.DataInvioIstanza492Bis), Data(t.DataRestituzioneVerbale492Bis), t.GiorniSospensionePrecetto492Bis, Data(t.TermineComunicazioneSceltaBeni),
            Data(t.DataComunicazioneSceltaBeniUnep), Data(t.DataInvioAttoPignoramentoUnep), Data(t.TermineArt497Cpc), Data(t.DataRestituzioneVerbalePignoramento),
            Data(t.TermineIscrizioneRuolo), Data(t.DataIscrizioneRuolo), Data(t.DataUdienza), Data(t.TermineNotificaAvvisoDecreto),
            Data(t.DataNotificaAvvisoDecretoUdienza), Data(t.TermineDepositoAvvisoDecreto), Data(t.DataDepositoAvvisoDecretoNotificato), t.ProceduraDefinita ? "1" : "0",
            t.TipoProcedura, Data(t.DataInvioIstanzaPignoramentoMobiliare)
        ];
        // Zip pairs values with column names by position and stops at the shorter array. Both must
        // therefore keep 22 entries in TimelineColonne's order.
        return TimelineColonne.Zip(valori, (colonna, valore) => (colonna, valore));
    }

    /// <summary>
    /// Blank text is stored as NULL and other text is trimmed: "  " gives NULL, " nota " gives
    /// "nota".
    /// </summary>
    private static (string Nome, object? Valore)[] ParametriTesto(SalvaPraticaRequest request) =>
    [
        ("DICHIARAZIONI_TERZI", string.IsNullOrWhiteSpace(request.DichiarazioniTerzi) ? null : request.DichiarazioniTerzi.Trim()),
        ("NOTE", string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim())
    ];

    /// <summary>
    /// NULL reads as an empty string; other text is trimmed of surrounding blanks.
    /// </summary>
    private static string Testo(FbDataReader reader, int indice) => reader.IsDBNull(indice) ? string.Empty : reader.GetString(indice).Trim();

    /// <summary>
    /// The caller owns the opened connection and disposes it with await using.
    /// </summary>
    private async Task<FbConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = _database.Create();
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    private static FbCommand Comando(FbConnection connection, FbTransaction? transaction, string sql, params (string Nome, object? Valore)[] parametri)
    {
        var command = new FbCommand(sql, connection, transaction);
        foreach (var (nome, valore) in parametri)
        {
            // A null value is bound as DBNull.Value, which ADO.NET uses for SQL NULL.
            command.Parameters.AddWithValue(nome, valore ?? DBNull.Value);
        }

        return command;
    }

    /// <summary>
    /// OrdineFase travels beside the DTO only for sorting by phase order.
    /// </summary>
    private sealed record Riga(PraticaElencoDto Elemento, int OrdineFase);

    /// <summary>
    /// The field names of the Pratiche page's sort, as GridOrdering serializes them.
    /// </summary>
    private enum CampoOrdinamento
    {
        Type,
        Practice,
        FascicoloCount,
        Debtor,
        Position,
        Phase,
        Deadline
    }
}
