/*
 * Turns pratica repository and calculation calls into UiOperationResult values for the desktop UI,
 * so a missing user, rejected input or an exception becomes a failure with an Italian message
 * instead of a thrown error. Reads go through ReadAsync, which maps any exception to one
 * read-failure message. Create and update follow a fixed order: a permission check against the
 * shared DesktopAuthSession, local validation, the PraticaService calculation, then the repository
 * call, whose status Map translates. Calculation errors are matched by substring to detail field
 * names so the UI can flag individual dates. Every repository call passes CancellationToken.None,
 * so none can be cancelled from here.
 */
using Pelnoro.Application;
using Pelnoro.Application.Pratiche;
using Pelnoro.Shared.Pratiche;
using Pelnoro.UI.Services;
using Pelnoro.Windows.Auth;

namespace Pelnoro.Windows.Services;

public sealed class WindowsPraticheUiService : IPraticheUiService
{
    private readonly PraticaRepository repository;
    private readonly PraticaService praticaService;
    private readonly PraticheExcelExportService excelExportService;
    private readonly DesktopAuthSession session;

    public WindowsPraticheUiService(PraticaRepository repository, PraticaService praticaService, PraticheExcelExportService excelExportService, DesktopAuthSession session)
    {
        this.repository = repository;
        this.praticaService = praticaService;
        this.excelExportService = excelExportService;
        this.session = session;
    }

    public Task<UiOperationResult<PratichePageDto>> SearchAsync(PraticheSearchOptions options)
    {
        var utente = session.CurrentUser;
        // Without a signed-in user there is no Oid to scope the search, so a completed failed task
        // is returned without touching the database.
        if (utente is null) return Task.FromResult(UiOperationResult<PratichePageDto>.Failed("Nessun utente autenticato."));
        return ReadAsync(() => repository.SearchAsync(options, utente.Oid, CancellationToken.None));
    }

    public async Task<UiOperationResult<bool>> AggiornaSelezioneAsync(
        Shared.Preferenze.AggiornaSelezioneGrigliaRequest<PraticheSearchOptions> richiesta)
    {
        var utente = session.CurrentUser;
        if (utente is null) return UiOperationResult<bool>.Failed("Nessun utente autenticato.");
        // A false return from the repository becomes a validation-style failure. Only FbException
        // is caught here, so any other exception type reaches the caller, unlike the ReadAsync
        // paths.
        try
        { return await repository.AggiornaSelezioneAsync(richiesta, utente.Oid, CancellationToken.None)
            ? UiOperationResult<bool>.Ok(true)
            : UiOperationResult<bool>.Failed("Selezione pratiche non valida."); }
        catch (FirebirdSql.Data.FirebirdClient.FbException)
        { return UiOperationResult<bool>.Failed("Impossibile salvare la selezione delle pratiche."); }
    }

    /// <summary>
    /// Summary, phases and positions take no user Oid and do not check the session; they only
    /// forward tipoProcedura.
    /// </summary>
    public Task<UiOperationResult<PraticheRiepilogoDto>> GetSummaryAsync(string tipoProcedura) =>
        ReadAsync(() => repository.GetSummaryAsync(tipoProcedura, CancellationToken.None));

    public Task<UiOperationResult<IReadOnlyList<FasePraticaDto>>> GetPhasesAsync(string tipoProcedura) =>
        ReadAsync(() => repository.GetPhasesAsync(tipoProcedura, CancellationToken.None));

    public Task<UiOperationResult<IReadOnlyList<Shared.Anagrafiche.PosizioneDto>>> GetPositionsAsync(string tipoProcedura) =>
        ReadAsync(() => repository.GetPositionsAsync(tipoProcedura, CancellationToken.None));

    /// <summary>
    /// WindowsExcelExport receives a factory rather than a built workbook, so the export service
    /// runs only when that helper invokes the lambda.
    /// </summary>
    public Task<UiOperationResult<bool>> ExportExcelAsync() => WindowsExcelExport.SalvaEApriAsync(
        "Esporta pratiche",
        () => excelExportService.CreateAsync(CancellationToken.None));

    /// <summary>
    /// There is no session check on this read. A null from the repository means the pratica is
    /// missing, and any exception becomes DatabaseError.
    /// </summary>
    public async Task<UiOperationResult<PraticaDettaglioDto>> GetAsync(int oid)
    {
        try
        {
            var value = await repository.GetAsync(oid, CancellationToken.None);
            return value is null ? UiOperationResult<PraticaDettaglioDto>.Failed("La pratica non esiste più.") : UiOperationResult<PraticaDettaglioDto>.Ok(value);
        }
        catch (Exception)
        {
            return DatabaseError();
        }
    }

    public async Task<UiOperationResult<PraticaDettaglioDto>> CreateAsync(SalvaPraticaRequest request)
    {
        // The null-forgiving CurrentUser! below relies on RequireWriteAccess returning null only
        // when CurrentUser is set. The calculation result is passed to the repository together
        // with the request it was computed from.
        var guard = RequireWriteAccess();
        if (guard is not null) return guard;
        var validation = Validate(request, isCreate: true);
        if (validation is not null) return validation;
        var calculation = praticaService.Calculate(request);
        if (!calculation.IsValid) return CalculationError(calculation.Errors);
        try { return Map(await repository.CreateAsync(request, calculation, session.CurrentUser!.Oid, CancellationToken.None)); }
        catch (Exception) { return DatabaseError(); }
    }

    public async Task<UiOperationResult<PraticaDettaglioDto>> UpdateAsync(int oid, SalvaPraticaRequest request)
    {
        var guard = RequireWriteAccess();
        if (guard is not null) return guard;
        // With isCreate false, validation demands a positive FascicoloOid and positive Versione
        // and VersionePignoramento before anything is calculated or written.
        var validation = Validate(request, isCreate: false);
        if (validation is not null) return validation;
        var calculation = praticaService.Calculate(request);
        if (!calculation.IsValid) return CalculationError(calculation.Errors);
        try { return Map(await repository.UpdateAsync(oid, request, calculation, session.CurrentUser!.Oid, CancellationToken.None)); }
        catch (Exception) { return DatabaseError(); }
    }

    public async Task<UiOperationResult<PraticaDettaglioDto>> SetArchivedAsync(int oid, AggiornaArchiviazionePraticaRequest request)
    {
        var guard = RequireWriteAccess();
        if (guard is not null) return guard;
        // A version of zero or less is rejected before any database access.
        if (request.Versione <= 0)
        {
            return UiOperationResult<PraticaDettaglioDto>.Failed("Versione della pratica non valida.");
        }

        try
        {
            return Map(await repository.SetArchivedAsync(oid, request.Archiviata, request.Versione, session.CurrentUser!.Oid, CancellationToken.None));
        }
        catch (Exception)
        {
            return DatabaseError();
        }
    }

    public async Task<UiOperationResult<PraticaDettaglioDto>> SetDeletedAsync(int oid, AggiornaEliminazionePraticaRequest request)
    {
        // Deletion needs IsAdmin rather than CanWriteData. CurrentUser is checked in the same
        // condition, so the Oid read below needs no null-forgiving operator.
        if (!session.IsAdmin || session.CurrentUser is null)
        {
            return UiOperationResult<PraticaDettaglioDto>.Failed("L'eliminazione è riservata agli amministratori.");
        }
        if (request.Versione <= 0)
        {
            return UiOperationResult<PraticaDettaglioDto>.Failed("Versione della pratica non valida.");
        }

        try
        {
            return Map(await repository.SetDeletedAsync(
                oid, request.Eliminata, request.Versione, session.CurrentUser.Oid, CancellationToken.None));
        }
        catch (Exception)
        {
            return DatabaseError();
        }
    }

    /// <summary>
    /// The message names pratiche even when the failing read is the summary, the phases or the
    /// positions.
    /// </summary>
    private static async Task<UiOperationResult<T>> ReadAsync<T>(Func<Task<T>> operation)
    {
        try { return UiOperationResult<T>.Ok(await operation()); }
        catch (Exception) { return UiOperationResult<T>.Failed("Impossibile leggere le pratiche. Verifica la connessione al database."); }
    }
    /// <summary>
    /// A null result means access is allowed, which lets callers write "if (guard is not null)
    /// return guard".
    /// </summary>
    private UiOperationResult<PraticaDettaglioDto>? RequireWriteAccess() => session.CanWriteData && session.CurrentUser is not null
        ? null : UiOperationResult<PraticaDettaglioDto>.Failed("L'utente non può modificare i dati.");
    private static UiOperationResult<PraticaDettaglioDto>? Validate(
        SalvaPraticaRequest request, bool isCreate)
    {
        // Only these two exact, case-sensitive values pass. A null TipoProcedura matches neither
        // constant and is rejected too.
        if (request.TipoProcedura is not ("PIGNORAMENTO_PRESSO_TERZI" or "PIGNORAMENTO_MOBILIARE"))
        {
            return ValidationError("Tipo di pignoramento non valido.", nameof(request.TipoProcedura));
        }
        // On update the Fascicolo must already exist. On create, a FascicoloOid of zero or less
        // means a new Fascicolo described inline in NuovoFascicolo.
        if (request.FascicoloOid <= 0 && !isCreate) return ValidationError("Il Fascicolo è obbligatorio.", nameof(request.FascicoloOid));
        if (isCreate && request.FascicoloOid <= 0)
        {
            var fascicolo = request.NuovoFascicolo;
            // The length limit applies after trimming. For example, an 80-character number padded
            // with a space on each side (82 characters) passes. Beyond a null NuovoFascicolo, the
            // collections are dereferenced directly.
            if (fascicolo is null || string.IsNullOrWhiteSpace(fascicolo.NumeroArchivio)
                || fascicolo.NumeroArchivio.Trim().Length > 80 || fascicolo.DebitoriOid.Count == 0
                || fascicolo.CreditoriOid.Count == 0 || fascicolo.PosizioneOid <= 0 || fascicolo.Affidi.Count == 0)
            {
                return UiOperationResult<PraticaDettaglioDto>.Failed(
                    "Completa l'identificazione del Fascicolo e inserisci almeno un Affido.");
            }
            // Every Affido needs a non-blank IdAffido and a DataAffido. Duplicate IDs are not
            // checked here; they can only come back as DuplicateAffido through Map.
            if (fascicolo.Affidi.Any(item => string.IsNullOrWhiteSpace(item.IdAffido)
                || !item.DataAffido.HasValue))
            {
                return UiOperationResult<PraticaDettaglioDto>.Failed("Ogni Affido deve avere ID Affido e data.");
            }
        }
        // Version checks apply only to updates, since a new pratica has no version yet.
        if (!isCreate && (request.Versione <= 0 || request.VersionePignoramento <= 0))
        {
            return UiOperationResult<PraticaDettaglioDto>.Failed("Versione della pratica non valida.");
        }
        return null;
    }
    /// <summary>
    /// Success with a null Value falls through to the generic message.
    /// </summary>
    private static UiOperationResult<PraticaDettaglioDto> Map(PraticaWriteResult result) => result.Status switch
    {
        PraticaWriteStatus.Success when result.Value is not null => UiOperationResult<PraticaDettaglioDto>.Ok(result.Value),
        PraticaWriteStatus.NotFound => UiOperationResult<PraticaDettaglioDto>.Failed("La pratica non esiste più."),
        PraticaWriteStatus.Duplicate => UiOperationResult<PraticaDettaglioDto>.Failed("Esiste già un Fascicolo con lo stesso numero archivio."),
        PraticaWriteStatus.DuplicateAffido => UiOperationResult<PraticaDettaglioDto>.Failed("Gli ID Affido devono essere univoci all'interno del Fascicolo."),
        PraticaWriteStatus.InvalidReference => UiOperationResult<PraticaDettaglioDto>.Failed("Il Fascicolo deve avere identificazione completa e almeno un Affido."),
        PraticaWriteStatus.ConcurrencyConflict => UiOperationResult<PraticaDettaglioDto>.Failed("La pratica è stata modificata da un altro utente. Ricarica i dati e riprova."),
        _ => UiOperationResult<PraticaDettaglioDto>.Failed("Operazione non completata.")
    };
    /// <summary>
    /// The same message becomes both the summary and a single ApiValidationError carrying all the
    /// given field names.
    /// </summary>
    private static UiOperationResult<PraticaDettaglioDto> ValidationError(string message, params string[] fields)
        => UiOperationResult<PraticaDettaglioDto>.Failed(message,
            [new Shared.Auth.ApiValidationError(message, fields)]);
    /// <summary>
    /// The summary joins every error with a space, so ["A", "B"] gives "A B". Each error also gets
    /// its own ApiValidationError, with fields inferred from its text.
    /// </summary>
    private static UiOperationResult<PraticaDettaglioDto> CalculationError(IReadOnlyList<string> errors)
    {
        var fieldErrors = errors.Select(error => new Shared.Auth.ApiValidationError(
            error, ResolveCalculationErrorFields(error))).ToArray();
        return UiOperationResult<PraticaDettaglioDto>.Failed(string.Join(" ", errors), fieldErrors);
    }
    /// <summary>
    /// Each phrase is tested on its own, so one message can flag several fields, and the HashSet
    /// drops repeats. For example, "notifica dell'avviso-decreto" also contains "notifica
    /// dell'avviso", yet DataNotificaAvvisoDecretoUdienza is added once. An error matching no
    /// phrase yields an empty list.
    /// </summary>
    private static IReadOnlyList<string> ResolveCalculationErrorFields(string error)
    {
        var fields = new HashSet<string>(StringComparer.Ordinal);
        AddFieldWhen(error, fields, "precetto", nameof(PraticaDettaglioDto.DataNotificaPrecetto));
        AddFieldWhen(
            error,
            fields,
            "istanza 492-bis",
            nameof(PraticaDettaglioDto.DataInvioIstanza492Bis));
        AddFieldWhen(
            error,
            fields,
            "verbale 492-bis",
            nameof(PraticaDettaglioDto.DataRestituzioneVerbale492Bis));
        AddFieldWhen(
            error,
            fields,
            "comunicazione della scelta",
            nameof(PraticaDettaglioDto.DataComunicazioneSceltaBeniUnep));
        // The same phrase is registered twice, so a message about the trasmissione del
        // pignoramento flags both DataComunicazioneSceltaBeniUnep and
        // DataInvioAttoPignoramentoUnep.
        AddFieldWhen(
            error,
            fields,
            "trasmissione del pignoramento",
            nameof(PraticaDettaglioDto.DataComunicazioneSceltaBeniUnep));
        AddFieldWhen(
            error,
            fields,
            "trasmissione del pignoramento",
            nameof(PraticaDettaglioDto.DataInvioAttoPignoramentoUnep));
        AddFieldWhen(
            error,
            fields,
            "invio dell'atto di pignoramento",
            nameof(PraticaDettaglioDto.DataInvioAttoPignoramentoUnep));
        AddFieldWhen(
            error,
            fields,
            "istanza di pignoramento mobiliare",
            nameof(PraticaDettaglioDto.DataInvioIstanzaPignoramentoMobiliare));
        AddFieldWhen(
            error,
            fields,
            "verbale di pignoramento",
            nameof(PraticaDettaglioDto.DataRestituzioneVerbalePignoramento));
        AddFieldWhen(error, fields, "iscrizione a ruolo", nameof(PraticaDettaglioDto.DataIscrizioneRuolo));
        // This phrase is broad: any message containing "udienza" flags DataUdienza in addition to
        // whatever else it matched.
        AddFieldWhen(error, fields, "udienza", nameof(PraticaDettaglioDto.DataUdienza));
        AddFieldWhen(
            error,
            fields,
            "notifica dell'avviso",
            nameof(PraticaDettaglioDto.DataNotificaAvvisoDecretoUdienza));
        AddFieldWhen(
            error,
            fields,
            "notifica dell'avviso-decreto",
            nameof(PraticaDettaglioDto.DataNotificaAvvisoDecretoUdienza));
        AddFieldWhen(
            error,
            fields,
            "deposito dell'avviso",
            nameof(PraticaDettaglioDto.DataDepositoAvvisoDecretoNotificato));
        AddFieldWhen(
            error,
            fields,
            "deposito dell'avviso-decreto",
            nameof(PraticaDettaglioDto.DataDepositoAvvisoDecretoNotificato));
        return [.. fields];
    }
    private static void AddFieldWhen(
        string error,
        ISet<string> fields,
        string text,
        string field)
    {
        // The comparison ignores case and follows the current culture, so "Precetto" matches
        // "precetto".
        if (error.Contains(text, StringComparison.CurrentCultureIgnoreCase))
        {
            fields.Add(field);
        }
    }
    /// <summary>
    /// Write paths and GetAsync return this for any exception, not only connection failures.
    /// </summary>
    private static UiOperationResult<PraticaDettaglioDto> DatabaseError() => UiOperationResult<PraticaDettaglioDto>.Failed("Operazione non completata. Verifica la connessione al database.");
}
