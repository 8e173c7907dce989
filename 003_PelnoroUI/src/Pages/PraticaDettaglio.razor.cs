/*
 * Edits one enforcement proceeding of the type given by TipoProcedura: a new one when Oid is zero
 * or less, otherwise the one loaded by Oid. Each parameter set calls LoadAsync, which fills a
 * SalvaPraticaRequest model bound to a fresh EditContext. Field edits mark the form dirty and drop
 * matching server validation errors. SaveInternalAsync runs local checks and a deadline warning,
 * creates or updates through IPraticheUiService, and rebuilds the model from the returned detail.
 * Archive and delete toggles refresh only the flags and version. Computed properties turn the
 * model's dates into legal deadlines, the current phase and the next deadline, and a navigation
 * guard asks for confirmation while there are unsaved edits.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components.Web;
using Pelnoro.Shared.Auth;
using Pelnoro.Shared.Fascicoli;
using Pelnoro.Shared.Pratiche;
using Pelnoro.UI.Services;

namespace Pelnoro.UI.Pages;

[Authorize]
[Route("/pratiche/nuova")]
[Route("/pratiche/{Oid:int}")]
public partial class PraticaDettaglio : ComponentBase, IDisposable
{
    /// <summary>
    /// Selects the procedure type; it drives IsMobiliare, the paths and titles, and LoadAsync
    /// rejects a loaded record whose type differs.
    /// </summary>
    [Parameter]
    public string TipoProcedura { get; set; } = "PIGNORAMENTO_PRESSO_TERZI";
    [Parameter]
    public int Oid { get; set; }
    /// <summary>
    /// Read from the fascicoloOid query value and used only when creating. A positive value
    /// preselects that fascicolo, locks the switch and leaves its Affido count unknown until
    /// UpdateFascicoloAffidiCount reports it.
    /// </summary>
    [Parameter]
    [SupplyParameterFromQuery(Name = "fascicoloOid")]
    public int FascicoloOid { get; set; }
    private bool IsMobiliare
        => TipoProcedura == "PIGNORAMENTO_MOBILIARE";
    /// <summary>
    /// Carries the type in the query so that closing after a save returns to the list for the same
    /// procedure type.
    /// </summary>
    private string ListPath
        => $"/?tipo={TipoProcedura}";
    private string DetailPath
        => IsMobiliare ? "/pignoramenti-mobiliari" : "/pratiche";
    private string DetailTitle
        => IsMobiliare ? "Pignoramento mobiliare" : "Pratica";
    private string NewDetailTitle
        => IsMobiliare ? "Nuovo pignoramento mobiliare" : "Nuova pratica";
    /// <summary>
    /// Falls back to the number typed for the fascicolo being created, as long as no saved detail
    /// is loaded.
    /// </summary>
    private string DisplayNumeroArchivio
        => detail?.NumeroArchivio ?? newFascicolo.NumeroArchivio;
    /// <summary>
    /// Ten calendar days after the precetto notification, with no weekend shift; null while that
    /// date is empty.
    /// </summary>
    private DateOnly? TerminePagamentoPrecetto
        => model.DataNotificaPrecetto?.AddDays(10);

    /// <summary>
    /// Ninety calendar days after the precetto notification; DataPerenzioneProrogata extends it.
    /// </summary>
    private DateOnly? DataPerenzionePrecetto
        => model.DataNotificaPrecetto?.AddDays(90);

    /// <summary>
    /// Days between sending the 492-bis request and getting its verbale back, from DayNumber
    /// values; for example 130 − 100 = 30. Null unless both dates are set.
    /// </summary>
    private int? GiorniSospensione
        => model.DataInvioIstanza492Bis.HasValue
           && model.DataRestituzioneVerbale492Bis.HasValue
            ? model.DataRestituzioneVerbale492Bis.Value.DayNumber
                - model.DataInvioIstanza492Bis.Value.DayNumber
            : null;

    /// <summary>
    /// Ten days after the 492-bis verbale is returned. GetPreviewDeadline shows it once the payment
    /// term no longer applies.
    /// </summary>
    private DateOnly? TermineSceltaBeni
        => model.DataRestituzioneVerbale492Bis?.AddDays(10);

    /// <summary>
    /// Extends the perenzione by the suspension days, for example notification day + 90 + 30 = day
    /// + 120. Needs the precetto notification and both 492-bis dates.
    /// </summary>
    private DateOnly? DataPerenzioneProrogata
        => DataPerenzionePrecetto.HasValue && GiorniSospensione.HasValue
            ? DataPerenzionePrecetto.Value.AddDays(GiorniSospensione.Value)
            : null;

    /// <summary>
    /// Forty-five days from the start of the pignoramento. For the mobiliare type the start is the
    /// request date; otherwise the UNEP goods-choice date wins over the deed date when both are
    /// set.
    /// </summary>
    private DateOnly? TermineArt497Cpc
    {
        get
        {
            var riferimento = IsMobiliare
                ? model.DataInvioIstanzaPignoramentoMobiliare
                : model.DataComunicazioneSceltaBeniUnep ?? model.DataInvioAttoPignoramentoUnep;
            return riferimento?.AddDays(45);
        }
    }

    /// <summary>
    /// Counts from the return of the pignoramento verbale: 15 days for the mobiliare type, 30 for
    /// the others.
    /// </summary>
    private DateOnly? TermineIscrizioneRuolo
        => model.DataRestituzioneVerbalePignoramento?.AddDays(IsMobiliare ? 15 : 30);

    /// <summary>
    /// Thirty days before the hearing, moved back to Friday if that falls on a weekend.
    /// SaveInternalAsync compares the notification date against it.
    /// </summary>
    private DateOnly? TermineNotificaAvviso
        => model.DataUdienza.HasValue
            ? SubtractCalendarDaysAndMoveToFriday(model.DataUdienza.Value, 30)
            : null;
    /// <summary>
    /// Ten days before the hearing, with the same move back to Friday.
    /// </summary>
    private DateOnly? TermineDepositoAvviso
        => model.DataUdienza.HasValue
            ? SubtractCalendarDaysAndMoveToFriday(model.DataUdienza.Value, 10)
            : null;
    [Inject]
    private IPelnoroUiSession AuthState { get; set; } = default!;
    [Inject]
    private IPelnoroUiNavigation Navigation { get; set; } = default!;
    [Inject]
    private IPraticheUiService ApiClient { get; set; } = default!;

    /// <summary>
    /// Recreated by each SetModel so that it always wraps the current model instance.
    /// </summary>
    private EditContext? editContext;
    private Pelnoro.Shared.Pratiche.PraticaDettaglioDto? detail;
    private string? loadError;
    private SalvaPraticaRequest model = new();
    /// <summary>
    /// The fascicolo created together with a new record. It is attached as model.NuovoFascicolo
    /// only while model.FascicoloOid is zero or less.
    /// </summary>
    private CreaFascicoloRequest newFascicolo = new();
    /// <summary>
    /// Holds "scelta", "atto" or empty and records which of the two mutually exclusive UNEP dates
    /// is in use.
    /// </summary>
    private string percorso = string.Empty;
    /// <summary>
    /// Messages shown in the page; HandleFieldChanged and ShowSaveErrorsAsync rebuild it from
    /// scratch.
    /// </summary>
    private readonly List<string> saveErrors = [];
    /// <summary>
    /// Server errors still attached to fields. Each one names its fields in Campi and stays until
    /// one of those fields is edited or a new save starts.
    /// </summary>
    private readonly List<ApiValidationError> activeServerValidationErrors = [];
    private ValidationMessageStore? serverValidationMessages;
    private IReadOnlyList<string> errorDialogMessages = [];
    private bool loading;
    private bool saving;
    private bool dirty;
    private bool archived;
    private bool eliminated;
    private bool archiveDialogOpen;
    private bool archiving;
    private bool deleteDialogOpen;
    private bool deleting;
    private bool errorDialogOpen;
    private bool navigationDialogOpen;
    private bool deadlineWarningDialogOpen;
    /// <summary>
    /// True only while ConfirmDeadlineWarningAsync re-enters the save, so the late-notification
    /// check lets that one save through.
    /// </summary>
    private bool skipDeadlineWarningOnce;
    private bool closeAfterDeadlineWarning;
    /// <summary>
    /// Count of Affido entries in the chosen fascicolo; -1 means not known yet. Only a known 0
    /// blocks saving with an existing fascicolo.
    /// </summary>
    private int fascicoloAffidiCount = -1;
    private bool allowFascicoloSwitch;
    /// <summary>
    /// Pending answer of the leave-page dialog, awaited by ConfirmNavigationIfDirtyAsync and
    /// completed by CompleteNavigation.
    /// </summary>
    private TaskCompletionSource<bool>? navigationDecision;
    private IDisposable? navigationGuard;

    private bool CanWrite => AuthState.CanWriteData;
    private bool IsAdmin => AuthState.IsAdmin;
    /// <summary>
    /// Archived, deleted or lacking write permission all make the form read-only; SaveInternalAsync
    /// repeats the same checks.
    /// </summary>
    private bool Locked => archived || eliminated || !CanWrite;
    /// <summary>
    /// Escape may cancel only for a saved record that is editable and has no save, archive or
    /// delete in progress.
    /// </summary>
    private bool CanCancelWithEscape
        => Oid > 0 && !Locked && !saving && !archiving && !deleting;
    private string CurrentPhaseDescription => DeterminePhaseDescription();
    /// <summary>
    /// Shows the date and label of the next deadline. With no deadline it shows "Nessuna" while the
    /// procedure is open and nothing once it is marked as defined.
    /// </summary>
    private string PreviewDeadlineText
    {
        get
        {
            var (deadline, label) = GetPreviewDeadline();
            return deadline.HasValue
                ? $"{deadline.Value:dd/MM/yyyy} · {label}"
                : !model.ProceduraDefinita ? "Nessuna" : string.Empty;
        }
    }
    /// <summary>
    /// Overdue when the deadline is before today, "soon" when it is 0 to 7 days away. For example,
    /// 7 days ahead gives the soon class and 8 days gives none.
    /// </summary>
    private string PreviewDeadlineClass
    {
        get
        {
            var (deadline, _) = GetPreviewDeadline();
            if (!deadline.HasValue)
            {
                return string.Empty;
            }

            var today = DateOnly.FromDateTime(DateTime.Today);
            return deadline.Value < today
                ? "deadline-text-overdue"
                : deadline.Value.DayNumber - today.DayNumber <= 7
                    ? "deadline-text-soon"
                    : string.Empty;
        }
    }

    /// <summary>
    /// Runs on every parameter set, so moving between route Oids, or from the new-record route to a
    /// saved one, reloads the whole state.
    /// </summary>
    protected override async Task OnParametersSetAsync()
        => await LoadAsync();

    /// <summary>
    /// The guard is registered once for the component's lifetime and released in Dispose.
    /// </summary>
    protected override void OnInitialized()
        => navigationGuard = Navigation.RegisterGuard(ConfirmNavigationIfDirtyAsync);

    private async Task LoadAsync()
    {
        loading = true;
        loadError = null;
        saveErrors.Clear();
        try
        {
                // New-record path. It resets the flags and the new fascicolo. The Affido count is
                // unknown (-1) when a fascicolo is preselected, and otherwise it is the empty new
                // list, which is 0.
                if (Oid <= 0)
                {
                    detail = null;
                    archived = false;
                    eliminated = false;
                    newFascicolo = new CreaFascicoloRequest();
                    fascicoloAffidiCount = FascicoloOid > 0 ? -1 : newFascicolo.Affidi.Count;
                    allowFascicoloSwitch = FascicoloOid <= 0;
                    percorso = string.Empty;
                    SetModel(new SalvaPraticaRequest
                    {
                        FascicoloOid = FascicoloOid,
                        TipoProcedura = TipoProcedura
                    });
                    return;
                }

                // On failure only loadError is set; the loaded state and model are left as they
                // were.
                var result = await ApiClient.GetAsync(Oid);
                if (!result.Success || result.Value is null)
                {
                    loadError = result.ErrorMessage;
                    return;
                }

                detail = result.Value;
                // A record opened under the wrong type's route is refused, and its flags and model
                // are not applied.
                if (detail.TipoProcedura != TipoProcedura)
                {
                    loadError = "La pratica appartiene a un altro tipo di pignoramento.";
                    return;
                }

                archived = detail.Archiviata;
                eliminated = detail.Eliminata;
                allowFascicoloSwitch = false;
                // Rebuilds the path from the saved dates, with the goods-choice date winning if
                // both happen to be present.
                percorso = detail.DataComunicazioneSceltaBeniUnep.HasValue
                    ? "scelta"
                    : detail.DataInvioAttoPignoramentoUnep.HasValue ? "atto" : string.Empty;
                SetModel(MapRequest(detail));
        }
        finally
        {
            loading = false;
        }
    }

    /// <summary>
    /// Detaches the handler from the old context before replacing it, so the discarded context does
    /// not keep marking the form dirty. The message store must belong to the new context, and dirty
    /// resets because the model now matches its source.
    /// </summary>
    private void SetModel(SalvaPraticaRequest value)
    {
        if (editContext is not null)
        {
            editContext.OnFieldChanged -= HandleFieldChanged;
        }

        model = value;
        editContext = new EditContext(model);
        serverValidationMessages = new ValidationMessageStore(editContext);
        activeServerValidationErrors.Clear();
        editContext.OnFieldChanged += HandleFieldChanged;
        dirty = false;
    }

    /// <summary>
    /// An edit marks the form dirty and removes every server error whose Campi list the edited
    /// field, using an ordinal match. saveErrors is then rebuilt from the remaining errors. For
    /// example, an error on fields A and B disappears once either one changes.
    /// </summary>
    private void HandleFieldChanged(object? sender, FieldChangedEventArgs args)
    {
        dirty = true;
        saveErrors.Clear();
        activeServerValidationErrors.RemoveAll(error
            => error.Campi.Contains(args.FieldIdentifier.FieldName, StringComparer.Ordinal));
        saveErrors.AddRange(activeServerValidationErrors
            .Select(error => error.Messaggio)
            .Distinct(StringComparer.CurrentCulture));
        RebuildServerValidationErrors();
        StateHasChanged();
    }

    /// <summary>
    /// Unlike SaveAndCloseAsync, this does not call EditContext.Validate first; only the checks in
    /// SaveInternalAsync and the server's reply apply.
    /// </summary>
    private Task SaveAsync()
        => SaveInternalAsync(false);

    /// <summary>
    /// Client-side validation failures are shown in the error popup and the request is not sent.
    /// </summary>
    private async Task SaveAndCloseAsync()
    {
        if (!editContext!.Validate())
        {
            await ShowValidationPopupAsync(editContext);
            return;
        }
        await SaveInternalAsync(true);
    }

    /// <summary>
    /// The order matters: old server errors are cleared, then the read-only state is checked, then
    /// the new fascicolo or the Affido count, then the late-notification warning, and the request
    /// is sent only after all of these pass.
    /// </summary>
    private async Task SaveInternalAsync(bool closeAfterSave)
    {
        ClearServerValidationErrors();
        if (!CanWrite || archived || eliminated)
        {
            await ShowSaveErrorAsync("La pratica è disponibile soltanto in lettura.");
            return;
        }
        if (model.FascicoloOid <= 0
            && !ValidateNewFascicolo(out var fascicoloErrors))
        {
            await ShowSaveErrorsAsync(fascicoloErrors);
            return;
        }
        if (model.FascicoloOid > 0 && fascicoloAffidiCount == 0)
        {
            await ShowSaveErrorAsync("Inserisci almeno un Affido nel Fascicolo.");
            return;
        }
        // A notification later than TermineNotificaAvviso pauses the save and opens a dialog,
        // remembering whether to close. Confirming re-enters this method with the skip flag set.
        if (model.DataNotificaAvvisoDecretoUdienza.HasValue
            && TermineNotificaAvviso.HasValue
            && model.DataNotificaAvvisoDecretoUdienza.Value > TermineNotificaAvviso.Value
            && !skipDeadlineWarningOnce)
        {
            closeAfterDeadlineWarning = closeAfterSave;
            deadlineWarningDialogOpen = true;
            return;
        }
        // Attaches the new fascicolo only when no existing one is selected, so a stale draft is
        // not sent along with an existing fascicolo.
        model.NuovoFascicolo = model.FascicoloOid <= 0 ? newFascicolo : null;
        saving = true;
        saveErrors.Clear();
        try
        {
            // Zero or less creates a record; a positive Oid updates the loaded one.
            var result = Oid <= 0
                ? await ApiClient.CreateAsync(model)
                : await ApiClient.UpdateAsync(Oid, model);
            if (!result.Success || result.Value is null)
            {
                // Field errors are attached to the form before the popup lists their messages.
                ApplyValidationErrors(result.ValidationErrors);
                await ShowSaveErrorsAsync(GetErrorMessages(result, "Salvataggio non riuscito."));
                return;
            }

            detail = result.Value;
            archived = detail.Archiviata;
            eliminated = detail.Eliminata;
            // Rebuilding from the server response clears dirty, so the navigation below passes the
            // leave guard without asking.
            SetModel(MapRequest(detail));
            if (closeAfterSave)
            {
                Navigation.NavigateTo(ListPath);
            }
            else if (Oid <= 0)
            {
                // Replaces the history entry of the new-record URL with the saved record's URL;
                // the parameter change reloads the record through LoadAsync.
                Navigation.NavigateTo($"{DetailPath}/{detail.Oid}", replace: true);
            }
        }
        finally
        {
            saving = false;
        }
    }

    /// <summary>
    /// The close flag is read before the flags are reset. The finally block ensures the next save
    /// runs the warning again, even if this one fails.
    /// </summary>
    private async Task ConfirmDeadlineWarningAsync()
    {
        var closeAfterSave = closeAfterDeadlineWarning;
        deadlineWarningDialogOpen = false;
        skipDeadlineWarningOnce = true;
        try
        {
            await SaveInternalAsync(closeAfterSave);
        }
        finally
        {
            skipDeadlineWarningOnce = false;
            closeAfterDeadlineWarning = false;
        }
    }

    private Task CancelDeadlineWarning()
    {
        deadlineWarningDialogOpen = false;
        closeAfterDeadlineWarning = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Refreshes the Affido count from the draft fascicolo so the existing-fascicolo check uses
    /// current data.
    /// </summary>
    private void MarkFascicoloDirty()
    {
        dirty = true;
        fascicoloAffidiCount = newFascicolo.Affidi.Count;
        saveErrors.Clear();
    }

    /// <summary>
    /// An oid of zero or less switches back to creating the draft fascicolo.
    /// </summary>
    private void FascicoloSelectionChanged(int oid)
    {
        model.FascicoloOid = oid;
        model.NuovoFascicolo = oid <= 0 ? newFascicolo : null;
        dirty = true;
        saveErrors.Clear();
    }

    private void UpdateFascicoloAffidiCount(int count)
        => fascicoloAffidiCount = count;

    /// <summary>
    /// Collects every problem rather than stopping at the first one, so the popup lists them all.
    /// </summary>
    private bool ValidateNewFascicolo(out IReadOnlyList<string> errors)
    {
        var messages = new List<string>();
        if (string.IsNullOrWhiteSpace(newFascicolo.NumeroArchivio))
        {
            messages.Add("Il numero archivio è obbligatorio.");
        }

        if (newFascicolo.DebitoriOid.Count == 0)
        {
            messages.Add("Seleziona almeno un debitore.");
        }

        if (newFascicolo.CreditoriOid.Count == 0)
        {
            messages.Add("Seleziona almeno un creditore.");
        }

        if (newFascicolo.PosizioneOid <= 0)
        {
            messages.Add("Seleziona una posizione.");
        }

        if (newFascicolo.Affidi.Count == 0)
        {
            messages.Add("Inserisci almeno un Affido nel Fascicolo.");
        }
        else if (newFascicolo.Affidi.Any(item
            => string.IsNullOrWhiteSpace(item.IdAffido) || item.DataAffido is null))
        {
            messages.Add("Ogni Affido deve avere ID Affido e data.");
        }

        // IDs are compared trimmed and case-insensitively, and blank IDs are skipped. For example,
        // "a1" and " A1 " count as duplicates.
        if (newFascicolo.Affidi
            .Where(item => !string.IsNullOrWhiteSpace(item.IdAffido))
            .GroupBy(item => item.IdAffido!.Trim(), StringComparer.OrdinalIgnoreCase)
            .Any(group => group.Count() > 1))
        {
            messages.Add("Gli ID Affido devono essere univoci all'interno del Fascicolo.");
        }

        errors = messages;
        return messages.Count == 0;
    }

    /// <summary>
    /// Clicking the active path again clears both UNEP dates. Choosing this path clears the deed
    /// date so that only one path keeps a date.
    /// </summary>
    private void SetPercorsoScelta()
    {
        if (percorso == "scelta")
        {
            ClearPercorso();
            return;
        }

        percorso = "scelta";
        model.DataInvioAttoPignoramentoUnep = null;
        dirty = true;
    }

    /// <summary>
    /// Mirror of SetPercorsoScelta: it clears the goods-choice date, or clears both dates when the
    /// path is already active.
    /// </summary>
    private void SetPercorsoAtto()
    {
        if (percorso == "atto")
        {
            ClearPercorso();
            return;
        }

        percorso = "atto";
        model.DataComunicazioneSceltaBeniUnep = null;
        dirty = true;
    }

    private void ClearPercorso()
    {
        percorso = string.Empty;
        model.DataComunicazioneSceltaBeniUnep = null;
        model.DataInvioAttoPignoramentoUnep = null;
        dirty = true;
    }

    private void AskArchiveChange()
    {
        saveErrors.Clear();
        archiveDialogOpen = true;
    }

    /// <summary>
    /// The dialog stays open while the request is running, so the result cannot arrive after it
    /// closed.
    /// </summary>
    private void CloseArchiveDialog()
    {
        if (!archiving)
        {
            archiveDialogOpen = false;
        }
    }

    /// <summary>
    /// Flips the current archived state and sends the loaded Versione. Only the flags and version
    /// are taken from the reply; copying the version into the model lets a later save of the form
    /// carry the new one.
    /// </summary>
    private async Task ApplyArchiveChangeAsync()
    {
        if (detail is null)
        {
            return;
        }

        archiving = true;
        saveErrors.Clear();
        try
        {
            var result = await ApiClient.SetArchivedAsync(detail.Oid, new AggiornaArchiviazionePraticaRequest
            {
                Archiviata = !archived,
                Versione = detail.Versione
            });
            if (!result.Success || result.Value is null)
            {
                await ShowSaveErrorsAsync(GetErrorMessages(result, "Operazione non riuscita."));
                archiveDialogOpen = false;
                return;
            }

            detail = result.Value;
            archived = detail.Archiviata;
            eliminated = detail.Eliminata;
            model.Versione = detail.Versione;
            // Unsaved edits stay in the form (and keep the leave guard) until they are saved.
            archiveDialogOpen = false;
        }
        finally
        {
            archiving = false;
        }
    }

    private void AskDeleteChange()
    {
        saveErrors.Clear();
        deleteDialogOpen = true;
    }

    private void CloseDeleteDialog()
    {
        if (!deleting)
        {
            deleteDialogOpen = false;
        }
    }

    /// <summary>
    /// Available only to administrators. It flips the deleted flag in the same way as the archive
    /// toggle, so a second call restores the record.
    /// </summary>
    private async Task ApplyDeleteChangeAsync()
    {
        if (detail is null || !IsAdmin)
        {
            return;
        }

        deleting = true;
        saveErrors.Clear();
        try
        {
            var result = await ApiClient.SetDeletedAsync(detail.Oid, new AggiornaEliminazionePraticaRequest
            {
                Eliminata = !eliminated,
                Versione = detail.Versione
            });
            if (!result.Success || result.Value is null)
            {
                await ShowSaveErrorsAsync(GetErrorMessages(result, "Operazione non riuscita."));
                deleteDialogOpen = false;
                return;
            }

            detail = result.Value;
            archived = detail.Archiviata;
            eliminated = detail.Eliminata;
            model.Versione = detail.Versione;
            // Unsaved edits stay in the form (and keep the leave guard) until they are saved.
            deleteDialogOpen = false;
        }
        finally
        {
            deleting = false;
        }
    }

    /// <summary>
    /// Wraps the guard for a LocationChangingContext and cancels the navigation when the user
    /// declines.
    /// </summary>
    private async Task ConfirmInternalNavigationAsync(LocationChangingContext context)
    {
        if (!await ConfirmNavigationIfDirtyAsync())
        {
            context.PreventNavigation();
        }
    }

    /// <summary>
    /// Returns at once if nothing is unsaved. Otherwise it opens the dialog, re-renders through
    /// InvokeAsync on the component's dispatcher, and waits until a button completes
    /// navigationDecision. RunContinuationsAsynchronously keeps this method from resuming inside
    /// the button handler's TrySetResult call.
    /// </summary>
    private async Task<bool> ConfirmNavigationIfDirtyAsync()
    {
        if (!dirty)
        {
            return true;
        }

        navigationDecision = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        navigationDialogOpen = true;
        await InvokeAsync(StateHasChanged);
        var confirmed = await navigationDecision.Task;
        navigationDecision = null;
        return confirmed;
    }

    private void ConfirmNavigation()
        => CompleteNavigation(true);

    private void CancelNavigation()
        => CompleteNavigation(false);

    /// <summary>
    /// TrySetResult does nothing when no decision is pending or it is already completed.
    /// </summary>
    private void CompleteNavigation(bool confirmed)
    {
        navigationDialogOpen = false;
        navigationDecision?.TrySetResult(confirmed);
    }

    /// <summary>
    /// Checks stages from the latest to the earliest and returns the first one whose date is set.
    /// For the non-mobiliare types, "Udienza" depends on the deposit date, not on DataUdienza.
    /// </summary>
    private string DeterminePhaseDescription()
    {
        if (model.ProceduraDefinita)
        {
            return "Procedura definita";
        }

        if (IsMobiliare)
        {
            if (model.DataUdienza.HasValue)
            {
                return "Udienza";
            }

            if (model.DataIscrizioneRuolo.HasValue)
            {
                return "Iscritta a ruolo";
            }

            if (model.DataRestituzioneVerbalePignoramento.HasValue)
            {
                return "Pignoramento restituito dall'UNEP";
            }

            if (model.DataInvioIstanzaPignoramentoMobiliare.HasValue)
            {
                return "Istanza pignoramento mobiliare inviata";
            }

            return model.DataNotificaPrecetto is null ? "Da avviare" : "Precetto notificato";
        }

        if (model.DataDepositoAvvisoDecretoNotificato.HasValue)
        {
            return "Udienza";
        }

        if (model.DataNotificaAvvisoDecretoUdienza.HasValue)
        {
            return "Avviso-decreto notificato";
        }

        if (model.DataIscrizioneRuolo.HasValue)
        {
            return "Iscritta a ruolo";
        }

        if (model.DataRestituzioneVerbalePignoramento.HasValue)
        {
            return "Pignoramento restituito dall'UNEP";
        }

        if (model.DataComunicazioneSceltaBeniUnep.HasValue
            || model.DataInvioAttoPignoramentoUnep.HasValue)
        {
            return "Pignoramento trasmesso all'UNEP";
        }

        if (model.DataRestituzioneVerbale492Bis.HasValue)
        {
            return "Verbale 492-bis restituito";
        }

        if (model.DataInvioIstanza492Bis.HasValue)
        {
            return "Istanza 492-bis inviata";
        }

        return model.DataNotificaPrecetto is null ? "Da avviare" : "Precetto notificato";
    }

    /// <summary>
    /// Returns nothing when the procedure is defined or the precetto is not notified. Before the
    /// pignoramento starts, it shows the payment term while today is on or before it and no 492-bis
    /// request exists; after that it shows the goods-choice term once the 492-bis verbale has
    /// returned, and otherwise the perenzione, extended when possible.
    /// </summary>
    private (DateOnly? Date, string? Label) GetPreviewDeadline()
    {
        if (model.ProceduraDefinita || model.DataNotificaPrecetto is null)
        {
            return (null, null);
        }

        var today = DateOnly.FromDateTime(DateTime.Today);
        var pignoramentoAvviato = IsMobiliare
            ? model.DataInvioIstanzaPignoramentoMobiliare is not null
            : model.DataComunicazioneSceltaBeniUnep is not null
              || model.DataInvioAttoPignoramentoUnep is not null;
        if (!pignoramentoAvviato)
        {
            if (TerminePagamentoPrecetto.HasValue
                && today <= TerminePagamentoPrecetto.Value
                && model.DataInvioIstanza492Bis is null)
            {
                return (TerminePagamentoPrecetto, "Termine pagamento precetto");
            }

            if (TermineSceltaBeni.HasValue)
            {
                return (TermineSceltaBeni, "Termine comunicazione scelta beni");
            }

            return (DataPerenzioneProrogata ?? DataPerenzionePrecetto, "Perenzione precetto");
        }
        // After the start: the art. 497 term until the verbale returns, then the registration
        // term. After registration, the mobiliare type shows the hearing; the others show
        // notification, then deposit, then the hearing.
        if (model.DataRestituzioneVerbalePignoramento is null)
        {
            return (TermineArt497Cpc, "ex art.497 CPC");
        }

        if (model.DataRestituzioneVerbalePignoramento is not null
            && model.DataIscrizioneRuolo is null)
        {
            return (TermineIscrizioneRuolo, "Termine iscrizione a ruolo");
        }

        if (model.DataIscrizioneRuolo is not null)
        {
            if (IsMobiliare)
            {
                return (model.DataUdienza, "Udienza");
            }

            if (model.DataNotificaAvvisoDecretoUdienza is null)
            {
                return (TermineNotificaAvviso, "Notifica avviso-decreto");
            }

            return model.DataDepositoAvvisoDecretoNotificato is null
                ? (TermineDepositoAvviso, "Deposito avviso-decreto")
                : (model.DataUdienza, "Udienza");
        }

        return (null, null);
    }

    private static string FormatDays(int? days)
        => days.HasValue ? $"{days.Value} giorni" : "—";

    /// <summary>
    /// Copies the saved detail into an edit request; NuovoFascicolo is left unset because the
    /// record already has a fascicolo.
    /// </summary>
    private static SalvaPraticaRequest MapRequest(PraticaDettaglioDto value)
        => new()
        {
            TipoProcedura = value.TipoProcedura,
            FascicoloOid = value.FascicoloOid,
            DataNotificaPrecetto = value.DataNotificaPrecetto,
            DataInvioIstanza492Bis = value.DataInvioIstanza492Bis,
            DataRestituzioneVerbale492Bis = value.DataRestituzioneVerbale492Bis,
            DataComunicazioneSceltaBeniUnep = value.DataComunicazioneSceltaBeniUnep,
            DataInvioAttoPignoramentoUnep = value.DataInvioAttoPignoramentoUnep,
            DataInvioIstanzaPignoramentoMobiliare = value.DataInvioIstanzaPignoramentoMobiliare,
            DataRestituzioneVerbalePignoramento = value.DataRestituzioneVerbalePignoramento,
            DataIscrizioneRuolo = value.DataIscrizioneRuolo,
            DataUdienza = value.DataUdienza,
            DataNotificaAvvisoDecretoUdienza = value.DataNotificaAvvisoDecretoUdienza,
            DataDepositoAvvisoDecretoNotificato = value.DataDepositoAvvisoDecretoNotificato,
            DichiarazioniTerzi = value.DichiarazioniTerzi,
            ProceduraDefinita = value.ProceduraDefinita,
            Note = value.Note,
            Versione = value.Versione,
            VersionePignoramento = value.VersionePignoramento
        };

    private void ClearServerValidationErrors()
    {
        activeServerValidationErrors.Clear();
        RebuildServerValidationErrors();
    }

    private void ApplyValidationErrors(IReadOnlyList<ApiValidationError> errors)
    {
        activeServerValidationErrors.Clear();
        activeServerValidationErrors.AddRange(errors);
        RebuildServerValidationErrors();
    }

    /// <summary>
    /// Rebuilds the store from scratch, adding each message once per distinct field. The
    /// FieldIdentifier uses the current model, so editContext must already have been set by
    /// SetModel.
    /// </summary>
    private void RebuildServerValidationErrors()
    {
        serverValidationMessages?.Clear();
        foreach (var error in activeServerValidationErrors)
        {
            foreach (var field in error.Campi.Distinct(StringComparer.Ordinal))
            {
                serverValidationMessages?.Add(new FieldIdentifier(model, field), error.Messaggio);
            }
        }

        editContext!.NotifyValidationStateChanged();
    }

    /// <summary>
    /// Field-level messages take priority. Without them the result is a single general message, or
    /// the fallback when that message is null.
    /// </summary>
    private static IReadOnlyList<string> GetErrorMessages(
        UiOperationResult<PraticaDettaglioDto> result,
        string fallback)
        => result.ValidationErrors.Count == 0
            ? [result.ErrorMessage ?? fallback]
            : result.ValidationErrors
                .Select(item => item.Messaggio)
                .Distinct(StringComparer.CurrentCulture)
                .ToArray();

    private Task ShowSaveErrorAsync(string message)
        => ShowSaveErrorsAsync([message]);

    /// <summary>
    /// Removes blank and duplicate messages. The dialog opens only if something is left, and the
    /// work is synchronous despite the Task return type.
    /// </summary>
    private Task ShowSaveErrorsAsync(IEnumerable<string> messages)
    {
        var visibleMessages = messages
            .Where(message => !string.IsNullOrWhiteSpace(message))
            .Distinct(StringComparer.CurrentCulture)
            .ToArray();
        saveErrors.Clear();
        saveErrors.AddRange(visibleMessages);
        errorDialogMessages = visibleMessages;
        errorDialogOpen = visibleMessages.Length > 0;
        StateHasChanged();
        return Task.CompletedTask;
    }

    private Task ShowValidationPopupAsync(EditContext context)
    {
        var messages = context
            .GetValidationMessages()
            .Distinct(StringComparer.CurrentCulture)
            .ToArray();
        return ShowSaveErrorsAsync(messages);
    }

    private void CloseErrorDialog()
        => errorDialogOpen = false;

    /// <summary>
    /// Steps back from a weekend: Sunday moves back 2 days and Saturday 1. For example, 30 days
    /// before a Monday is a Saturday, which becomes the Friday before it.
    /// </summary>
    private static DateOnly SubtractCalendarDaysAndMoveToFriday(
        DateOnly date,
        int days)
    {
        var candidate = date.AddDays(-days);
        return candidate.DayOfWeek switch
        {
            DayOfWeek.Sunday => candidate.AddDays(-2),
            DayOfWeek.Saturday => candidate.AddDays(-1),
            _ => candidate
        };
    }

    /// <summary>
    /// Releases the navigation guard and detaches the field handler, so a disposed page no longer
    /// reacts to navigation or edits.
    /// </summary>
    public void Dispose()
    {
        navigationGuard?.Dispose();
        if (editContext is not null)
        {
            editContext.OnFieldChanged -= HandleFieldChanged;
        }
    }
}
