/*
 * Renders a tabbed panel for one Fascicolo, with identification fields, linked procedures and
 * Affidi, and works in two modes. When FascicoloOid is positive, it loads the record through
 * IFascicoliUiService and saves identification and Affido edits straight to the server. When
 * FascicoloOid is zero or less, it edits the parent's PendingFascicolo in place and raises
 * PendingFascicoloChanged after each edit. In that pending mode, with AllowFascicoloSwitch set,
 * each identification edit schedules a debounced search for existing Fascicoli that the user can
 * switch to, and the pending selection is snapshotted so it can be restored. Unsaved edits on a
 * loaded Fascicolo are held back by a NavigationLock and by a guard registered on
 * IPelnoroUiNavigation, and both wait on the same confirmation dialog. Every server response
 * replaces the whole fascicolo DTO and copies its Versione into identification, so later saves
 * send the latest version.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Pelnoro.Shared.Anagrafiche;
using Pelnoro.Shared.Fascicoli;
using Pelnoro.Shared.Pratiche;
using Pelnoro.UI.Components.Pratiche;
using Pelnoro.UI.Components.Shared;
using Pelnoro.UI.Services;

namespace Pelnoro.UI.Components.Fascicoli;

/// <summary>
/// Implements IDisposable so Dispose can release the navigation guard and cancel a debounced match
/// search that is still running.
/// </summary>
public class FascicoloPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Selects the mode: positive means loaded, zero or less means pending. OnParametersSetAsync
    /// reloads whenever this differs from loadedFascicoloOid.
    /// </summary>
    [Parameter]
    public int FascicoloOid { get; set; }

    /// <summary>
    /// Raised with a match's Oid after UseFascicoloAsync has loaded it, and with 0 by
    /// ReturnToNewFascicoloAsync. With FascicoloOid it forms a two-way binding pair.
    /// </summary>
    [Parameter]
    public EventCallback<int> FascicoloOidChanged { get; set; }

    /// <summary>
    /// Together with CurrentProcedureType, identifies the procedure the host page is showing. A
    /// value of zero or less, combined with a positive FascicoloOid, locks the identification
    /// fields.
    /// </summary>
    [Parameter]
    public int CurrentProcedureOid { get; set; }

    [Parameter]
    public string CurrentProcedureType { get; set; } = string.Empty;

    /// <summary>
    /// Owned by the parent and mutated directly by this panel: NumeroArchivio, PosizioneOid, the
    /// subject id lists and Affidi. If it is null in pending mode, those writes are skipped.
    /// </summary>
    [Parameter]
    public CreaFascicoloRequest? PendingFascicolo { get; set; }

    [Parameter]
    public EventCallback PendingFascicoloChanged { get; set; }

    /// <summary>
    /// Raised only in loaded mode, after a successful load, Affido save or Affido delete. Adding or
    /// removing pending Affidi does not raise it.
    /// </summary>
    [Parameter]
    public EventCallback<int> AffidiCountChanged { get; set; }

    /// <summary>
    /// Turns on the match search and match cards in pending mode. When a positive id is present, it
    /// also shows the button that returns to a new Fascicolo.
    /// </summary>
    [Parameter]
    public bool AllowFascicoloSwitch { get; set; }

    /// <summary>
    /// CanWriteData gates every editing control and the save, add and delete buttons.
    /// </summary>
    [Inject]
    private IPelnoroUiSession AuthState { get; set; } = default!;

    [Inject]
    private IPelnoroUiNavigation Navigation { get; set; } = default!;

    [Inject]
    private IPosizioniUiService PosizioniClient { get; set; } = default!;

    [Inject]
    private IAnagraficheUiService SoggettiClient { get; set; } = default!;

    [Inject]
    private IFascicoliUiService ApiClient { get; set; } = default!;

    /// <summary>
    /// Last DTO returned by the server. Each successful load, save or delete replaces it whole. It
    /// stays null in pending mode and until the first load succeeds.
    /// </summary>
    private FascicoloDettaglioDto? fascicolo;
    /// <summary>
    /// Editable copy of the loaded identification, sent by SaveIdentificationAsync. Its Versione is
    /// re-copied from fascicolo after every Affido save or delete, because those also change the
    /// server version; without that, the next identification save would send an old version.
    /// </summary>
    private SalvaIdentificazioneFascicoloRequest identification = new();
    private FascicoloTab activeTab = FascicoloTab.Identificazione;
    /// <summary>
    /// Live selections shown by the subject editors in both modes. SyncIdentificationSubjects
    /// projects them into id lists on identification or PendingFascicolo.
    /// </summary>
    private readonly List<AnagraficaOption> debitoriSelezionati = [];
    private readonly List<AnagraficaOption> creditoriSelezionati = [];
    /// <summary>
    /// Copy of the pending selection taken before a match is loaded, because a successful LoadAsync
    /// overwrites the selected lists. ReturnToNewFascicoloAsync restores from these.
    /// </summary>
    private readonly List<AnagraficaOption> pendingDebitoriSnapshot = [];
    private readonly List<AnagraficaOption> pendingCreditoriSnapshot = [];
    /// <summary>
    /// Candidate Fascicoli shown as cards in pending mode. Each finished search clears and refills
    /// it.
    /// </summary>
    private readonly List<FascicoloCorrispondenzaDto> matches = [];
    /// <summary>
    /// Oids dismissed with "Ignora il suggerimento". Later results drop them unless
    /// NumeroArchivioEsatto is set. ResetIgnoredMatchesWhenEmpty clears the set.
    /// </summary>
    private readonly HashSet<int> ignoredMatches = [];
    /// <summary>
    /// Replaced on every scheduled search. Cancelling the previous source stops its delay, so only
    /// the most recently scheduled search can fill matches.
    /// </summary>
    private CancellationTokenSource? matchCancellation;
    /// <summary>
    /// Pending answer of the unsaved-changes dialog. CompleteNavigation resolves it, and
    /// ConfirmNavigationIfDirtyAsync awaits it.
    /// </summary>
    private TaskCompletionSource<bool>? navigationDecision;
    /// <summary>
    /// Inline editor for one Affido in loaded mode. Oid 0 means a new Affido, rendered above the
    /// list; any other Oid replaces the row with that Oid. Null means no row is being edited.
    /// </summary>
    private AffidoEditor? editor;
    /// <summary>
    /// Non-null opens the delete confirmation dialog for this Affido.
    /// </summary>
    private AffidoDto? pendingAffidoDeletion;
    /// <summary>
    /// Registration returned by Navigation.RegisterGuard in OnInitialized, disposed in Dispose.
    /// </summary>
    private IDisposable? navigationGuard;
    /// <summary>
    /// Oid whose data is currently shown. It is set only after a successful load, so a failed load
    /// leaves it unequal to FascicoloOid, and the next parameter update tries again.
    /// </summary>
    private int loadedFascicoloOid;
    /// <summary>
    /// Makes the pending-mode reset in InitializePendingIdentification run at most once per
    /// component instance.
    /// </summary>
    private bool pendingInitialized;
    private bool loading;
    private bool newMenuOpen;
    private bool savingAffido;
    private bool savingIdentification;
    private bool deletingAffido;
    private bool navigationDialogOpen;
    /// <summary>
    /// Both flags matter only when FascicoloOid is positive. They feed the NavigationLock and
    /// ConfirmNavigationIfDirtyAsync.
    /// </summary>
    private bool affidoDirty;
    private bool identificationDirty;
    private string? error;
    private string posizioneText = string.Empty;
    /// <summary>
    /// Posizione label saved together with the subject snapshots, so it can be restored after
    /// leaving a chosen match.
    /// </summary>
    private string pendingPosizioneText = string.Empty;
    private string? affidoError;
    private string? identificationError;

    /// <summary>
    /// True whenever switching is allowed and a positive id is bound, which includes after a match
    /// was chosen. It shows the "Crea un nuovo Fascicolo" button.
    /// </summary>
    private bool UsingSuggestedFascicolo => AllowFascicoloSwitch && FascicoloOid > 0;
    /// <summary>
    /// A saved Fascicolo attached to a procedure that has no Oid yet. Identification is read-only
    /// in this case, and the save button is hidden.
    /// </summary>
    private bool UsingExistingFascicoloForNewProcedure => CurrentProcedureOid <= 0 && FascicoloOid > 0;
    private bool IdentificationLocked => !AuthState.CanWriteData || UsingExistingFascicoloForNewProcedure;
    /// <summary>
    /// False while fascicolo is null. Once any procedure has Tipo "RICORSO_DECRETO_INGIUNTIVO", the
    /// matching menu item is disabled.
    /// </summary>
    private bool HasRicorso => fascicolo?.Procedure.Any(static item => item.Tipo == "RICORSO_DECRETO_INGIUNTIVO") ?? false;
    /// <summary>
    /// Counts from the current mode's source: the pending request in pending mode, the loaded DTO
    /// otherwise. Before a load completes in loaded mode it is 0, so the delete buttons stay
    /// disabled.
    /// </summary>
    private int AffidiCount => FascicoloOid <= 0
        ? PendingFascicolo?.Affidi.Count ?? 0
        : fascicolo?.Affidi.Count ?? 0;
    /// <summary>
    /// Same mode split as AffidiCount. A pending NumeroArchivio lives on the parent's request; a
    /// loaded one lives on identification.
    /// </summary>
    private string IdentificationNumeroArchivio => FascicoloOid <= 0
        ? PendingFascicolo?.NumeroArchivio ?? ""
        : identification.NumeroArchivio;
    private int IdentificationPosizioneOid => FascicoloOid <= 0
        ? PendingFascicolo?.PosizioneOid ?? 0
        : identification.PosizioneOid;

    /// <summary>
    /// Sequence numbers are literal constants per call site, which the RenderTreeBuilder diff
    /// relies on. Any new element needs its own fixed number within the same method, never a
    /// computed one.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<NavigationLock>(0);
        // The browser asks for confirmation on external navigation only while a loaded Fascicolo
        // has unsaved edits. Internal navigation always reaches ConfirmInternalNavigationAsync,
        // which lets it through when nothing is dirty.
        builder.AddComponentParameter(1, "ConfirmExternalNavigation", FascicoloOid > 0 && (affidoDirty || identificationDirty));
        builder.AddComponentParameter(2, "OnBeforeInternalNavigation", EventCallback.Factory.Create<LocationChangingContext>(this, ConfirmInternalNavigationAsync));
        builder.CloseComponent();

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "fascicolo-panel");
        builder.AddContent(5, RenderHeader);
        builder.AddContent(6, RenderTabs);
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "fascicolo-tab-content");
        // Only the active tab's markup is produced. Field values live in component fields, so
        // switching tabs does not lose them.
        if (activeTab == FascicoloTab.Identificazione) builder.AddContent(9, RenderIdentificationTab);
        else if (activeTab == FascicoloTab.Procedure) builder.AddContent(10, RenderProcedureTab);
        else builder.AddContent(11, RenderAffidiTab);
        builder.CloseElement();
        builder.CloseElement();

        // Opens whenever pendingAffidoDeletion is set. Busy mirrors deletingAffido while the
        // delete request runs.
        builder.OpenComponent<ConfirmDialog>(12);
        builder.AddComponentParameter(13, "Open", pendingAffidoDeletion is not null);
        builder.AddComponentParameter(14, "Title", "Elimina Affido");
        builder.AddComponentParameter(15, "Message", pendingAffidoDeletion is null ? string.Empty : $"Eliminare l'Affido {pendingAffidoDeletion.IdAffido}?");
        builder.AddComponentParameter(16, "ConfirmLabel", "Elimina");
        builder.AddComponentParameter(17, "ConfirmButtonClass", "danger-button");
        builder.AddComponentParameter(18, "Busy", deletingAffido);
        builder.AddComponentParameter(19, "OnConfirm", EventCallback.Factory.Create(this, ApplyDeleteAffidoAsync));
        builder.AddComponentParameter(20, "OnCancel", EventCallback.Factory.Create(this, CancelDeleteAffido));
        builder.CloseComponent();

        // Opened by ConfirmNavigationIfDirtyAsync. Its confirm and cancel buttons resolve the
        // awaited navigationDecision with true or false.
        builder.OpenComponent<ConfirmDialog>(21);
        builder.AddComponentParameter(22, "Open", navigationDialogOpen);
        builder.AddComponentParameter(23, "Title", "Modifiche non salvate");
        builder.AddComponentParameter(24, "Message", "Ci sono modifiche al Fascicolo non salvate. Vuoi uscire e perderle?");
        builder.AddComponentParameter(25, "ConfirmLabel", "Esci senza salvare");
        builder.AddComponentParameter(26, "ConfirmButtonClass", "danger-button");
        builder.AddComponentParameter(27, "OnConfirm", EventCallback.Factory.Create(this, ConfirmNavigation));
        builder.AddComponentParameter(28, "OnCancel", EventCallback.Factory.Create(this, CancelNavigation));
        builder.CloseComponent();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "fascicolo-panel-header");
        builder.OpenElement(2, "div");
        builder.AddMarkupContent(3, "<h2>Fascicolo</h2>");
        builder.OpenElement(4, "p");
        builder.AddAttribute(5, "class", "muted");
        // The subtitle shows the bound id, so right after a match is chosen it shows that match's
        // Oid.
        builder.AddContent(6, FascicoloOid > 0 ? $"Fascicolo {FascicoloOid}" : "Nuovo Fascicolo");
        builder.CloseElement();
        builder.CloseElement();
        // Leaving a chosen match goes back to pending mode with the earlier selection restored.
        if (UsingSuggestedFascicolo)
        {
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "type", "button");
            builder.AddAttribute(9, "class", "secondary-button inline");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReturnToNewFascicoloAsync));
            builder.AddContent(11, "Crea un nuovo Fascicolo");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderTabs(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fascicolo-tabs");
        builder.AddAttribute(2, "role", "tablist");
        builder.AddAttribute(3, "aria-label", "Contenuto del Fascicolo");
        // Identificazione passes null for the count, so it gets no badge. Procedure shows 0 until
        // a Fascicolo is loaded.
        builder.AddContent(4, b => RenderTab(b, FascicoloTab.Identificazione, "Identificazione", null));
        builder.AddContent(5, b => RenderTab(b, FascicoloTab.Procedure, "Procedure", fascicolo?.Procedure.Count ?? 0));
        builder.AddContent(6, b => RenderTab(b, FascicoloTab.Affidi, "Affidi", AffidiCount));
        builder.CloseElement();
    }

    private void RenderTab(RenderTreeBuilder builder, FascicoloTab tab, string label, int? count)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "role", "tab");
        builder.AddAttribute(3, "aria-selected", activeTab == tab ? "true" : "false");
        builder.AddAttribute(4, "class", activeTab == tab ? "active" : null);
        // Each closure captures its own tab argument, so every button selects the tab it was
        // rendered for.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => activeTab = tab));
        builder.AddContent(6, label);
        if (count.HasValue)
        {
            builder.AddContent(7, " ");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "tab-count");
            builder.AddContent(10, count.Value);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderIdentificationTab(RenderTreeBuilder builder)
    {
        // While loading, or after a load error, the whole form is replaced, so nothing can be
        // edited against a partly loaded record.
        if (loading)
        {
            builder.AddMarkupContent(0, "<p class=\"status-message\">Caricamento Fascicolo…</p>");
            return;
        }

        if (!string.IsNullOrWhiteSpace(error))
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "alert");
            builder.AddContent(3, error);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "practice-fields identity-grid fascicolo-identification-grid");
        builder.OpenElement(6, "label");
        builder.AddAttribute(7, "class", "field");
        builder.AddMarkupContent(8, "<span>Numero archivio</span>");
        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "type", "text");
        builder.AddAttribute(11, "maxlength", "80");
        builder.AddAttribute(12, "value", IdentificationNumeroArchivio);
        builder.AddAttribute(13, "disabled", IdentificationLocked);
        // oninput fires on every keystroke, so in pending mode each character restarts the 450 ms
        // match-search delay.
        builder.AddAttribute(14, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeNumeroArchivio));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddContent(15, b => RenderSoggettiEditor(b, "Debitori", "Debitore", debitoriSelezionati, AddDebitore, RemoveDebitore));
        builder.AddContent(16, b => RenderSoggettiEditor(b, "Creditori", "Creditore", creditoriSelezionati, AddCreditore, RemoveCreditore));
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "subject-field");
        builder.OpenComponent<AnagraficaSelector>(19);
        builder.AddComponentParameter(20, "Label", "Posizione");
        builder.AddComponentParameter(21, "Placeholder", "");
        // The selected id comes from the current mode's source, and the text from posizioneText.
        // PosizioneChanged keeps both in step.
        builder.AddComponentParameter(22, "SelectedOid", IdentificationPosizioneOid);
        builder.AddComponentParameter(23, "SelectedText", posizioneText);
        builder.AddComponentParameter(24, "Disabled", IdentificationLocked);
        builder.AddComponentParameter(25, "Invalid", false);
        builder.AddComponentParameter(26, "SearchAsync", new Func<string, Task<IReadOnlyList<AnagraficaOption>>>(SearchPosizioniAsync));
        builder.AddComponentParameter(27, "CreateAsync", new Func<string, Task<AnagraficaCreateResult>>(CreatePosizioneAsync));
        builder.AddComponentParameter(28, "SelectedChanged", EventCallback.Factory.Create<AnagraficaOption>(this, PosizioneChanged));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(identificationError))
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "alert fascicolo-identification-alert");
            builder.AddContent(31, identificationError);
            builder.CloseElement();
        }

        // The save button exists only in loaded mode with write access, and not when an existing
        // Fascicolo is attached to an unsaved procedure.
        if (FascicoloOid > 0 && !UsingExistingFascicoloForNewProcedure && AuthState.CanWriteData)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "fascicolo-identification-actions");
            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "type", "button");
            builder.AddAttribute(36, "class", "primary-button inline");
            // Disabled until an edit sets identificationDirty, and while a save is running.
            builder.AddAttribute(37, "disabled", !identificationDirty || savingIdentification);
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveIdentificationAsync));
            builder.AddContent(39, savingIdentification ? "Salvataggio…" : "Salva identificazione");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Match cards appear only in pending mode with switching allowed. Choosing one sets a
        // positive id, which hides this block.
        if (AllowFascicoloSwitch && FascicoloOid <= 0 && matches.Count > 0)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "fascicolo-match-area");
            builder.AddMarkupContent(42, "<div class=\"fascicolo-match-heading\"><strong>Fascicoli esistenti trovati</strong> <span>Verifica se la nuova procedura appartiene a uno di questi Fascicoli.</span></div>");
            foreach (var match in matches)
            {
                // A foreach variable is fresh on each iteration, so every card's closure refers to
                // its own match.
                builder.AddContent(43, b => RenderMatch(b, match));
            }
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Items is the live list, not a copy. The added and removed callbacks update it and then run
    /// IdentificationChanged.
    /// </summary>
    private void RenderSoggettiEditor(RenderTreeBuilder builder, string label, string singularLabel, List<AnagraficaOption> items,
        Action<AnagraficaOption> added, Action<int> removed)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "subject-field");
        builder.OpenComponent<SoggettiMultipliEditor>(2);
        builder.AddComponentParameter(3, "Label", label);
        builder.AddComponentParameter(4, "SingularLabel", singularLabel);
        builder.AddComponentParameter(5, "Items", items);
        builder.AddComponentParameter(6, "Disabled", IdentificationLocked);
        builder.AddComponentParameter(7, "Invalid", false);
        builder.AddComponentParameter(8, "SearchAsync", new Func<string, Task<IReadOnlyList<AnagraficaOption>>>(SearchSoggettiAsync));
        builder.AddComponentParameter(9, "CreateAsync", new Func<string, Task<AnagraficaCreateResult>>(CreateSoggettoAsync));
        builder.AddComponentParameter(10, "ItemAdded", EventCallback.Factory.Create<AnagraficaOption>(this, added));
        builder.AddComponentParameter(11, "ItemRemoved", EventCallback.Factory.Create<int>(this, removed));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderMatch(RenderTreeBuilder builder, FascicoloCorrispondenzaDto match)
    {
        builder.OpenElement(0, "article");
        // Exact NumeroArchivio matches get the "exact" class. When NumeroArchivioEsatto is false,
        // the concatenation adds nothing after the trailing space.
        builder.AddAttribute(1, "class", "fascicolo-match-card " + (match.NumeroArchivioEsatto ? "exact" : null));
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "fascicolo-match-data");
        builder.OpenElement(4, "strong");
        builder.AddContent(5, $"Fascicolo {match.Oid}");
        builder.CloseElement();
        builder.OpenElement(6, "span");
        builder.AddMarkupContent(7, "<b>Numero archivio:</b> ");
        builder.AddContent(8, match.NumeroArchivio);
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddMarkupContent(10, "<b>Debitori:</b> ");
        builder.AddContent(11, FormatSubjects(match.Debitori));
        builder.CloseElement();
        builder.OpenElement(12, "span");
        builder.AddMarkupContent(13, "<b>Creditori:</b> ");
        builder.AddContent(14, FormatSubjects(match.Creditori));
        builder.CloseElement();
        builder.OpenElement(15, "span");
        builder.AddMarkupContent(16, "<b>Posizione:</b> ");
        builder.AddContent(17, match.Posizione);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "fascicolo-match-message");
        builder.OpenElement(20, "span");
        builder.AddContent(21, match.NumeroArchivioEsatto
            ? "Questo numero archivio appartiene già a un Fascicolo."
            : "Il Fascicolo è uguale o molto simile ai dati inseriti.");
        builder.CloseElement();
        builder.OpenElement(22, "div");
        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "type", "button");
        builder.AddAttribute(25, "class", "primary-button inline");
        // Choosing a card loads that Fascicolo. On failure the message goes to
        // identificationError, and the cards stay.
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UseFascicoloAsync(match)));
        builder.AddContent(27, "Usa questo Fascicolo");
        builder.CloseElement();
        // Exact matches offer no ignore button, which agrees with the search filter that keeps
        // them even after they were ignored.
        if (!match.NumeroArchivioEsatto)
        {
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "type", "button");
            builder.AddAttribute(30, "class", "secondary-button inline");
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => IgnoreMatch(match)));
            builder.AddContent(32, "Ignora il suggerimento");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderProcedureTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fascicolo-toolbar");
        builder.AddMarkupContent(2, "<span class=\"muted\">Procedure collegate allo stesso Fascicolo</span>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "procedure-create");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "class", "primary-button inline fascicolo-action-button");
        // Disabled in pending mode, since the routes reached from this menu carry the current
        // FascicoloOid in their query string.
        builder.AddAttribute(8, "disabled", FascicoloOid <= 0 || !AuthState.CanWriteData);
        builder.AddAttribute(9, "aria-expanded", newMenuOpen ? "true" : "false");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNewMenu));
        builder.AddContent(11, "Nuovo ");
        builder.AddMarkupContent(12, "<span aria-hidden=\"true\">▾</span>");
        builder.CloseElement();
        if (newMenuOpen)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "procedure-create-menu");
            builder.AddAttribute(15, "role", "menu");
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "button");
            builder.AddAttribute(18, "role", "menuitem");
            // Disabled once the Fascicolo already has a procedure of type
            // RICORSO_DECRETO_INGIUNTIVO, with "Già presente" shown next to it.
            builder.AddAttribute(19, "disabled", HasRicorso);
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateRicorso));
            builder.AddContent(21, "Ricorso per decreto ingiuntivo");
            if (HasRicorso)
            {
                builder.AddMarkupContent(22, "<small>Già presente</small>");
            }
            builder.CloseElement();
            // Static markup, always disabled, with no handler.
            builder.AddMarkupContent(23, "<button type=\"button\" role=\"menuitem\" disabled>Opposizione <small>Non ancora disponibile</small></button>");
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "type", "button");
            builder.AddAttribute(26, "role", "menuitem");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreatePignoramento));
            builder.AddContent(28, "Pignoramento presso terzi");
            builder.CloseElement();
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "type", "button");
            builder.AddAttribute(31, "role", "menuitem");
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreatePignoramentoMobiliare));
            builder.AddContent(33, "Pignoramento mobiliare");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (loading)
        {
            builder.AddMarkupContent(34, "<p class=\"status-message\">Caricamento procedure…</p>");
        }
        else if (!string.IsNullOrWhiteSpace(error))
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "alert");
            builder.AddContent(37, error);
            builder.CloseElement();
        }
        else if (fascicolo is null || fascicolo.Procedure.Count <= 0)
        {
            builder.AddMarkupContent(38, "<div class=\"empty-state compact-empty\"><strong>Nessuna procedura salvata</strong> <span>La procedura in compilazione comparirà dopo il salvataggio.</span></div>");
        }
        else
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "table-scroll");
            builder.OpenElement(41, "table");
            builder.AddAttribute(42, "class", "data-table fascicolo-procedure-table");
            builder.AddMarkupContent(43, "<thead><tr><th>Tipo</th><th>Riferimento</th><th>Stato</th></tr></thead>");
            builder.OpenElement(44, "tbody");
            foreach (var item in fascicolo.Procedure)
            {
                builder.AddContent(45, b => RenderProcedureRow(b, item));
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    private void RenderProcedureRow(RenderTreeBuilder builder, ProceduraFascicoloDto item)
    {
        builder.OpenElement(0, "tr");
        // The row for the page's own procedure gets "current-row", and OpenProcedure ignores
        // clicks on it.
        builder.AddAttribute(1, "class", "clickable-row " + (IsCurrent(item) ? "current-row" : null));
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "title", "Apri la procedura");
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenProcedure(item)));
        // tabindex 0 together with this handler lets keyboard users open a row with Enter or
        // Space.
        builder.AddAttribute(5, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => OpenProcedureFromKeyboard(item, args)));
        builder.OpenElement(6, "td");
        builder.AddAttribute(7, "data-label", "Tipo");
        builder.AddContent(8, item.TipoDescrizione);
        builder.CloseElement();
        builder.OpenElement(9, "td");
        builder.AddAttribute(10, "data-label", "Riferimento");
        builder.AddContent(11, item.Riferimento);
        builder.CloseElement();
        builder.OpenElement(12, "td");
        builder.AddAttribute(13, "data-label", "Stato");
        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "status-badge");
        builder.AddContent(16, item.Stato);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderAffidiTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fascicolo-toolbar");
        builder.AddMarkupContent(2, "<span class=\"muted\">ID Affido univoci all'interno del Fascicolo</span>");
        if (AuthState.CanWriteData)
        {
            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "class", "primary-button inline fascicolo-action-button");
            // In loaded mode only one editor can be open at a time. In pending mode the button
            // stays enabled, and each click appends another blank request.
            builder.AddAttribute(6, "disabled", FascicoloOid > 0 && editor is not null);
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAffido));
            builder.AddContent(8, "Aggiungi Affido");
            builder.CloseElement();
        }
        builder.CloseElement();

        // affidoError is shown above every branch below, including while loading.
        if (!string.IsNullOrWhiteSpace(affidoError))
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "alert");
            builder.AddContent(11, affidoError);
            builder.CloseElement();
        }

        if (loading)
        {
            builder.AddMarkupContent(12, "<p class=\"status-message\">Caricamento Affidi…</p>");
        }
        else if (!string.IsNullOrWhiteSpace(error))
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "alert");
            builder.AddContent(15, error);
            builder.CloseElement();
        }
        else if (FascicoloOid <= 0)
        {
            if (PendingFascicolo is null || PendingFascicolo.Affidi.Count <= 0)
            {
                builder.AddMarkupContent(16, "<div class=\"empty-state compact-empty\"><strong>Nessun Affido inserito</strong> <span>Inserisci almeno un Affido prima di salvare il nuovo Fascicolo.</span></div>");
            }
            else
            {
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "table-scroll");
                builder.OpenElement(19, "table");
                builder.AddAttribute(20, "class", "data-table fascicolo-affidi-table");
                builder.AddMarkupContent(21, "<thead><tr><th>ID Affido</th><th>Data</th><th class=\"actions-column\">Azioni</th></tr></thead>");
                builder.OpenElement(22, "tbody");
                foreach (var item in PendingFascicolo.Affidi)
                {
                    builder.AddContent(23, b => RenderPendingAffidoRow(b, item));
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        else if (fascicolo?.Affidi.Count == 0 && editor is null)
        {
            builder.AddMarkupContent(24, "<div class=\"empty-state compact-empty\"><strong>Nessun Affido inserito</strong> <span>Completa il Fascicolo prima di aggiungere nuove procedure.</span></div>");
        }
        else
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "table-scroll");
            builder.OpenElement(27, "table");
            builder.AddAttribute(28, "class", "data-table fascicolo-affidi-table");
            builder.AddMarkupContent(29, "<thead><tr><th>ID Affido</th><th>Data</th><th class=\"actions-column\">Azioni</th></tr></thead>");
            builder.OpenElement(30, "tbody");
            // A new Affido's editor (Oid 0) is placed above the existing rows.
            if (editor is { Oid: 0 })
            {
                builder.AddContent(31, AffidoEditorRow());
            }
            foreach (var item in fascicolo?.Affidi ?? Array.Empty<AffidoDto>())
            {
                // The editor row takes the place of the Affido being edited, so that row is not
                // rendered twice.
                if (editor?.Oid == item.Oid)
                {
                    builder.AddContent(32, AffidoEditorRow());
                }
                else
                {
                    builder.AddContent(33, b => RenderAffidoRow(b, item));
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Every input writes straight into this request object inside the parent's list. No copy
    /// exists to roll back.
    /// </summary>
    private void RenderPendingAffidoRow(RenderTreeBuilder builder, SalvaAffidoRequest item)
    {
        builder.OpenElement(0, "tr");
        builder.OpenElement(1, "td");
        builder.AddAttribute(2, "data-label", "ID Affido");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "text");
        builder.AddAttribute(5, "maxlength", "80");
        builder.AddAttribute(6, "value", item.IdAffido);
        builder.AddAttribute(7, "disabled", !AuthState.CanWriteData);
        builder.AddAttribute(8, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => ChangePendingId(item, args)));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(9, "td");
        builder.AddAttribute(10, "data-label", "Data");
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "type", "date");
        // Date inputs expect yyyy-MM-dd, which FormatDate produces. A null date leaves the field
        // empty.
        builder.AddAttribute(13, "value", FormatDate(item.DataAffido));
        builder.AddAttribute(14, "disabled", !AuthState.CanWriteData);
        builder.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => ChangePendingDate(item, args)));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(16, "td");
        builder.AddAttribute(17, "class", "row-actions");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "text-button danger-text");
        // Pending rows are removed at once, without the confirmation dialog used for saved Affidi.
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemovePendingAffido(item)));
        builder.AddContent(22, "Elimina");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderAffidoRow(RenderTreeBuilder builder, AffidoDto item)
    {
        builder.OpenElement(0, "tr");
        builder.OpenElement(1, "td");
        builder.AddAttribute(2, "data-label", "ID Affido");
        builder.OpenElement(3, "strong");
        builder.AddContent(4, item.IdAffido);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(5, "td");
        builder.AddAttribute(6, "data-label", "Data");
        // Saved dates are shown read-only as day/month/year. Only the editor row uses the ISO
        // form.
        builder.AddContent(7, item.DataAffido.ToString("dd/MM/yyyy"));
        builder.CloseElement();
        builder.OpenElement(8, "td");
        builder.AddAttribute(9, "class", "row-actions");
        if (AuthState.CanWriteData)
        {
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "class", "text-button");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAffidoAsync(item)));
            builder.AddContent(14, "Modifica");
            builder.CloseElement();
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "class", "text-button danger-text");
            // At least one Affido must remain. AskDeleteAffido checks the same rule again against
            // the loaded DTO.
            builder.AddAttribute(18, "disabled", AffidiCount <= 1);
            builder.AddAttribute(19, "title", AffidiCount <= 1 ? "Il Fascicolo deve mantenere almeno un Affido" : null);
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskDeleteAffido(item)));
            builder.AddContent(21, "Elimina");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Returns a new fragment on each call. The fragment reads editor when it renders, so the
    /// current editor values appear.
    /// </summary>
    private RenderFragment AffidoEditorRow() => builder =>
    {
        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "class", "affido-editor-table-row");
        builder.OpenElement(2, "td");
        builder.AddAttribute(3, "data-label", "ID Affido");
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "text");
        builder.AddAttribute(6, "maxlength", "80");
        builder.AddAttribute(7, "value", editor?.IdAffido);
        builder.AddAttribute(8, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeEditorId));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(9, "td");
        builder.AddAttribute(10, "data-label", "Data");
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "type", "date");
        // An unparsable date typed earlier was stored as null, so the field shows empty.
        builder.AddAttribute(13, "value", FormatDate(editor?.DataAffido));
        builder.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeEditorDate));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(15, "td");
        builder.AddAttribute(16, "class", "row-actions affido-editor-actions");
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "type", "button");
        builder.AddAttribute(19, "class", "primary-button inline affido-save-button");
        builder.AddAttribute(20, "disabled", savingAffido);
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAffidoAsync));
        builder.AddContent(22, savingAffido ? "Salvataggio…" : "Salva");
        builder.CloseElement();
        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "type", "button");
        builder.AddAttribute(25, "class", "secondary-button inline");
        builder.AddAttribute(26, "disabled", savingAffido);
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAffidoEdit));
        builder.AddContent(28, "Annulla");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Runs after every parameter update. Example: the parent passes FascicoloOid 12 twice and one
    /// load happens, because loadedFascicoloOid is 12 after the first. Passing 0 or less reaches
    /// the pending reset only while pendingInitialized is false.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (FascicoloOid > 0 && loadedFascicoloOid != FascicoloOid)
        {
            await LoadAsync(FascicoloOid);
        }
        else if (FascicoloOid <= 0 && !pendingInitialized)
        {
            InitializePendingIdentification();
        }
    }

    /// <summary>
    /// The guard lets IPelnoroUiNavigation ask this panel before leaving. Dispose releases it.
    /// </summary>
    protected override void OnInitialized()
    {
        navigationGuard = Navigation.RegisterGuard(ConfirmNavigationIfDirtyAsync);
    }

    /// <summary>
    /// Sets the flag before clearing, so the subject lists and posizione text are wiped only the
    /// first time pending mode is seen.
    /// </summary>
    private void InitializePendingIdentification()
    {
        pendingInitialized = true;
        debitoriSelezionati.Clear();
        creditoriSelezionati.Clear();
        posizioneText = string.Empty;
    }

    /// <summary>
    /// Returns whether the record was loaded. With selectionAttempt true, failures go to
    /// identificationError instead of error, because error would replace the pending form that the
    /// user is still filling in.
    /// </summary>
    private async Task<bool> LoadAsync(int targetOid, bool selectionAttempt = false)
    {
        loading = true;
        error = null;
        if (selectionAttempt) identificationError = null;
        try
        {
            var result = await ApiClient.GetAsync(targetOid);
            // On failure nothing else changes: fascicolo, the selections and loadedFascicoloOid
            // keep their previous values.
            if (!result.Success || result.Value is null)
            {
                if (selectionAttempt) identificationError = result.ErrorMessage;
                else error = result.ErrorMessage;
                return false;
            }

            fascicolo = result.Value;
            loadedFascicoloOid = targetOid;
            // Rebuilt from the DTO, including Versione. Any unsaved identification edits are
            // dropped here.
            identification = new SalvaIdentificazioneFascicoloRequest
            {
                NumeroArchivio = fascicolo.NumeroArchivio,
                DebitoriOid = fascicolo.Debitori.Select(static item => item.Oid).ToList(),
                CreditoriOid = fascicolo.Creditori.Select(static item => item.Oid).ToList(),
                PosizioneOid = fascicolo.PosizioneOid,
                Versione = fascicolo.Versione
            };
            debitoriSelezionati.Clear();
            // ToOption marks each loaded subject as active.
            debitoriSelezionati.AddRange(fascicolo.Debitori.Select(ToOption));
            creditoriSelezionati.Clear();
            creditoriSelezionati.AddRange(fascicolo.Creditori.Select(ToOption));
            posizioneText = fascicolo.Posizione;
            identificationDirty = false;
            // The parent learns the Affido count only after the new state is in place.
            await AffidiCountChanged.InvokeAsync(fascicolo.Affidi.Count);
            return true;
        }
        finally
        {
            // Reset in finally, so an exception from the client cannot leave the panel stuck
            // showing the loading message.
            loading = false;
        }
    }

    private async Task SaveIdentificationAsync()
    {
        // Syncs first, so validation sees the ids currently chosen in the subject editors.
        SyncIdentificationSubjects();
        // Example: a NumeroArchivio of blanks only, or PosizioneOid 0, shows the message and sends
        // no request.
        if (string.IsNullOrWhiteSpace(identification.NumeroArchivio)
            || identification.DebitoriOid.Count == 0
            || identification.CreditoriOid.Count == 0
            || identification.PosizioneOid <= 0)
        {
            identificationError = "Completa numero archivio, debitori, creditori e posizione.";
            return;
        }

        savingIdentification = true;
        identificationError = null;
        try
        {
            var result = await ApiClient.UpdateIdentificationAsync(FascicoloOid, identification);
            if (!result.Success || result.Value is null)
            {
                identificationError = result.ErrorMessage;
                return;
            }

            fascicolo = result.Value;
            // The DTO replaces fascicolo, but identification keeps the submitted values. Only its
            // Versione is refreshed for the next save.
            identification.Versione = fascicolo.Versione;
            identificationDirty = false;
        }
        finally
        {
            savingIdentification = false;
        }
    }

    private void ChangeNumeroArchivio(ChangeEventArgs args)
    {
        var value = args.Value?.ToString() ?? string.Empty;
        // Writes to the current mode's target. In pending mode with a null PendingFascicolo the
        // value is not stored.
        if (FascicoloOid > 0) identification.NumeroArchivio = value;
        else if (PendingFascicolo is not null) PendingFascicolo.NumeroArchivio = value;
        // Clearing the field also clears ignored suggestions, so they can be suggested again.
        ResetIgnoredMatchesWhenEmpty(string.IsNullOrWhiteSpace(value));
        IdentificationChanged();
    }

    private async Task<IReadOnlyList<AnagraficaOption>> SearchSoggettiAsync(string value)
    {
        // Results are capped at 8. A failure is thrown to the calling editor, whereas the
        // posizione search below returns an empty list instead.
        var result = await SoggettiClient.SearchAsync(value, false, 8);
        if (!result.Success || result.Value is null)
        {
            throw new InvalidOperationException(result.ErrorMessage);
        }

        return result.Value.Select(item => new AnagraficaOption(item.Oid, item.Denominazione, item.Attivo)).ToArray();
    }

    private async Task<AnagraficaCreateResult> CreateSoggettoAsync(string value)
    {
        // Debitori and Creditori editors both create subjects through this same
        // SalvaDebitoreRequest.
        var result = await SoggettiClient.CreateAsync(new SalvaDebitoreRequest { Denominazione = value });
        return result.Success && result.Value is not null
            ? AnagraficaCreateResult.Ok(new AnagraficaOption(result.Value.Oid, result.Value.Denominazione, result.Value.Attivo))
            : AnagraficaCreateResult.Failed(result.ErrorMessage);
    }

    private async Task<IReadOnlyList<AnagraficaOption>> SearchPosizioniAsync(string value)
    {
        var result = await PosizioniClient.SearchAsync(value, false, 8);
        // A failed search looks the same as no results to the selector.
        return result.Success && result.Value is not null
            ? result.Value.Select(item => new AnagraficaOption(item.Oid, item.Descrizione, item.Attivo)).ToArray()
            : [];
    }

    private async Task<AnagraficaCreateResult> CreatePosizioneAsync(string value)
    {
        var result = await PosizioniClient.CreateAsync(new SalvaPosizioneRequest { Descrizione = value });
        return result.Success && result.Value is not null
            ? AnagraficaCreateResult.Ok(new AnagraficaOption(result.Value.Oid, result.Value.Descrizione, result.Value.Attivo))
            : AnagraficaCreateResult.Failed(result.ErrorMessage);
    }

    private void AddDebitore(AnagraficaOption option)
    {
        // AddSubject skips an Oid that is already present, so picking the same subject twice adds
        // one entry.
        AddSubject(option, debitoriSelezionati);
        IdentificationChanged();
    }

    private void AddCreditore(AnagraficaOption option)
    {
        AddSubject(option, creditoriSelezionati);
        IdentificationChanged();
    }

    private void RemoveDebitore(int oid)
    {
        // Removes every entry with this Oid. If the list becomes empty, ignored suggestions are
        // reset.
        debitoriSelezionati.RemoveAll(item => item.Oid == oid);
        ResetIgnoredMatchesWhenEmpty(debitoriSelezionati.Count == 0);
        IdentificationChanged();
    }

    private void RemoveCreditore(int oid)
    {
        creditoriSelezionati.RemoveAll(item => item.Oid == oid);
        ResetIgnoredMatchesWhenEmpty(creditoriSelezionati.Count == 0);
        IdentificationChanged();
    }

    private void PosizioneChanged(AnagraficaOption? option)
    {
        // A null option clears both the text and the id, writing 0 to whichever target the mode
        // selects.
        posizioneText = option?.Text ?? string.Empty;
        if (FascicoloOid > 0) identification.PosizioneOid = option?.Oid ?? 0;
        else if (PendingFascicolo is not null) PendingFascicolo.PosizioneOid = option?.Oid ?? 0;
        ResetIgnoredMatchesWhenEmpty(option is null);
        IdentificationChanged();
    }

    /// <summary>
    /// Shared end of every identification edit. It clears the error, copies ids into the current
    /// target, then marks the panel dirty (loaded mode) or notifies the parent (pending mode).
    /// </summary>
    private void IdentificationChanged()
    {
        identificationError = null;
        SyncIdentificationSubjects();
        if (FascicoloOid > 0) identificationDirty = true;
        else _ = PendingFascicoloChanged.InvokeAsync();
        // Only pending edits search for matches. A loaded Fascicolo never shows suggestions.
        if (AllowFascicoloSwitch && FascicoloOid <= 0) ScheduleMatchSearch();
    }

    private void SyncIdentificationSubjects()
    {
        // Distinct guards against duplicate ids. Each call assigns new lists rather than changing
        // the ones already on the target.
        var debitori = debitoriSelezionati.Select(item => item.Oid).Distinct().ToList();
        var creditori = creditoriSelezionati.Select(item => item.Oid).Distinct().ToList();
        if (FascicoloOid > 0)
        {
            identification.DebitoriOid = debitori;
            identification.CreditoriOid = creditori;
        }
        else if (PendingFascicolo is not null)
        {
            PendingFascicolo.DebitoriOid = debitori;
            PendingFascicolo.CreditoriOid = creditori;
        }
    }

    /// <summary>
    /// Debounce: typing "A" and then "AB" within 450 ms cancels the first delay, so only one
    /// request goes out, 450 ms after the last change.
    /// </summary>
    private void ScheduleMatchSearch()
    {
        matchCancellation?.Cancel();
        matchCancellation?.Dispose();
        matchCancellation = new CancellationTokenSource();
        // Fire-and-forget. Cancellation is handled inside the method, so the discarded task does
        // not fault on cancel.
        _ = SearchMatchesAfterDelayAsync(matchCancellation.Token);
    }

    private async Task SearchMatchesAfterDelayAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation during the delay throws OperationCanceledException, which the catch
            // below absorbs.
            await Task.Delay(450, cancellationToken);
            // PendingFascicolo is read after the delay, so the request uses the latest values
            // rather than those present when it was scheduled.
            if (PendingFascicolo is null || cancellationToken.IsCancellationRequested) return;
            var result = await ApiClient.FindMatchesAsync(
                PendingFascicolo.NumeroArchivio,
                PendingFascicolo.PosizioneOid,
                PendingFascicolo.DebitoriOid,
                PendingFascicolo.CreditoriOid,
                0);
            // Re-checked after the request, so a reply to an older search cannot overwrite the
            // matches of a newer one.
            if (cancellationToken.IsCancellationRequested) return;
            matches.Clear();
            if (result.Success && result.Value is not null)
                matches.AddRange(result.Value.Where(item => item.NumeroArchivioEsatto || !ignoredMatches.Contains(item.Oid)));
            // The search finishes outside any UI event, so the re-render must be requested through
            // the component's dispatcher.
            await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task UseFascicoloAsync(FascicoloCorrispondenzaDto match)
    {
        // Snapshot taken before LoadAsync, which replaces the selected lists on success. On
        // failure the lists are untouched.
        pendingDebitoriSnapshot.Clear();
        pendingDebitoriSnapshot.AddRange(debitoriSelezionati);
        pendingCreditoriSnapshot.Clear();
        pendingCreditoriSnapshot.AddRange(creditoriSelezionati);
        pendingPosizioneText = posizioneText;
        if (!await LoadAsync(match.Oid, selectionAttempt: true)) return;
        matches.Clear();
        // loadedFascicoloOid already equals match.Oid here, so when the parent passes the id back,
        // OnParametersSetAsync does not load it again.
        await FascicoloOidChanged.InvokeAsync(match.Oid);
    }

    private void IgnoreMatch(FascicoloCorrispondenzaDto match)
    {
        ignoredMatches.Add(match.Oid);
        // The card disappears now. Later searches filter the Oid through ignoredMatches.
        matches.Remove(match);
    }

    private void ResetIgnoredMatchesWhenEmpty(bool isEmpty)
    {
        // Acts only in pending mode, and only when something was ignored and the field that
        // changed has just become empty.
        if (!isEmpty || FascicoloOid > 0 || ignoredMatches.Count == 0) return;
        ignoredMatches.Clear();
        matches.Clear();
    }

    private async Task ReturnToNewFascicoloAsync()
    {
        // Clears loaded state before raising the change, so the panel no longer holds the chosen
        // match.
        fascicolo = null;
        loadedFascicoloOid = 0;
        await FascicoloOidChanged.InvokeAsync(0);
        debitoriSelezionati.Clear();
        // Restores the selection saved by UseFascicoloAsync, then schedules a search so
        // suggestions come back for that selection.
        debitoriSelezionati.AddRange(pendingDebitoriSnapshot);
        creditoriSelezionati.Clear();
        creditoriSelezionati.AddRange(pendingCreditoriSnapshot);
        posizioneText = pendingPosizioneText;
        activeTab = FascicoloTab.Identificazione;
        ScheduleMatchSearch();
    }

    private void ToggleNewMenu() => newMenuOpen = !newMenuOpen;

    /// <summary>
    /// Closes the menu and opens a new ricorso bound to this Fascicolo through the fascicoloOid
    /// query value.
    /// </summary>
    private void CreateRicorso()
    {
        newMenuOpen = false;
        Navigation.NavigateTo($"/ricorsi/nuovo?fascicoloOid={FascicoloOid}");
    }

    private void CreatePignoramento()
    {
        newMenuOpen = false;
        Navigation.NavigateTo($"/pratiche/nuova?fascicoloOid={FascicoloOid}");
    }

    private void CreatePignoramentoMobiliare()
    {
        newMenuOpen = false;
        Navigation.NavigateTo($"/pignoramenti-mobiliari/nuova?fascicoloOid={FascicoloOid}");
    }

    /// <summary>
    /// Both Oid and Tipo must match. A row of another type with the same Oid is not treated as
    /// current.
    /// </summary>
    private bool IsCurrent(ProceduraFascicoloDto item) => item.Oid == CurrentProcedureOid && item.Tipo == CurrentProcedureType;

    private void OpenProcedure(ProceduraFascicoloDto item)
    {
        if (IsCurrent(item)) return;
        // Route chosen by Tipo. A Tipo other than these three does nothing.
        if (item.Tipo == "RICORSO_DECRETO_INGIUNTIVO") Navigation.NavigateTo($"/ricorsi/{item.Oid}");
        else if (item.Tipo == "PIGNORAMENTO_PRESSO_TERZI") Navigation.NavigateTo($"/pratiche/{item.Oid}");
        else if (item.Tipo == "PIGNORAMENTO_MOBILIARE") Navigation.NavigateTo($"/pignoramenti-mobiliari/{item.Oid}");
    }

    private void OpenProcedureFromKeyboard(ProceduraFascicoloDto item, KeyboardEventArgs? args)
    {
        // Null args, or any other key, do nothing.
        if (args?.Key is "Enter" or " ") OpenProcedure(item);
    }

    /// <summary>
    /// Switches to the Affidi tab so the new row is visible. In pending mode it appends a blank
    /// request for the user to fill in.
    /// </summary>
    private void AddAffido()
    {
        activeTab = FascicoloTab.Affidi;
        affidoError = null;
        if (FascicoloOid <= 0)
        {
            PendingFascicolo?.Affidi.Add(new SalvaAffidoRequest());
            _ = PendingFascicoloChanged.InvokeAsync();
            return;
        }
        editor = new AffidoEditor();
        // A new editor counts as dirty right away, so leaving with an unsaved empty row asks for
        // confirmation.
        affidoDirty = true;
    }

    private async Task EditAffidoAsync(AffidoDto item)
    {
        // Typing in an open editor is only discarded once the user confirms. Opening an edit is
        // not a change. Only typing in the editor sets affidoDirty.
        if (affidoDirty && !await ConfirmNavigationIfDirtyAsync()) return;
        // Oid and Versione are init-only, so every edit builds a fresh editor. Versione goes back
        // to the server with the update.
        editor = new AffidoEditor { Oid = item.Oid, IdAffido = item.IdAffido, DataAffido = item.DataAffido, Versione = item.Versione };
        affidoDirty = false;
    }

    private void CancelAffidoEdit()
    {
        // Drops the editor without a request, and clears dirty so navigation is no longer held.
        editor = null;
        affidoError = null;
        affidoDirty = false;
    }

    private void ChangeEditorId(ChangeEventArgs args)
    {
        if (editor is not null)
        {
            editor.IdAffido = args.Value?.ToString() ?? string.Empty;
            affidoDirty = true;
        }
    }

    private void ChangeEditorDate(ChangeEventArgs args)
    {
        if (editor is not null)
        {
            // Empty or unparsable text stores null, which SaveAffidoAsync then rejects.
            editor.DataAffido = ParseDate(args.Value?.ToString());
            affidoDirty = true;
        }
    }

    private async Task SaveAffidoAsync()
    {
        if (editor is null) return;
        // Example: ID "A1" with no date gives "Inserisci ID Affido e data." and sends no request.
        if (string.IsNullOrWhiteSpace(editor.IdAffido) || !editor.DataAffido.HasValue)
        {
            affidoError = "Inserisci ID Affido e data.";
            return;
        }

        savingAffido = true;
        affidoError = null;
        try
        {
            var request = new SalvaAffidoRequest
            {
                IdAffido = editor.IdAffido,
                DataAffido = editor.DataAffido,
                Versione = editor.Versione
            };
            // Oid 0 creates a new Affido. Any positive Oid updates that Affido, sending the
            // editor's Versione.
            var result = editor.Oid <= 0
                ? await ApiClient.CreateAffidoAsync(FascicoloOid, request)
                : await ApiClient.UpdateAffidoAsync(FascicoloOid, editor.Oid, request);
            if (!result.Success || result.Value is null)
            {
                affidoError = result.ErrorMessage;
                return;
            }

            // Success closes the editor and refreshes the version used by identification saves. On
            // failure the editor stays open with the message shown.
            fascicolo = result.Value;
            identification.Versione = fascicolo.Versione;
            editor = null;
            affidoDirty = false;
            await AffidiCountChanged.InvokeAsync(fascicolo.Affidi.Count);
        }
        finally
        {
            savingAffido = false;
        }
    }

    private void AskDeleteAffido(AffidoDto item)
    {
        // Repeats the at-least-one rule against the loaded DTO, not against AffidiCount.
        if (fascicolo is null || fascicolo.Affidi.Count <= 1) return;
        affidoError = null;
        pendingAffidoDeletion = item;
    }

    private void CancelDeleteAffido()
    {
        // Ignored while a delete is in flight, so the dialog stays open until the request returns.
        if (!deletingAffido) pendingAffidoDeletion = null;
    }

    private async Task ApplyDeleteAffidoAsync()
    {
        if (pendingAffidoDeletion is null) return;
        deletingAffido = true;
        // The item is captured before the await, and its Versione travels with the delete request.
        var item = pendingAffidoDeletion;
        var result = await ApiClient.DeleteAffidoAsync(FascicoloOid, item.Oid, new EliminaAffidoRequest(item.Versione));
        deletingAffido = false;
        // The dialog closes whether the delete succeeded or failed. A failure shows up in
        // affidoError.
        pendingAffidoDeletion = null;
        if (!result.Success || result.Value is null)
        {
            affidoError = result.ErrorMessage;
            return;
        }

        fascicolo = result.Value;
        identification.Versione = fascicolo.Versione;
        await AffidiCountChanged.InvokeAsync(fascicolo.Affidi.Count);
    }

    private void ChangePendingId(SalvaAffidoRequest item, ChangeEventArgs args)
    {
        // Writes into the request object held in the parent's list, then notifies the parent.
        item.IdAffido = args.Value?.ToString() ?? string.Empty;
        _ = PendingFascicoloChanged.InvokeAsync();
    }

    private void ChangePendingDate(SalvaAffidoRequest item, ChangeEventArgs args)
    {
        item.DataAffido = ParseDate(args.Value?.ToString());
        _ = PendingFascicoloChanged.InvokeAsync();
    }

    private void RemovePendingAffido(SalvaAffidoRequest item)
    {
        // Removes by reference, so only this row goes even if another row has the same values.
        PendingFascicolo?.Affidi.Remove(item);
        _ = PendingFascicoloChanged.InvokeAsync();
    }

    private async Task ConfirmInternalNavigationAsync(LocationChangingContext context)
    {
        // Cancels the internal navigation when the user declines in the dialog.
        if (!await ConfirmNavigationIfDirtyAsync()) context.PreventNavigation();
    }

    private async Task<bool> ConfirmNavigationIfDirtyAsync()
    {
        // Pending mode, or a loaded Fascicolo with no unsaved edits, passes straight through
        // without opening the dialog.
        if (FascicoloOid <= 0 || (!affidoDirty && !identificationDirty)) return true;
        // RunContinuationsAsynchronously keeps the awaiting navigation code from running inline
        // inside CompleteNavigation's TrySetResult call.
        navigationDecision = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        navigationDialogOpen = true;
        // Goes through InvokeAsync so the dialog renders whatever context the guard is called
        // from.
        await InvokeAsync(StateHasChanged);
        var decision = await navigationDecision.Task;
        navigationDecision = null;
        return decision;
    }

    private void ConfirmNavigation() => CompleteNavigation(true);

    private void CancelNavigation() => CompleteNavigation(false);

    private void CompleteNavigation(bool confirmed)
    {
        navigationDialogOpen = false;
        // TrySetResult does nothing when no decision is pending or one was already given.
        navigationDecision?.TrySetResult(confirmed);
    }

    private static void AddSubject(AnagraficaOption option, List<AnagraficaOption> target)
    {
        // Deduplicates by Oid. The first option added for an Oid is kept.
        if (target.All(item => item.Oid != option.Oid)) target.Add(option);
    }

    /// <summary>
    /// Active is always true, because subjects stored on a Fascicolo arrive without that flag.
    /// </summary>
    private static AnagraficaOption ToOption(SoggettoProceduraDto item) => new(item.Oid, item.Denominazione, true);

    private static string FormatSubjects(IEnumerable<SoggettoProceduraDto> items)
        => string.Join(", ", items.Select(static item => item.Denominazione)) is { Length: > 0 } text ? text : "—";

    private static string FormatDate(DateOnly? value) => value?.ToString("yyyy-MM-dd") ?? string.Empty;

    /// <summary>
    /// Empty, null or unparsable text gives null rather than throwing.
    /// </summary>
    private static DateOnly? ParseDate(string? value) => DateOnly.TryParse(value, out var parsed) ? parsed : null;

    public void Dispose()
    {
        // Cancelling the search makes its pending delay throw, so it never re-renders a disposed
        // component.
        navigationGuard?.Dispose();
        matchCancellation?.Cancel();
        matchCancellation?.Dispose();
    }

    /// <summary>
    /// Working copy of one Affido. Oid 0 marks a new one. Oid and Versione are fixed when the
    /// editor is created.
    /// </summary>
    private sealed class AffidoEditor
    {
        public int Oid { get; init; }
        public string IdAffido { get; set; } = string.Empty;
        public DateOnly? DataAffido { get; set; }
        public int Versione { get; init; }
    }

    /// <summary>
    /// Selects which tab's content BuildRenderTree renders.
    /// </summary>
    private enum FascicoloTab
    {
        Identificazione,
        Procedure,
        Affidi
    }
}
