/*
 * Serves the agenda of deadlines stored in a Firebird database: paged and filtered grid queries,
 * per-user row selection, Excel export, manual edits of deadlines and internal lawyers, a studio
 * colour configuration, and a two-phase import from an uploaded file. Each public method that
 * touches the database creates, opens and disposes its own connection; writes run in a transaction
 * and use a VERSIONE column for optimistic concurrency, throwing AgendaException when the expected
 * row count is not 1. Grid reads share the column lists, the filter builder CreaFiltriAgenda and
 * the ordering builder, and LeggiScadenza relies on the fixed column order in ScadenzeColonne. The
 * import first builds a PianoImportazione through VerificaRigheAsync and writes it through
 * SalvaImportazioneAsync only when the caller confirms and no row needs review. Within a position,
 * deadlines are matched by a SHA-256 hash of their trimmed object text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using ClosedXML.Excel;
using Pelnoro.Shared.Agenda;
using Pelnoro.Shared.Anagrafiche;
using Pelnoro.Application.Anagrafiche;
using Pelnoro.Application.Data;
using Pelnoro.Shared.Preferenze;

namespace Pelnoro.Application.Agenda;

/// <summary>
/// Holds no state besides the injected connection factory; every other member is a constant or a
/// static helper.
/// </summary>
public sealed class AgendaService
{
    /// <summary>
    /// Page size for the grid. Queries ask for one row more than this, so CercaAsync can tell
    /// whether another page exists without counting.
    /// </summary>
    private const int RighePerPagina = 50;
    /// <summary>
    /// Condition for deadlines still to be followed: not archived and in one of the two open
    /// states. CaricaRiepilogoGrigliaAsync repeats the same condition inline, so both must change
    /// together to keep the summary counts in line with the term filters.
    /// </summary>
    private const string TerminiDaSeguire = "S.ARCHIVIATA = '0' AND S.STATO IN ('Non iniziata', 'Rinviata')";
    /// <summary>
    /// Today's date for every term filter is taken in this zone rather than the server's local
    /// zone; Windows and other platforms use different identifiers for it.
    /// </summary>
    private static readonly TimeZoneInfo FusoAgenda = TimeZoneInfo.FindSystemTimeZoneById(
        OperatingSystem.IsWindows() ? "W. Europe Standard Time" : "Europe/Rome");
    private readonly IDomainFirebirdConnectionFactory _database;
    /// <summary>
    /// Schema version that VerificaSchemaAgendaAsync requires before the grid, export, selection,
    /// list and colour-save methods run.
    /// </summary>
    private const int SchemaAgenda = 11;
    /// <summary>
    /// Ten columns in a fixed order: LeggiScadenza reads them by index 0 to 9, and
    /// LeggiRigheGrigliaAsync appends the selection column as index 10. Reordering them here breaks
    /// both.
    /// </summary>
    private const string ScadenzeColonne = """
S.OID, S.POSIZIONE_OID, P.DESCRIZIONE, S.OGGETTO, S.TERMINE_REALE,
S.AVVOCATO_OID, A.NOMINATIVO, S.STATO, S.ARCHIVIATA, S.VERSIONE
""";
    /// <summary>
    /// P is inner-joined, so deadlines whose position row is missing are not returned; A is
    /// left-joined because a deadline may have no responsible lawyer, giving null at indexes 5 and
    /// 6.
    /// </summary>
    private const string ScadenzeFrom = """
FROM AGENDA_SCADENZA S
INNER JOIN POSIZIONE P ON P.OID = S.POSIZIONE_OID
LEFT JOIN AGENDA_AVVOCATO A ON A.OID = S.AVVOCATO_OID
""";
    /// <summary>
    /// Shared by the plain list, the lookup by OID and the lookup by object hash.
    /// </summary>
    private const string ScadenzeSelect = $"""
SELECT {ScadenzeColonne}
{ScadenzeFrom}
""";

    public AgendaService(IDomainFirebirdConnectionFactory database)
    {
        _database = database;
    }

    /// <summary>
    /// Reads the studio colours. If schema version 13 is not recorded, defaults are returned
    /// without touching AGENDA_COLORI; once it is, the row with ID 1 must exist. A null
    /// CONFIGURAZIONE yields defaults carrying the stored version, while stored JSON that fails to
    /// parse or validate raises an error instead of falling back. The database VERSIONE replaces
    /// any version inside the JSON, so SalvaColoriAsync later compares against the row's counter.
    /// </summary>
    private static async Task<AgendaColori> LeggiColoriAsync(FbConnection connection, CancellationToken ct)
    {
        await using var schema = Comando(connection, null, "SELECT VERSIONE FROM VERSIONE_SCHEMA WHERE VERSIONE = 13");
        if (await schema.ExecuteScalarAsync(ct) is null)
        {
            return AgendaColori.Predefiniti();
        }

        await using var command = Comando(connection, null, "SELECT VERSIONE, CONFIGURAZIONE FROM AGENDA_COLORI WHERE ID = 1");
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
        {
            throw new AgendaException("Configurazione colori dello studio assente. Verifica l’aggiornamento 013.", false);
        }

        var versione = reader.GetInt32(0);
        if (reader.IsDBNull(1))
        {
            return AgendaColori.Predefiniti(versione);
        }

        // A JsonException is swallowed so that unreadable JSON ends in the same AgendaException as
        // a configuration that fails ErroreValidazione.
        try
        {
            var configurazione = JsonSerializer.Deserialize<AgendaColori>(reader.GetString(1));
            if (configurazione is not null && configurazione.ErroreValidazione() is null)
            {
                return configurazione with { Versione = versione };
            }
        }
        catch (JsonException)
        {
        }

        throw new AgendaException("La configurazione colori dello studio non è leggibile.", false);
    }

    /// <summary>
    /// Saves colours with optimistic concurrency: the UPDATE matches only when the client's version
    /// equals the stored one, and increments it in the same statement.
    /// </summary>
    public async Task<AgendaColori> SalvaColoriAsync(AgendaColori colori, CancellationToken ct)
    {
        // A version of 0 or less cannot match a stored row, so it is rejected before a connection
        // is opened.
        if (colori.Versione <= 0)
        {
            throw new AgendaException("La versione dei colori non è valida. Ricarica la pagina.", false);
        }
        var normalizzati = colori.NormalizzaEValida();

        await using var connection = _database.Create();
        await connection.OpenAsync(ct);
        await VerificaSchemaAgendaAsync(connection, ct);
        // Called with null rather than a request user, unlike the other write methods, which pass
        // the caller's user.
        var utente = _database.ResolveAuditUserOid(null);
        await using var aggiorna = Comando(connection, null, """
UPDATE AGENDA_COLORI
SET VERSIONE = VERSIONE + 1, CONFIGURAZIONE = @CONF, AGGIORNATO_IL = @ORA,
    AGGIORNATO_DA_UTENTE_OID = @UTENTE
WHERE ID = 1 AND VERSIONE = @VERSIONE
""",
            ("CONF", JsonSerializer.Serialize(normalizzati, Pelnoro.Shared.Generated.PelnoroJsonContext.Default.AgendaColori)),
            ("ORA", DateTime.UtcNow),
            ("UTENTE", utente),
            ("VERSIONE", normalizzati.Versione));
        // Zero rows means the version moved since the client read it, or row 1 is missing. The
        // exception's second argument is true here, as for the other concurrency conflicts, and
        // false for input errors.
        if (await aggiorna.ExecuteNonQueryAsync(ct) != 1)
        {
            throw new AgendaException("La configurazione colori è stata modificata da un altro utente. Ricarica la pagina.", true);
        }

        // Mirrors the VERSIONE + 1 done by the UPDATE, so the client can save again without
        // reloading. Example: saved with version 4, returns 5.
        return normalizzati with { Versione = normalizzati.Versione + 1 };
    }

    /// <summary>
    /// Returns one page of grid rows. Only the first page (offset 0) also carries the summary
    /// counts, filter options and colours; later pages leave them null and skip those three
    /// queries.
    /// </summary>
    public async Task<AgendaPaginaDto> CercaAsync(
        AgendaRicercaRequest richiesta,
        int utente,
        CancellationToken cancellationToken)
    {
        // The date part in the agenda zone; it feeds the term filters and is returned so the
        // client shows the same today the filters used.
        var oggi = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, FusoAgenda).Date;
        // A negative offset is treated as the first page.
        var offset = Math.Max(0, richiesta.Offset);
        await using var connection = _database.Create();
        await connection.OpenAsync(cancellationToken);
        await VerificaSchemaAgendaAsync(connection, cancellationToken);

        var scadenze = await LeggiRigheGrigliaAsync(connection, richiesta, utente, oggi, offset, cancellationToken);
        // LeggiRigheGrigliaAsync fetched up to 51 rows; with 51, another page exists and the row
        // at index 50 is dropped so exactly 50 are returned.
        var haAltre = scadenze.Count > RighePerPagina;
        if (haAltre)
        {
            scadenze.RemoveAt(RighePerPagina);
        }

        return new AgendaPaginaDto(
            scadenze,
            haAltre,
            DateOnly.FromDateTime(oggi),
            offset == 0 ? await CaricaRiepilogoGrigliaAsync(connection, oggi, cancellationToken) : null,
            offset == 0 ? await CaricaOpzioniGrigliaAsync(connection, cancellationToken) : null)
        {
            Colori = offset == 0 ? await LeggiColoriAsync(connection, cancellationToken) : null
        };
    }

    /// <summary>
    /// Exports every row matching the filters, not one page: passing a null offset leaves out the
    /// ROWS clause.
    /// </summary>
    public async Task<ExcelExportFile> EsportaExcelAsync(AgendaRicercaRequest richiesta, int utente, CancellationToken ct)
    {
        var oggi = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, FusoAgenda).Date;
        List<ScadenzaAgendaDto> scadenze;
        AgendaColori colori;
        // The connection is disposed before AvvocatiAsync runs, since that method opens its own;
        // this method never holds two at once.
        await using (var connection = _database.Create())
        {
            await connection.OpenAsync(ct);
            await VerificaSchemaAgendaAsync(connection, ct);
            scadenze = await LeggiRigheGrigliaAsync(connection, richiesta, utente, oggi, null, ct);
            colori = await LeggiColoriAsync(connection, ct);
        }
        // The export gets the names of active lawyers only, deduplicated ignoring case under the
        // current culture; inactive ones are left out even if they still appear on rows.
        var responsabili = (await AvvocatiAsync(ct))
            .Where(a => a.Attivo)
            .Select(a => a.Nominativo)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        return AgendaExcelExport.Crea(scadenze, responsabili, colori, DateOnly.FromDateTime(oggi), ct);
    }

    /// <summary>
    /// Runs the grid query. With SoloSelezionate the other filters are ignored and only rows in the
    /// user's selection are returned. Otherwise the filters are built first, so an inverted date
    /// interval throws even when neither active nor archived rows were asked for, a case that then
    /// returns an empty list without querying.
    /// </summary>
    private static async Task<List<ScadenzaAgendaDto>> LeggiRigheGrigliaAsync(
        FbConnection connection,
        AgendaRicercaRequest richiesta,
        int utente,
        DateTime oggi,
        int? offset,
        CancellationToken ct)
    {
        var (where, parametri) = richiesta.SoloSelezionate
            ? ("WHERE G.RIGA_OID IS NOT NULL", Array.Empty<(string, object)>())
            : CreaFiltriAgenda(richiesta, oggi);
        if (!richiesta.SoloSelezionate && !richiesta.Attive && !richiesta.Archiviate)
        {
            return [];
        }

        // UTENTE is added in every mode because the selection join always uses it.
        var parametriPagina = parametri.Concat([("UTENTE", utente)]).ToList();
        var paginazione = string.Empty;
        // Firebird's ROWS m TO n is 1-based and inclusive. Offset 0 gives ROWS 1 TO 51 and offset
        // 50 gives ROWS 51 TO 101: one row past the page, for the more-rows check.
        if (offset is { } valoreOffset)
        {
            paginazione = "ROWS @RIGA_DA TO @RIGA_A";
            parametriPagina.Add(("RIGA_DA", valoreOffset + 1L));
            parametriPagina.Add(("RIGA_A", valoreOffset + RighePerPagina + 1L));
        }

        // The selection table is left-joined so every matching row comes back, with G.RIGA_OID
        // non-null only for rows this user selected. S.OID is the last sort key so rows with equal
        // sort values keep the same order across pages.
        await using var command = Comando(connection, null,
            $$"""
SELECT {{ScadenzeColonne}}, G.RIGA_OID
{{ScadenzeFrom}}
LEFT JOIN SELEZIONE_GRIGLIA G
    ON G.UTENTE_OID = @UTENTE AND G.TIPO_RIGA = 'AGENDA' AND G.RIGA_OID = S.OID
{{where}}
ORDER BY {{CreaOrdinamentoAgenda(richiesta.Ordinamento)}}, S.OID
{{paginazione}}
""",
            parametriPagina.ToArray());
        await using var reader = await command.ExecuteReaderAsync(ct);
        var scadenze = new List<ScadenzaAgendaDto>();
        while (await reader.ReadAsync(ct))
        {
            // Index 10 is G.RIGA_OID, right after the ten shared columns.
            scadenze.Add(LeggiScadenza(reader) with { Selezionata = !reader.IsDBNull(10) });
        }
        return scadenze;
    }

    /// <summary>
    /// Changes the user's grid selection. Returns true when the operation was handled, false for a
    /// row operation without a positive Oid, a result selection without filters, or an unrecognised
    /// operation.
    /// </summary>
    public async Task<bool> AggiornaSelezioneAsync(
        AggiornaSelezioneGrigliaRequest<AgendaRicercaRequest> richiesta,
        int utente,
        CancellationToken cancellationToken)
    {
        await using var connection = _database.Create();
        await connection.OpenAsync(cancellationToken);
        await VerificaSchemaAgendaAsync(connection, cancellationToken);
        switch (richiesta.Operazione)
        {
            case OperazioneSelezioneGriglia.ImpostaRiga:
                if (richiesta.Oid > 0)
                {
                    if (richiesta.Selezionata)
                    {
                        // The row is supplied as a SELECT on AGENDA_SCADENZA, which returns
                        // nothing for an OID that does not exist.
                        await SelezioneGriglia.AggiungiAsync(connection, utente,
                            "SELECT OID, 'AGENDA' AS TIPO_RIGA FROM AGENDA_SCADENZA WHERE OID = @OID",
                            [("OID", richiesta.Oid)], cancellationToken);
                    }
                    else
                    {
                        await SelezioneGriglia.RimuoviAsync(connection, utente,
                            "AGENDA", richiesta.Oid, cancellationToken);
                    }

                    return true;
                }

                break;
            case OperazioneSelezioneGriglia.SelezionaRisultati:
                if (richiesta.Filtri is not null)
                {
                    // Mirrors the early return in LeggiRigheGrigliaAsync: with neither active nor
                    // archived requested, or with SoloSelezionate set, nothing is added, yet the
                    // call still reports true.
                    if (richiesta.Filtri is { SoloSelezionate: false, Attive: true } or { SoloSelezionate: false, Archiviate: true })
                    {
                        var oggi = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, FusoAgenda).Date;
                        // Uses the same WHERE and parameters as the grid without a ROWS clause, so
                        // every matching row on every page is selected.
                        var (where, parametri) = CreaFiltriAgenda(richiesta.Filtri, oggi);
                        await SelezioneGriglia.AggiungiAsync(connection, utente,
                            $"""
SELECT S.OID, 'AGENDA' AS TIPO_RIGA
FROM AGENDA_SCADENZA S
INNER JOIN POSIZIONE P ON P.OID = S.POSIZIONE_OID
LEFT JOIN AGENDA_AVVOCATO A ON A.OID = S.AVVOCATO_OID
{where}
""", parametri, cancellationToken);
                    }

                    return true;
                }

                break;
            case OperazioneSelezioneGriglia.DeselezionaTutto:
                // tuttiTipi: true clears the user's selection for every grid type, not only agenda
                // rows.
                await SelezioneGriglia.SvuotaAsync(connection, utente, tuttiTipi: true, cancellationToken);
                return true;
        }

        return false;
    }

    /// <summary>
    /// Builds the WHERE clause and its parameters for grid queries and bulk selection. Conditions
    /// are ANDed; with none, an empty string is returned so the query has no WHERE at all.
    /// </summary>
    private static (string Where, (string Nome, object Valore)[] Parametri) CreaFiltriAgenda(
        AgendaRicercaRequest richiesta,
        DateTime oggi)
    {
        var condizioni = new List<string>();
        var parametri = new List<(string, object)>();
        // Archive flags: Archiviate off gives only active rows, only Archiviate gives only
        // archived rows, both on adds no condition. Both off still restricts to active rows here;
        // the callers return or skip before using that result.
        if (!richiesta.Archiviate)
        {
            condizioni.Add("S.ARCHIVIATA = '0'");
        }
        else if (!richiesta.Attive)
        {
            condizioni.Add("S.ARCHIVIATA = '1'");
        }

        var cerca = richiesta.Cerca?.Trim();
        if (!string.IsNullOrEmpty(cerca))
        {
            // CONTAINING is Firebird's case-insensitive substring match, tested with one parameter
            // against position, object and lawyer name. The text is cut to 250 characters to fit
            // the cast, so a 300-character search uses its first 250.
            condizioni.Add("(P.DESCRIZIONE CONTAINING CAST(@CERCA AS VARCHAR(250)) OR S.OGGETTO CONTAINING CAST(@CERCA AS VARCHAR(250)) OR A.NOMINATIVO CONTAINING CAST(@CERCA AS VARCHAR(250)))");
            parametri.Add(("CERCA", cerca[..Math.Min(250, cerca.Length)]));
        }

        var posizioni = richiesta.LeggiPosizioni();
        if (posizioni.Length > 0)
        {
            // Each IN filter passes its own prefix (POS, RESP, STATO) to FiltroSql.In together
            // with the shared parameter list.
            condizioni.Add(FiltroSql.In("S.POSIZIONE_OID", "POS", posizioni, parametri));
        }

        var responsabili = richiesta.LeggiResponsabili();
        if (responsabili.Length > 0)
        {
            // -1 stands for no responsible lawyer: it is left out of the IN list and turned into
            // an OR on a null AVVOCATO_OID. Example: [3, -1] selects rows of lawyer 3 or rows with
            // no lawyer.
            var condizione = FiltroSql.In("S.AVVOCATO_OID", "RESP", responsabili.Where(oid => oid > 0), parametri);
            condizioni.Add(responsabili.Contains(-1) ? $"({condizione} OR S.AVVOCATO_OID IS NULL)" : condizione);
        }

        var stati = richiesta.LeggiStati();
        if (stati.Length > 0)
        {
            condizioni.Add(FiltroSql.In("S.STATO", "STATO", stati, parametri));
        }

        // An explicit interval filters only on the term date, with either end optional, and does
        // not add the still-to-follow condition.
        if (richiesta.Termine == AgendaFiltroTermine.Intervallo)
        {
            if (richiesta.IntervalloTermineInvertito())
            {
                throw new AgendaException("La data «Da» deve essere precedente o uguale alla data «A».", false);
            }

            if (richiesta.TermineDa is { } da)
            {
                condizioni.Add("S.TERMINE_REALE >= CAST(@TERMINE_DA AS DATE)");
                parametri.Add(("TERMINE_DA", da.ToDateTime(TimeOnly.MinValue)));
            }
            if (richiesta.TermineA is { } a)
            {
                condizioni.Add("S.TERMINE_REALE <= CAST(@TERMINE_A AS DATE)");
                parametri.Add(("TERMINE_A", a.ToDateTime(TimeOnly.MinValue)));
            }
        }
        else if (richiesta.Termine != AgendaFiltroTermine.Tutti && Enum.IsDefined(richiesta.Termine))
        {
            // Tutti and undefined enum values add no term condition; every other preset restricts
            // to deadlines still to be followed before comparing dates.
            condizioni.Add(TerminiDaSeguire);
            // With today on 10 March, Imminenti covers 11–17 March and Regolari starts on 18 March.
            // Any other defined value covers 10–17 March inclusive.
            condizioni.Add(richiesta.Termine switch
            {
                AgendaFiltroTermine.Superati => "S.TERMINE_REALE < CAST(@OGGI AS DATE)",
                AgendaFiltroTermine.Oggi => "S.TERMINE_REALE = CAST(@OGGI AS DATE)",
                AgendaFiltroTermine.Imminenti => "S.TERMINE_REALE > CAST(@OGGI AS DATE) AND S.TERMINE_REALE <= CAST(@LIMITE AS DATE)",
                AgendaFiltroTermine.Regolari => "S.TERMINE_REALE > CAST(@LIMITE AS DATE)",
                _ => "S.TERMINE_REALE BETWEEN CAST(@OGGI AS DATE) AND CAST(@LIMITE AS DATE)"
            });
            // Parameters are added only for the placeholders the chosen condition uses. Regolari
            // uses only LIMITE, while Superati and Oggi use only OGGI.
            if (richiesta.Termine != AgendaFiltroTermine.Regolari)
            {
                parametri.Add(("OGGI", oggi));
            }
            if (richiesta.Termine is not AgendaFiltroTermine.Superati and not AgendaFiltroTermine.Oggi)
            {
                parametri.Add(("LIMITE", oggi.AddDays(7)));
            }
        }

        return (condizioni.Count == 0 ? string.Empty : "WHERE " + string.Join("\nAND ", condizioni), parametri.ToArray());
    }

    /// <summary>
    /// Turns the saved grid ordering string into an ORDER BY list; GridOrdering starts from Termine
    /// as default and Restore applies the saved value. Text columns sort through UPPER so case does
    /// not split them, and any field not listed sorts by term date.
    /// </summary>
    private static string CreaOrdinamentoAgenda(string valore)
    {
        var ordinamenti = new GridOrdering<AgendaOrdinamento>(AgendaOrdinamento.Termine);
        ordinamenti.Restore(valore);
        var sql = ordinamenti.Criteria.Select((criterio) =>
        {
            var colonna = criterio.Field switch
            {
                AgendaOrdinamento.Posizione => "UPPER(P.DESCRIZIONE)",
                AgendaOrdinamento.Oggetto => "UPPER(S.OGGETTO)",
                AgendaOrdinamento.Responsabile => "UPPER(A.NOMINATIVO)",
                AgendaOrdinamento.Stato => "UPPER(S.STATO)",
                _ => "S.TERMINE_REALE"
            };
            var direzione = criterio.Direction == GridSortDirection.Descending ? "DESC" : "ASC";
            // Only the responsible column can be null through the left join, so rows without a
            // lawyer stay at the end in either direction.
            return $"{colonna} {direzione}{(criterio.Field == AgendaOrdinamento.Responsabile ? " NULLS LAST" : string.Empty)}";
        });
        return string.Join(", ", sql);
    }

    /// <summary>
    /// Computes four counts in one pass over all deadlines: active, active still to follow due from
    /// today to today plus seven, active still to follow already overdue, and archived. The second
    /// and third repeat TerminiDaSeguire and the date ranges of the default and Superati filters,
    /// so each equals the rows those presets list with no other filter set.
    /// </summary>
    private static async Task<AgendaRiepilogoGrigliaDto> CaricaRiepilogoGrigliaAsync(FbConnection connection, DateTime oggi, CancellationToken cancellationToken)
    {
        await using var command = Comando(connection, null,
            """
SELECT COUNT(CASE WHEN S.ARCHIVIATA = '0' THEN 1 END),
       COUNT(CASE WHEN S.ARCHIVIATA = '0' AND S.STATO IN ('Non iniziata', 'Rinviata') AND S.TERMINE_REALE BETWEEN CAST(@OGGI AS DATE) AND CAST(@LIMITE AS DATE) THEN 1 END),
       COUNT(CASE WHEN S.ARCHIVIATA = '0' AND S.STATO IN ('Non iniziata', 'Rinviata') AND S.TERMINE_REALE < CAST(@OGGI AS DATE) THEN 1 END),
       COUNT(CASE WHEN S.ARCHIVIATA = '1' THEN 1 END)
FROM AGENDA_SCADENZA S
""",
            ("OGGI", oggi),
            ("LIMITE", oggi.AddDays(7)));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // An aggregate query without GROUP BY returns one row, so the zero fallback covers only an
        // empty reader.
        return await reader.ReadAsync(cancellationToken)
            ? new AgendaRiepilogoGrigliaDto(reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2), reader.GetInt32(3))
            : new AgendaRiepilogoGrigliaDto(0, 0, 0, 0);
    }

    /// <summary>
    /// Loads the position and lawyer options for the filter menus in one query: the first column
    /// tags each row as position (0) or lawyer (1), and only entries used by at least one deadline
    /// are listed. Sorting by tag, then name, then OID keeps the two groups apart and orders each
    /// by name.
    /// </summary>
    private static async Task<AgendaFiltriGrigliaDto> CaricaOpzioniGrigliaAsync(FbConnection connection, CancellationToken cancellationToken)
    {
        await using var command = Comando(connection, null,
            """
SELECT 0, P.OID, P.DESCRIZIONE FROM POSIZIONE P
WHERE EXISTS (SELECT 1 FROM AGENDA_SCADENZA S WHERE S.POSIZIONE_OID = P.OID)
UNION ALL
SELECT 1, A.OID, A.NOMINATIVO FROM AGENDA_AVVOCATO A
WHERE EXISTS (SELECT 1 FROM AGENDA_SCADENZA S WHERE S.AVVOCATO_OID = A.OID)
ORDER BY 1, 3, 2
""");
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var posizioni = new List<AgendaOpzioneFiltroDto>();
        var responsabili = new List<AgendaOpzioneFiltroDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            (reader.GetInt32(0) == 0 ? posizioni : responsabili)
                .Add(new AgendaOpzioneFiltroDto(reader.GetInt32(1), reader.GetString(2).Trim()));
        }
        return new AgendaFiltriGrigliaDto(posizioni, responsabili);
    }

    /// <summary>
    /// Lists the clients in the file with their row counts for the import picker. Grouping ignores
    /// case, so 'abc' and 'ABC' form one entry named as in its first row; ordering on an empty name
    /// puts the blank client last, then names sort ignoring case.
    /// </summary>
    public IReadOnlyList<AgendaClienteImportDto> LeggiClienti(byte[] file) =>
        AgendaKleosReader.Leggi(file)
            .GroupBy(riga => riga.Cliente, StringComparer.OrdinalIgnoreCase)
            .OrderBy(gruppo => gruppo.Key.Length == 0)
            .ThenBy(gruppo => gruppo.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(gruppo => new AgendaClienteImportDto(gruppo.Key, gruppo.Count()))
            .ToArray();

    /// <summary>
    /// Runs both import phases on one path: with conferma false, or when any row needs review, it
    /// returns the summary and the rows to review without writing. Only a confirmed call with
    /// nothing to review saves and commits.
    /// </summary>
    public async Task<AgendaEsitoImportDto> ImportaAsync(
        AgendaImportRequest request,
        bool conferma,
        int utente,
        CancellationToken cancellationToken)
    {
        if (request.Clienti is null || request.Clienti.Count == 0)
        {
            throw new AgendaException("Seleziona almeno un cliente.", false);
        }
        // Both lists are capped at 5000 entries before the file is read; a null Decisioni passes
        // this check.
        if (request.Clienti.Count > 5000 || request.Decisioni?.Count > 5000)
        {
            throw new AgendaException("La selezione contiene troppe voci.", false);
        }

        // Client matching ignores case, in line with the grouping in LeggiClienti.
        var clienti = new HashSet<string>(request.Clienti, StringComparer.OrdinalIgnoreCase);
        var righe = AgendaKleosReader.Leggi(request.File)
            .Where(riga => clienti.Contains(riga.Cliente))
            .ToArray();
        if (righe.Length == 0)
        {
            throw new AgendaException("Il file non contiene scadenze per i clienti selezionati.", false);
        }

        // Decisions are keyed by file row number; a null entry or two decisions for the same row
        // reject the whole request.
        var decisioni = new Dictionary<int, AgendaDecisioneImportDto>();
        foreach (var decisione in request.Decisioni ?? [])
        {
            if (decisione is null || !decisioni.TryAdd(decisione.Riga, decisione))
            {
                throw new AgendaException("Le decisioni di importazione non sono valide.", false);
            }
        }

        await using var connection = _database.Create();
        await connection.OpenAsync(cancellationToken);
        // The transaction is opened before verification so the lookups and the later writes run in
        // the same transaction; on the preview path it is disposed without commit.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        // Lookups are passed as delegates bound to this connection and transaction;
        // VerificaRigheAsync itself performs no writes.
        var piano = await VerificaRigheAsync(
            righe,
            decisioni,
            (descrizione, token) => PosizioneRepository.FindByDescriptionAsync(connection, transaction, descrizione, token),
            (posizione, hash, token) => TrovaScadenzaAsync(connection, transaction, posizione, hash, token),
            cancellationToken);
        // Computed before saving, so positions still recorded as null in the plan count as new
        // ones.
        var riepilogo = piano.Riepilogo();
        if (!conferma || piano.DaVerificare.Count > 0)
        {
            return new AgendaEsitoImportDto(false, riepilogo, piano.DaVerificare);
        }

        // Any concurrency failure inside SalvaImportazioneAsync throws before CommitAsync, leaving
        // the whole import uncommitted.
        await SalvaImportazioneAsync(connection, transaction, piano, _database.ResolveAuditUserOid(utente), cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return new AgendaEsitoImportDto(true, riepilogo, []);
    }

    /// <summary>
    /// Builds the import plan row by row. Each row ends in exactly one outcome: skipped, sent to
    /// review with a message, or planned as a new or existing deadline. Keys within the file are
    /// the upper-cased position description plus the object hash, using the stored description when
    /// the position exists.
    /// </summary>
    private static async Task<PianoImportazione> VerificaRigheAsync(
        IReadOnlyList<AgendaRigaKleos> righe,
        IReadOnlyDictionary<int, AgendaDecisioneImportDto> decisioni,
        Func<string, CancellationToken, Task<PosizioneDto?>> trovaPosizione,
        Func<int, string, CancellationToken, Task<ScadenzaAgendaDto?>> trovaScadenza,
        CancellationToken cancellationToken)
    {
        var piano = new PianoImportazione();
        var chiavi = new Dictionary<(string Posizione, string Hash), AgendaDatiImportDto>();
        foreach (var riga in righe)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A missing decision leaves decisione null, so the file data is used unchanged.
            decisioni.TryGetValue(riga.Numero, out var decisione);
            if (decisione?.Salta == true)
            {
                piano.Saltate++;
                continue;
            }

            // A correction from the review screen replaces the file data for this row entirely;
            // the values are then trimmed and the state normalised.
            var grezzi = decisione?.Correzione ?? riga.Dati;
            var dati = new AgendaDatiImportDto(
                grezzi.Posizione?.Trim() ?? string.Empty,
                grezzi.Oggetto?.Trim() ?? string.Empty,
                grezzi.TermineReale,
                AgendaStati.Normalizza(grezzi.Stato));
            if (ControllaDati(dati) is { } errore)
            {
                piano.DaVerificare.Add(new AgendaRigaDaVerificareDto(
                    riga.Numero, errore, dati, riga.Campi, null, null));
                continue;
            }
            // Positions are looked up once per description, ignoring case; a not-found result is
            // cached as null so the position is created only once at save time.
            if (!piano.Posizioni.TryGetValue(dati.Posizione, out var posizione))
            {
                posizione = await trovaPosizione(dati.Posizione, cancellationToken);
                piano.Posizioni.Add(dati.Posizione, posizione);
            }
            var hash = ChiaveOggetto(dati.Oggetto);
            var chiave = (
                (posizione?.Descrizione ?? dati.Posizione).ToUpperInvariant(),
                hash);
            // A second row with the same key is dropped when its state and term match the first
            // planned one; otherwise it needs review. Rows sent to review are never added to
            // chiavi, so they do not block later rows with the same key.
            if (chiavi.TryGetValue(chiave, out var precedente))
            {
                if (precedente.Stato == dati.Stato && precedente.TermineReale == dati.TermineReale)
                {
                    piano.Saltate++;
                    continue;
                }
                piano.DaVerificare.Add(new AgendaRigaDaVerificareDto(
                    riga.Numero,
                    "Nel file c’è già una riga per questa posizione e questo oggetto, con dati diversi.",
                    dati, riga.Campi, null, null));
                continue;
            }

            // Rows for a position not yet in the database cannot match an existing deadline.
            var esistente = posizione is null ? null : await trovaScadenza(posizione.Oid, hash, cancellationToken);
            // Equal hashes with different object text are treated as a conflict rather than a
            // match.
            if (esistente is not null && !string.Equals(esistente.Oggetto, dati.Oggetto, StringComparison.Ordinal))
            {
                piano.DaVerificare.Add(new AgendaRigaDaVerificareDto(
                    riga.Numero,
                    "L’oggetto risulta in conflitto con una scadenza esistente.",
                    dati, riga.Campi, null, null));
                continue;
            }
            var stato = dati.Stato;
            // A deadline stored as Non eseguita that the file reports as Non iniziata needs an
            // explicit choice. The decision must carry UsaStatoKleos and the current version and
            // OID; otherwise the row goes to review with that version and OID so the client can
            // send them back.
            if (esistente is
                {
                    Stato: AgendaStati.NonEseguita
                } && stato == AgendaStati.NonIniziata)
            {
                if (decisione?.UsaStatoKleos is not { } usaStatoKleos ||
                    decisione.Versione != esistente.Versione ||
                    decisione.ScadenzaOid != esistente.Oid)
                {
                    piano.DaVerificare.Add(new AgendaRigaDaVerificareDto(
                        riga.Numero,
                        "In Pelnoro la scadenza è Non eseguita. Kleos la riporta come Non iniziata.",
                        dati, riga.Campi, esistente.Versione, esistente.Oid));
                    continue;
                }
                // False keeps the stored state, which makes the row count as unchanged and skips
                // its update.
                if (!usaStatoKleos)
                {
                    stato = esistente.Stato;
                }
            }

            chiavi.Add(chiave, dati);
            // The planned state may differ from dati.Stato when the stored one was kept; saving
            // and the summary both use the planned state.
            piano.Righe.Add(new RigaPianificata(dati, hash, stato, esistente));
        }
        return piano;
    }

    /// <summary>
    /// Returns the first failing rule as a message, or null when the row can be imported. Limits
    /// apply to the trimmed values: position 1–250 characters, object 1–2000, a term date present
    /// and a recognised state.
    /// </summary>
    private static string? ControllaDati(AgendaDatiImportDto dati)
    {
        if (dati.Posizione.Length is < 1 or > 250)
        {
            return "Il fascicolo deve contenere da 1 a 250 caratteri.";
        }
        if (dati.Oggetto.Length is < 1 or > 2000)
        {
            return "L’oggetto deve contenere da 1 a 2.000 caratteri.";
        }
        if (dati.TermineReale is null)
        {
            return "Non è stato trovato un termine reale valido.";
        }
        if (dati.Stato is null)
        {
            return "Lo stato riportato nel file non è riconosciuto.";
        }
        return null;
    }

    /// <summary>
    /// Writes the plan in file order. Existing deadlines get a state update only when the planned
    /// state differs; new ones are inserted, creating their position first when the lookup found
    /// none.
    /// </summary>
    private static async Task SalvaImportazioneAsync(FbConnection connection, FbTransaction transaction, PianoImportazione piano, int utente, CancellationToken cancellationToken)
    {
        foreach (var riga in piano.Righe)
        {
            var dati = riga.Dati;
            if (riga.Esistente is { } esistente)
            {
                if (esistente.Stato != riga.Stato)
                {
                    await AggiornaStatoImportatoAsync(
                        connection, transaction, esistente,
                        riga.Stato,
                        utente,
                        cancellationToken);
                }
            }
            else
            {
                // Every planned row's description was added to Posizioni during verification, so
                // this index finds it.
                var posizione = piano.Posizioni[dati.Posizione];
                posizione ??= await PosizioneRepository.InsertAsync(connection, transaction, dati.Posizione, utente, cancellationToken);
                // Storing the created position back makes later rows with the same description
                // reuse it instead of inserting it again.
                piano.Posizioni[dati.Posizione] = posizione;
                // ControllaDati rejected rows without a term date, so TermineReale has a value
                // here. Imported deadlines are inserted with no responsible lawyer.
                await InserisciScadenzaAsync(connection, transaction, posizione.Oid, dati.Oggetto, riga.Hash,
                    dati.TermineReale!.Value, null, riga.Stato, utente, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Updates only the state, guarded by the version read during verification; if another user
    /// changed the deadline in between, zero rows match and the import fails before commit.
    /// </summary>
    private static async Task AggiornaStatoImportatoAsync(
        FbConnection connection,
        FbTransaction transaction,
        ScadenzaAgendaDto esistente,
        string stato,
        int utente,
        CancellationToken cancellationToken)
    {
        await using var command = Comando(connection, transaction,
            """
UPDATE AGENDA_SCADENZA SET STATO = @STATO, VERSIONE = VERSIONE + 1,
    AGGIORNATO_IL = @ORA, AGGIORNATO_DA_UTENTE_OID = @UTENTE
WHERE OID = @OID AND VERSIONE = @VERSIONE
""",
            ("STATO", stato),
            ("ORA", DateTime.UtcNow),
            ("UTENTE", utente),
            ("OID", esistente.Oid),
            ("VERSIONE", esistente.Versione));
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
        {
            throw ScadenzaModificata();
        }
    }

    /// <summary>
    /// Plain list ordered by term, position and OID, without paging or selection. With
    /// mostraArchiviate the first condition holds for every row; otherwise only active rows remain.
    /// </summary>
    public async Task<IReadOnlyList<ScadenzaAgendaDto>> ElencoAsync(
        bool mostraArchiviate,
        CancellationToken cancellationToken)
    {
        await using var connection = _database.Create();
        await connection.OpenAsync(cancellationToken);
        await VerificaSchemaAgendaAsync(connection, cancellationToken);
        await using var command = Comando(connection, null,
            $"""
{ScadenzeSelect}
WHERE (@ARCHIVIATE = '1' OR S.ARCHIVIATA = '0')
ORDER BY S.TERMINE_REALE, P.DESCRIZIONE, S.OID
""",
            ("ARCHIVIATE", Flag(mostraArchiviate)));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var scadenze = new List<ScadenzaAgendaDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            scadenze.Add(LeggiScadenza(reader));
        }
        return scadenze;
    }

    /// <summary>
    /// Stops agenda operations when VERSIONE_SCHEMA has no row for version 11; the query looks for
    /// that exact value.
    /// </summary>
    private static async Task VerificaSchemaAgendaAsync(
        FbConnection connection,
        CancellationToken cancellationToken)
    {
        await using var schema = Comando(connection, null,
            "SELECT VERSIONE FROM VERSIONE_SCHEMA WHERE VERSIONE = @VERSIONE",
            ("VERSIONE", SchemaAgenda));
        if (await schema.ExecuteScalarAsync(cancellationToken) is null)
        {
            throw new AgendaException("Per usare l’Agenda, aggiorna il database dalla postazione server.", false);
        }
    }

    /// <summary>
    /// Lists all internal lawyers, active first ('1' sorts before '0' descending), then by name. It
    /// does not check the schema version.
    /// </summary>
    public async Task<IReadOnlyList<AvvocatoAgendaDto>> AvvocatiAsync(CancellationToken cancellationToken)
    {
        await using var connection = _database.Create();
        await connection.OpenAsync(cancellationToken);
        await using var command = Comando(connection, null,
            """
SELECT OID, NOMINATIVO, ATTIVO, VERSIONE
FROM AGENDA_AVVOCATO ORDER BY ATTIVO DESC, NOMINATIVO
""");
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var avvocati = new List<AvvocatoAgendaDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            avvocati.Add(new AvvocatoAgendaDto(
                reader.GetInt32(0),
                reader.GetString(1).Trim(),
                reader.GetString(2) == "1",
                reader.GetInt32(3)));
        }
        return avvocati;
    }

    /// <summary>
    /// Creates (Oid 0) or updates (Oid &gt; 0 with a positive version) a deadline in one
    /// transaction and returns it re-read. All input checks run before a connection is opened.
    /// </summary>
    public async Task<ScadenzaAgendaDto> SalvaScadenzaAsync(
        SalvaScadenzaAgendaRequest request,
        int utente,
        CancellationToken cancellationToken)
    {
        var oggetto = request.Oggetto?.Trim();
        if (string.IsNullOrEmpty(oggetto) || oggetto.Length > 2000)
        {
            throw new AgendaException("Inserisci un oggetto di massimo 2.000 caratteri.", false);
        }
        if (request.TermineReale is not { } termineReale)
        {
            throw new AgendaException("Inserisci un termine reale valido.", false);
        }
        if (request.PosizioneOid <= 0)
        {
            throw new AgendaException("Seleziona una posizione.", false);
        }
        var stato = AgendaStati.Normalizza(request.Stato);
        if (stato is null)
        {
            throw new AgendaException("Seleziona uno stato valido.", false);
        }
        if (request.Oid < 0 || (request.Oid > 0 && request.Versione <= 0))
        {
            throw new AgendaException("La scadenza ha una versione non valida.", false);
        }

        await using var connection = _database.Create();
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        // For an update, a missing row gives null, whose version never equals the request's, so a
        // deleted row and a concurrent edit end in the same conflict error.
        var precedente = request.Oid > 0
            ? await ScadenzaAsync(connection, transaction, request.Oid, cancellationToken)
            : null;
        if (request.Oid > 0 && precedente?.Versione != request.Versione)
        {
            throw ScadenzaModificata();
        }
        // The position must be active only when it is set or changed; for a new deadline
        // precedente is null, so the check runs. An existing deadline may keep a position that has
        // since become inactive.
        if (precedente?.PosizioneOid != request.PosizioneOid)
        {
            await using var posizioneCommand = Comando(connection, transaction,
                "SELECT OID FROM POSIZIONE WHERE OID = @OID AND ATTIVO = '1'",
                ("OID", request.PosizioneOid));
            if (await posizioneCommand.ExecuteScalarAsync(cancellationToken) is null)
            {
                throw new AgendaException("La posizione non è disponibile.", false);
            }
        }
        // A null responsible is allowed and clears the field on update; a new or changed one must
        // be an active lawyer.
        if (request.ResponsabileOid is { } responsabile && precedente?.ResponsabileOid != responsabile)
        {
            await using var avvocatoCommand = Comando(connection, transaction,
                "SELECT OID FROM AGENDA_AVVOCATO WHERE OID = @OID AND ATTIVO = '1'",
                ("OID", responsabile));
            if (await avvocatoCommand.ExecuteScalarAsync(cancellationToken) is null)
            {
                throw new AgendaException("Il responsabile non è disponibile.", false);
            }
        }

        // The hash of the trimmed object identifies a deadline within its position. Another
        // deadline with the same hash blocks the save, while matching itself is allowed so an
        // unchanged object can be saved again.
        var hash = ChiaveOggetto(oggetto);
        var conflitto = await TrovaScadenzaAsync(connection, transaction, request.PosizioneOid, hash, cancellationToken);
        if (conflitto is not null && conflitto.Oid != request.Oid)
        {
            throw new AgendaException("Per questa posizione esiste già una scadenza con lo stesso oggetto.", true);
        }

        var audit = _database.ResolveAuditUserOid(utente);
        int oid;
        if (request.Oid == 0)
        {
            // The new deadline gets its OID from the sequence inside InserisciScadenzaAsync.
            oid = await InserisciScadenzaAsync(connection, transaction,
                request.PosizioneOid, oggetto, hash, termineReale, request.ResponsabileOid, stato, audit, cancellationToken);
        }
        else
        {
            await using var aggiorna = Comando(connection, transaction,
                """
UPDATE AGENDA_SCADENZA
SET POSIZIONE_OID = @POSIZIONE, OGGETTO = @OGGETTO, OGGETTO_HASH = @HASH,
    TERMINE_REALE = @TERMINE, AVVOCATO_OID = @AVVOCATO, STATO = @STATO,
    VERSIONE = VERSIONE + 1, AGGIORNATO_IL = @ORA, AGGIORNATO_DA_UTENTE_OID = @UTENTE
WHERE OID = @OID AND VERSIONE = @VERSIONE
""",
                ("POSIZIONE", request.PosizioneOid),
                ("OGGETTO", oggetto),
                ("HASH", hash),
                ("TERMINE", termineReale.ToDateTime(TimeOnly.MinValue)),
                ("AVVOCATO", request.ResponsabileOid),
                ("STATO", stato),
                ("ORA", DateTime.UtcNow),
                ("UTENTE", audit),
                ("OID", request.Oid),
                ("VERSIONE", request.Versione));
            // The version was checked earlier, but the WHERE repeats it so a change committed in
            // between still fails.
            if (await aggiorna.ExecuteNonQueryAsync(cancellationToken) != 1)
            {
                throw ScadenzaModificata();
            }
            oid = request.Oid;
        }

        // Re-reading returns the joined position and lawyer names and the incremented version; if
        // the row cannot be read, the transaction is left uncommitted.
        var aggiornata = await ScadenzaAsync(connection, transaction, oid, cancellationToken) ?? throw ScadenzaModificata();
        await transaction.CommitAsync(cancellationToken);

        return aggiornata;
    }

    /// <summary>
    /// Sets or clears the archive flag with the same version guard as the other updates and returns
    /// the re-read deadline; only ARCHIVIATA, VERSIONE and the audit columns change.
    /// </summary>
    public async Task<ScadenzaAgendaDto> ArchiviaAsync(
        ArchiviaScadenzaAgendaRequest request,
        int utente,
        CancellationToken cancellationToken)
    {
        await using var connection = _database.Create();
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        await using var command = Comando(connection, transaction,
            """
UPDATE AGENDA_SCADENZA
SET ARCHIVIATA = @ARCHIVIATA, VERSIONE = VERSIONE + 1,
    AGGIORNATO_IL = @ORA, AGGIORNATO_DA_UTENTE_OID = @UTENTE
WHERE OID = @OID AND VERSIONE = @VERSIONE
""",
            ("ARCHIVIATA", Flag(request.Archiviata)),
            ("ORA", DateTime.UtcNow),
            ("UTENTE", _database.ResolveAuditUserOid(utente)),
            ("OID", request.Oid),
            ("VERSIONE", request.Versione));
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
        {
            throw ScadenzaModificata();
        }

        var aggiornata = await ScadenzaAsync(connection, transaction, request.Oid, cancellationToken) ?? throw ScadenzaModificata();
        await transaction.CommitAsync(cancellationToken);
        return aggiornata;
    }

    /// <summary>
    /// Creates or updates an internal lawyer and its active flag. Names are compared trimmed and
    /// upper-cased, so ' abc' and 'ABC' count as duplicates.
    /// </summary>
    public async Task<AvvocatoAgendaDto> SalvaAvvocatoAsync(
        SalvaAvvocatoAgendaRequest request,
        int utente,
        CancellationToken cancellationToken)
    {
        var nominativo = request.Nominativo?.Trim();
        if (string.IsNullOrEmpty(nominativo) || nominativo.Length > 150)
        {
            throw new AgendaException("Inserisci un nominativo di massimo 150 caratteri.", false);
        }
        if (request.Oid < 0 || (request.Oid > 0 && request.Versione <= 0))
        {
            throw new AgendaException("Il responsabile ha una versione non valida.", false);
        }

        await using var connection = _database.Create();
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        // For a new lawyer Oid is 0, so the check runs against every row with a nonzero OID; for
        // an edit the lawyer's own row is excluded.
        await using var duplicato = Comando(connection, transaction,
            """
SELECT OID FROM AGENDA_AVVOCATO
WHERE UPPER(TRIM(NOMINATIVO)) = UPPER(TRIM(@NOME)) AND OID <> @OID
""",
            ("NOME", nominativo),
            ("OID", request.Oid));
        if (await duplicato.ExecuteScalarAsync(cancellationToken) is not null)
        {
            throw new AgendaException("Esiste già un avvocato interno con lo stesso nominativo.", true);
        }

        var audit = _database.ResolveAuditUserOid(utente);
        var oid = request.Oid;
        if (oid == 0)
        {
            // The insert does not set VERSIONE; the DTO returned below reports 1 for a new lawyer.
            oid = await ProssimoOidAsync(connection, transaction, "SQ_AGENDA_AVVOCATO", cancellationToken);
            await using var inserisci = Comando(connection, transaction,
                """
INSERT INTO AGENDA_AVVOCATO (OID, NOMINATIVO, ATTIVO, CREATO_IL, CREATO_DA_UTENTE_OID)
VALUES (@OID, @NOME, @ATTIVO, @ORA, @UTENTE)
""",
                ("OID", oid),
                ("NOME", nominativo),
                ("ATTIVO", Flag(request.Attivo)),
                ("ORA", DateTime.UtcNow),
                ("UTENTE", audit));
            await inserisci.ExecuteNonQueryAsync(cancellationToken);
        }
        else
        {
            await using var aggiorna = Comando(connection, transaction,
                """
UPDATE AGENDA_AVVOCATO
SET NOMINATIVO = @NOME, ATTIVO = @ATTIVO, VERSIONE = VERSIONE + 1,
    AGGIORNATO_IL = @ORA, AGGIORNATO_DA_UTENTE_OID = @UTENTE
WHERE OID = @OID AND VERSIONE = @VERSIONE
""",
                ("OID", oid),
                ("NOME", nominativo),
                ("ATTIVO", Flag(request.Attivo)),
                ("ORA", DateTime.UtcNow),
                ("UTENTE", audit),
                ("VERSIONE", request.Versione));
            if (await aggiorna.ExecuteNonQueryAsync(cancellationToken) != 1)
            {
                throw new AgendaException("Il responsabile è stato modificato da un altro utente. Ricarica l’elenco.", true);
            }
        }

        await transaction.CommitAsync(cancellationToken);
        // The version is computed rather than re-read: 1 for a new lawyer, otherwise the request
        // version plus one to match the UPDATE.
        return new AvvocatoAgendaDto(oid, nominativo, request.Attivo, request.Oid == 0 ? 1 : request.Versione + 1);
    }

    /// <summary>
    /// Inserts a deadline with an OID drawn from its sequence and returns that OID; ARCHIVIATA and
    /// VERSIONE are not set by the statement.
    /// </summary>
    private static async Task<int> InserisciScadenzaAsync(
        FbConnection connection,
        FbTransaction transaction,
        int posizione,
        string oggetto,
        string hash,
        DateOnly termine,
        int? avvocato,
        string stato,
        int utente,
        CancellationToken cancellationToken)
    {
        var oid = await ProssimoOidAsync(connection, transaction, "SQ_AGENDA_SCADENZA", cancellationToken);
        await using var comando = Comando(connection, transaction,
            """
INSERT INTO AGENDA_SCADENZA
    (OID, POSIZIONE_OID, OGGETTO, OGGETTO_HASH, TERMINE_REALE, AVVOCATO_OID,
     STATO, CREATO_IL, CREATO_DA_UTENTE_OID)
VALUES (@OID, @POSIZIONE, @OGGETTO, @HASH, @TERMINE, @AVVOCATO, @STATO, @ORA, @UTENTE)
""",
            ("OID", oid),
            ("POSIZIONE", posizione),
            ("OGGETTO", oggetto),
            ("HASH", hash),
            ("TERMINE", termine.ToDateTime(TimeOnly.MinValue)),
            ("AVVOCATO", avvocato),
            ("STATO", stato),
            ("ORA", DateTime.UtcNow),
            ("UTENTE", utente));
        await comando.ExecuteNonQueryAsync(cancellationToken);
        return oid;
    }

    /// <summary>
    /// Reads one deadline by OID inside the given transaction, so that transaction's own
    /// uncommitted changes are visible; null when no row matches.
    /// </summary>
    private static async Task<ScadenzaAgendaDto?> ScadenzaAsync(
        FbConnection connection,
        FbTransaction transaction,
        int oid,
        CancellationToken cancellationToken)
    {
        await using var command = Comando(connection, transaction,
            $"""
{ScadenzeSelect}
WHERE S.OID = @OID
""",
            ("OID", oid));
        return await PrimaScadenzaAsync(command, cancellationToken);
    }

    /// <summary>
    /// Finds the deadline with this object hash in this position; if several match, only the first
    /// row is read.
    /// </summary>
    private static async Task<ScadenzaAgendaDto?> TrovaScadenzaAsync(
        FbConnection connection,
        FbTransaction transaction,
        int posizioneOid,
        string hash,
        CancellationToken cancellationToken)
    {
        await using var command = Comando(connection, transaction,
            $"""
{ScadenzeSelect}
WHERE S.POSIZIONE_OID = @POSIZIONE AND S.OGGETTO_HASH = @HASH
""",
            ("POSIZIONE", posizioneOid),
            ("HASH", hash));
        return await PrimaScadenzaAsync(command, cancellationToken);
    }

    private static async Task<ScadenzaAgendaDto?> PrimaScadenzaAsync(
        FbCommand command,
        CancellationToken cancellationToken)
    {
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? LeggiScadenza(reader) : null;
    }

    /// <summary>
    /// Maps the shared column order to a DTO. Text fields are trimmed except STATO, the lawyer
    /// columns may be null from the left join, and ARCHIVIATA '1' means archived.
    /// </summary>
    private static ScadenzaAgendaDto LeggiScadenza(FbDataReader reader)
    {
        var oid = reader.GetInt32(0);
        var posizione = reader.GetInt32(1);
        var descrizione = reader.GetString(2).Trim();
        var oggetto = reader.GetString(3).Trim();
        var termine = DateOnly.FromDateTime(reader.GetDateTime(4));
        int? avvocato = reader.IsDBNull(5) ? null : reader.GetInt32(5);
        var nomeAvvocato = reader.IsDBNull(6) ? null : reader.GetString(6).Trim();
        var stato = reader.GetString(7);
        var archiviata = reader.GetString(8) == "1";
        var versione = reader.GetInt32(9);
        return new ScadenzaAgendaDto(
            oid, posizione, descrizione, oggetto, termine, avvocato, nomeAvvocato, stato, archiviata, versione);
    }

    /// <summary>
    /// Draws the next value from a sequence through Firebird's single-row table RDB$DATABASE. The
    /// name goes into the SQL text, and every caller here passes a fixed sequence name.
    /// </summary>
    private static async Task<int> ProssimoOidAsync(
        FbConnection connection,
        FbTransaction transaction,
        string sequenza,
        CancellationToken cancellationToken)
    {
        await using var command = Comando(connection, transaction, $"SELECT NEXT VALUE FOR {sequenza} FROM RDB$DATABASE");
        var valore = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(valore);
    }

    /// <summary>
    /// Builds a command on the connection and optional transaction. Null values become DBNull.Value
    /// so nullable columns such as AVVOCATO_OID receive SQL NULL.
    /// </summary>
    private static FbCommand Comando(
        FbConnection connection,
        FbTransaction? transaction,
        string sql,
        params (string Nome, object? Valore)[] parametri)
    {
        var command = new FbCommand(sql, connection, transaction);
        foreach (var (nome, valore) in parametri)
        {
            command.Parameters.AddWithValue(nome, valore ?? DBNull.Value);
        }
        return command;
    }

    /// <summary>
    /// Key for an object text: SHA-256 over its UTF-8 bytes as 64 uppercase hex characters. It is
    /// case-sensitive, so objects differing only in case get different keys.
    /// </summary>
    private static string ChiaveOggetto(string oggetto) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(oggetto)));

    /// <summary>
    /// Character flags for ARCHIVIATA and ATTIVO, the same values the readers compare against.
    /// </summary>
    private static string Flag(bool valore) => valore ? "1" : "0";

    /// <summary>
    /// Shared concurrency error, flagged true like the other conflict messages.
    /// </summary>
    private static AgendaException ScadenzaModificata() =>
        new("La scadenza è stata modificata da un altro utente. Ricarica l’elenco e riprova.", true);

    /// <summary>
    /// A row ready to save: Esistente is null for a new deadline, and Stato is the state to write,
    /// possibly the stored one kept over the file's.
    /// </summary>
    private sealed record RigaPianificata(
        AgendaDatiImportDto Dati,
        string Hash,
        string Stato,
        ScadenzaAgendaDto? Esistente);

    /// <summary>
    /// Mutable plan filled by VerificaRigheAsync and consumed by SalvaImportazioneAsync.
    /// </summary>
    private sealed class PianoImportazione
    {
        /// <summary>
        /// Cache of position lookups by description ignoring case; a null value means the position
        /// does not exist yet and will be created on save.
        /// </summary>
        public Dictionary<string, PosizioneDto?> Posizioni { get; } =
            new(StringComparer.OrdinalIgnoreCase);
        public List<RigaPianificata> Righe { get; } = [];
        public List<AgendaRigaDaVerificareDto> DaVerificare { get; } = [];
        /// <summary>
        /// Counts rows skipped by decision or as identical repeats within the file.
        /// </summary>
        public int Saltate { get; set; }

        /// <summary>
        /// Summary counts. Example: planned rows A new in a missing position, B new in an existing
        /// one, C existing with a different state and D existing with the same state give 1 new
        /// position, 2 new, 1 updated and 1 unchanged.
        /// </summary>
        public AgendaRiepilogoImportDto Riepilogo()
        {
            var nuove = Righe.Where(riga => riga.Esistente is null).ToArray();
            var posizioniNuove = nuove.Select(riga => riga.Dati.Posizione).Distinct(StringComparer.OrdinalIgnoreCase)
                .Count(posizione => Posizioni[posizione] is null);
            var aggiornate = Righe.Count(riga => riga.Esistente is { } esistente && esistente.Stato != riga.Stato);
            var invariate = Righe.Count - nuove.Length - aggiornate;
            return new AgendaRiepilogoImportDto(
                posizioniNuove, nuove.Length, aggiornate, invariate, Saltate);
        }
    }
}
