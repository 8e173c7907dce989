/*
 * Renders the practice list page as a hand-built render tree: a heading with print, export and
 * create actions, four summary counters, a filter bar, a selectable and sortable table paged 50
 * rows at a time, and a print preview that fetches every page again. On initialization the lookup
 * lists load in parallel. Saved filters and sort are then restored and trimmed to those lookups,
 * the first page loads, and the counters load last. Every filter or sort change goes through
 * LoadAsync, which numbers each request so only the newest response is applied, and then writes
 * the filters back to preferences one write at a time. Row selection is stored by the service and
 * copied into the loaded rows. While any load, search debounce or selection save is pending, the
 * selection controls are disabled.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelnoro.Shared.Anagrafiche;
using Pelnoro.Shared.Pratiche;
using Pelnoro.Shared.Preferenze;
using Pelnoro.UI.Components.Navigation;
using Pelnoro.UI.Components.Pratiche;
using Pelnoro.UI.Components.Shared;
using Pelnoro.UI.Services;

namespace Pelnoro.UI.Pages;

/// <summary>
/// Implements IDisposable only to stop pending work: Dispose marks the component as gone, so late
/// responses are dropped, and cancels the search debounce.
/// </summary>
public class Pratiche : ComponentBase, IDisposable
{
    /// <summary>
    /// Rows requested per page, both for the on-screen grid and for each page the print loader
    /// fetches; with 50 rows loaded, Load more asks for offset 50.
    /// </summary>
    private const int PageSize = 50;
    /// <summary>
    /// Working copy of the user's filter values. Each request gets a new options object built from
    /// it by BuildSearchOptions.
    /// </summary>
    private readonly PraticheSearchOptions filters = new();
    /// <summary>
    /// Sort state shared with every SortableColumn. It starts on Debtor and may be replaced from
    /// saved preferences before the first load.
    /// </summary>
    private readonly GridOrdering<SortField> ordering = new(SortField.Debtor);
    /// <summary>
    /// Lets only one preference write run at a time, so rapid changes reach the service one after
    /// another rather than overlapping.
    /// </summary>
    private readonly SemaphoreSlim preferenceWrites = new(1, 1);
    /// <summary>
    /// Rows loaded so far. Load more appends to it, every other load replaces it, and selection
    /// changes edit entries in place.
    /// </summary>
    private List<PraticaElencoDto> items = [];
    /// <summary>
    /// Starts empty rather than null, so a failed debtor lookup leaves the Debitore filter enabled
    /// but with no choices.
    /// </summary>
    private IReadOnlyList<DebitoreDto> soggetti = [];
    /// <summary>
    /// Null until the lookup succeeds. The matching filter stays disabled while it is null, and
    /// saved ids are not trimmed against it.
    /// </summary>
    private IReadOnlyList<AnagraficaOption>? posizioni;
    private IReadOnlyList<FasePraticaDto>? fasi;
    /// <summary>
    /// Set only while a search keystroke waits out its debounce; being non-null counts as busy for
    /// SelectionBusy.
    /// </summary>
    private CancellationTokenSource? searchCancellation;
    /// <summary>
    /// Captured reference to the header component, so a right-click on a row's selection cell can
    /// open its menu.
    /// </summary>
    private GridSelectionHeader? selectionHeader;
    /// <summary>
    /// When true the grid shows only selected rows, the filters are suspended and each request
    /// carries SoloSelezionate.
    /// </summary>
    private bool soloSelezionate;
    private bool selectionSaving;
    private bool disposed;
    private bool loading;
    private bool loadingMore;
    private bool hasMore;
    /// <summary>
    /// Incremented by every LoadAsync that gets past its first guard. A response is applied only if
    /// its number is still the latest.
    /// </summary>
    private int loadGeneration;
    /// <summary>
    /// Suppresses preference writes while saved values are being copied into the fields.
    /// </summary>
    private bool restoringPreferences;
    /// <summary>
    /// State checkboxes, joined into the Stati request value by BuildStates; by default only active
    /// practices are shown.
    /// </summary>
    private bool showActive = true;
    private bool showArchived;
    private bool showDeleted;
    string? error;
    int activeCount;
    int archivedCount;
    int dueSoonCount;
    int overdueCount;
    bool newMenuOpen;
    bool exporting;

    /// <summary>
    /// When true the page section is hidden and the print preview is rendered after it instead.
    /// </summary>
    [Parameter] public bool VistaStampa { get; set; }

    /// <summary>
    /// Print columns, in the same order as the eight cells built for each row in CaricaStampaAsync;
    /// the two lists must stay aligned.
    /// </summary>
    private static readonly ColonnaStampa[] ColonneStampa =
    [
        new("tipo", "Tipo", 7),
        new("pratica", "Pratica", 12),
        new("fascicolo", "Fasc.", 6),
        new("debitore", "Debitore", 17),
        new("posizione", "Posizione", 15),
        new("fase", "Fase corrente", 15),
        new("scadenza", "Prossima scadenza", 18),
        new("stato", "Stato", 10)
    ];

    /// <summary>
    /// Deadline filter choices. The empty value means no deadline filter, and the other six values
    /// are exactly those that NormalizeDeadlineFilter accepts from the query string.
    /// </summary>
    private static readonly (string Valore, string Testo)[] OpzioniScadenza =
    [
        ("", "Tutte"),
        ("ENTRO_7_GIORNI", "Entro 7 giorni"),
        ("SCADUTA", "Scadute"),
        ("OGGI", "Oggi"),
        ("IMMINENTE", "Imminenti"),
        ("REGOLARE", "Regolari"),
        ("NESSUNA", "Senza scadenza")
    ];

    /// <summary>
    /// Sequence numbers must stay literal constants for Blazor's diffing. Each helper is wrapped in
    /// its own region so it can number its frames from zero without colliding with this method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "content-panel pratiche-page");
        // Blazor drops a boolean attribute whose value is false, so hidden is present only in
        // print view.
        builder.AddAttribute(2, "hidden", VistaStampa);

        builder.OpenRegion(3);
        RenderHeading(builder);
        builder.CloseRegion();

        builder.OpenRegion(4);
        RenderCounters(builder);
        builder.CloseRegion();

        builder.OpenRegion(5);
        RenderFilters(builder);
        builder.CloseRegion();

        if (soloSelezionate)
        {
            builder.AddMarkupContent(6, "<p class=\"grid-selection-status\" role=\"status\">Solo pratiche selezionate · Filtri sospesi</p>");
        }

        if (!string.IsNullOrWhiteSpace(error))
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "alert");
            builder.AddAttribute(9, "role", "alert");
            builder.AddContent(10, error);
            builder.CloseElement();
        }

        // The count covers rows loaded so far, not every match, since hasMore may still report
        // further pages.
        if (items.Count > 0)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "practice-list-summary");
            builder.OpenElement(13, "strong");
            builder.AddContent(14, items.Count);
            builder.CloseElement();
            builder.AddMarkupContent(15, " ");
            builder.OpenElement(16, "span");
            builder.AddContent(17, items.Count == 1 ? "pratica caricata" : "pratiche caricate");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenRegion(18);
        RenderTable(builder);
        builder.CloseRegion();

        // Three exclusive states below the table: still loading with nothing shown, a settled
        // empty result with no error, or neither. An error suppresses the empty state so the alert
        // stands alone.
        if (loading && items.Count == 0)
        {
            builder.AddMarkupContent(19, "<p class=\"status-message\" role=\"status\">Caricamento pratiche…</p>");
        }
        else if (items.Count == 0 && !hasMore && string.IsNullOrWhiteSpace(error))
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "empty-state");
            builder.OpenComponent<AppIcon>(22);
            builder.AddComponentParameter(23, "Name", "folder");
            builder.AddComponentParameter(24, "Size", 34);
            builder.CloseComponent();
            if (soloSelezionate)
            {
                builder.AddMarkupContent(25, "<strong>Nessuna pratica selezionata</strong>");
            }
            else
            {
                builder.OpenElement(26, "strong");
                // With no state checkbox ticked, LoadAsync skips the request entirely, so the
                // message asks for a state instead of suggesting other filters.
                builder.AddContent(27, HasSelectedState ? "Nessuna pratica trovata" : "Nessuno stato selezionato");
                builder.CloseElement();
                builder.AddMarkupContent(28, " ");
                builder.OpenElement(29, "span");
                builder.AddContent(30, HasSelectedState ? "Modifica i filtri oppure crea un nuovo Fascicolo." : "Seleziona almeno uno stato per visualizzare le pratiche.");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The button follows hasMore from the last page fetched. Clicks while busy are also
        // refused inside LoadAsync.
        if (hasMore)
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "practice-load-more");
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "type", "button");
            builder.AddAttribute(35, "class", "secondary-button inline");
            builder.AddAttribute(36, "disabled", SelectionBusy);
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMoreAsync));
            builder.AddContent(38, loadingMore ? "Caricamento…" : "Carica altre pratiche");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        // The preview waits for loading to end, and until then a placeholder status line is shown.
        // It sits outside the hidden section, so it stays visible on its own.
        if (VistaStampa && !loading)
        {
            builder.OpenComponent<AnteprimaStampaGriglia>(39);
            builder.AddComponentParameter(40, "Elenco", "pratiche");
            // Only a null type uses the plain title. An empty string still goes through Title,
            // which falls back to Scadenziario generale.
            builder.AddComponentParameter(41, "Titolo", TipoProcedura is null ? "Pratiche" : Title);
            builder.AddComponentParameter(42, "Colonne", ColonneStampa);
            builder.AddComponentParameter(43, "Carica", new Func<CancellationToken, Task<List<RigaStampa>>>(CaricaStampaAsync));
            builder.AddComponentParameter(44, "Orizzontale", true);
            // Closing sets the vista query parameter to null, the counterpart of the Stampa button
            // that sets it to stampa.
            builder.AddComponentParameter(45, "Chiudi", EventCallback.Factory.Create(this, () => Navigation.SetQueryParameter("vista", null)));
            builder.CloseComponent();
        }
        else if (VistaStampa)
        {
            builder.AddMarkupContent(46, "<p class=\"muted\" role=\"status\">Preparazione dell’anteprima…</p>");
        }
    }

    /// <summary>
    /// Builds the page header: the title, the print button, the Excel export on the general view
    /// only, and create actions for users who can write data.
    /// </summary>
    void RenderHeading(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "page-heading");
        builder.OpenElement(2, "div");
        builder.OpenElement(3, "h1");
        builder.AddContent(4, Title);
        builder.CloseElement();
        builder.AddMarkupContent(5, "<p class=\"muted\">Controlla avanzamento e scadenze in un'unica vista.</p>");
        builder.CloseElement();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "page-heading-actions");
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "class", "secondary-button");
        // Printing needs at least one loaded row and is blocked while any load, search debounce or
        // selection save is pending.
        builder.AddAttribute(11, "disabled", SelectionBusy || items.Count == 0);
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.SetQueryParameter("vista", "stampa")));
        builder.AddContent(13, "Stampa");
        builder.CloseElement();

        if (string.IsNullOrWhiteSpace(TipoProcedura))
        {
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "class", "secondary-button inline button-link practice-list-export-button");
            builder.AddAttribute(17, "disabled", exporting);
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcelAsync));
            builder.AddContent(19, exporting ? "Preparazione…" : "Esporta Excel");
            builder.CloseElement();
        }

        if (AuthState.CanWriteData)
        {
            builder.OpenRegion(20);
            RenderCreateActions(builder);
            builder.CloseRegion();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Chooses among three create controls. The general view gets a Nuovo button that toggles a
    /// menu of procedure types, and a type with a creation path gets a direct button. Otherwise, as
    /// for OPPOSIZIONE or an unknown type, the same button is rendered disabled.
    /// </summary>
    void RenderCreateActions(RenderTreeBuilder builder)
    {
        if (string.IsNullOrWhiteSpace(TipoProcedura))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "procedure-create practice-list-create");
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "class", "primary-button inline button-link practice-list-create-button");
            builder.AddAttribute(5, "aria-expanded", newMenuOpen ? "true" : "false");
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNewMenu));
            builder.OpenComponent<AppIcon>(7);
            builder.AddComponentParameter(8, "Name", "plus");
            builder.AddComponentParameter(9, "Size", 19);
            builder.CloseComponent();
            builder.AddMarkupContent(10, " Nuovo <span class=\"dropdown-chevron\" aria-hidden=\"true\"></span>");
            builder.CloseElement();

            if (newMenuOpen)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "procedure-create-menu");
                builder.AddAttribute(13, "role", "menu");
                RenderMenuItem(builder, 14, "/ricorsi/nuovo", "Ricorso per decreto ingiuntivo");
                // Opposition has no creation route, so its entry is static markup with a disabled
                // button.
                builder.AddMarkupContent(15, "<button type=\"button\" role=\"menuitem\" disabled>Opposizione <small>Non ancora disponibile</small></button>");
                RenderMenuItem(builder, 16, "/pratiche/nuova", "Pignoramento presso terzi");
                RenderMenuItem(builder, 17, "/pignoramenti-mobiliari/nuova", "Pignoramento mobiliare");
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        else if (NewProcedurePath is not null)
        {
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "type", "button");
            builder.AddAttribute(20, "class", "primary-button inline button-link practice-list-create-button");
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartNew(NewProcedurePath)));
            builder.OpenComponent<AppIcon>(22);
            builder.AddComponentParameter(23, "Name", "plus");
            builder.AddComponentParameter(24, "Size", 19);
            builder.CloseComponent();
            builder.AddMarkupContent(25, " ");
            builder.AddContent(26, NewButtonLabel);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "type", "button");
            builder.AddAttribute(29, "class", "primary-button inline button-link practice-list-create-button");
            // An attribute added without a value is emitted as a present boolean attribute, so
            // this button is always disabled.
            builder.AddAttribute(30, "disabled");
            builder.OpenComponent<AppIcon>(31);
            builder.AddComponentParameter(32, "Name", "plus");
            builder.AddComponentParameter(33, "Size", 19);
            builder.CloseComponent();
            builder.AddMarkupContent(34, " ");
            builder.AddContent(35, NewButtonLabel);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The caller's sequence number opens a region, so every menu item can reuse sequence numbers 0
    /// to 4. The lambda captures path, so each button navigates to its own route.
    /// </summary>
    void RenderMenuItem(RenderTreeBuilder builder, int sequence, string path, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "role", "menuitem");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartNew(path)));
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Counters show the summary fetched at initialization; FilterChangedAsync and ChangeSortAsync
    /// do not call LoadCountersAsync.
    /// </summary>
    void RenderCounters(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "practice-list-counters");
        builder.AddAttribute(2, "aria-label", "Riepilogo pratiche");
        RenderCounter(builder, 3, "practice-counter", activeCount, "Pratiche attive");
        RenderCounter(builder, 4, "practice-counter warning", dueSoonCount, "In scadenza entro 7 giorni");
        RenderCounter(builder, 5, "practice-counter danger", overdueCount, "Scadenze superate");
        RenderCounter(builder, 6, "practice-counter archived", archivedCount, "Pratiche archiviate");
        builder.CloseElement();
    }

    static void RenderCounter(RenderTreeBuilder builder, int sequence, string cssClass, int count, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.OpenElement(2, "strong");
        builder.AddContent(3, count);
        builder.CloseElement();
        builder.OpenElement(4, "span");
        builder.AddContent(5, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns a callback for a multi-select filter: the assignment stores the new id array in
    /// filters, then FilterChangedAsync reloads and saves preferences. The assignment still runs
    /// when FilterChangedAsync declines because of selected-only mode or a selection save.
    /// </summary>
    EventCallback<int[]> FilterSetter(Action<int[]> assign) =>
        EventCallback.Factory.Create<int[]>(this, async (int[] value) =>
        {
            assign(value);
            await FilterChangedAsync();
        });

    void RenderFilters(RenderTreeBuilder builder)
    {
        // Filters are locked while only selected rows are shown or a selection save runs;
        // FilterChangedAsync refuses the same two cases.
        var filtersDisabled = soloSelezionate || selectionSaving;

        builder.OpenElement(0, "fieldset");
        builder.AddAttribute(1, "class", "practice-filters " + (soloSelezionate ? "grid-filters-suspended" : null));
        builder.AddAttribute(2, "aria-label", "Filtri pratiche");
        // Disabling the fieldset disables the native inputs inside it. The child components also
        // receive Disabled explicitly.
        builder.AddAttribute(3, "disabled", filtersDisabled);

        builder.OpenElement(4, "label");
        builder.AddAttribute(5, "class", "search-field");
        builder.AddMarkupContent(6, "<span>Cerca</span>");
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "type", "search");
        builder.AddAttribute(9, "value", filters.Search);
        builder.AddAttribute(10, "placeholder", "Numero archivio, fascicolo, soggetto o posizione…");
        builder.AddAttribute(11, "autocomplete", "off");
        // The input is not bound two-way. The value is pushed from filters, and each keystroke
        // goes to SearchChangedAsync, which stores the text at once and debounces the reload.
        builder.AddAttribute(12, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchChangedAsync));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<FiltroMultiplo<DebitoreDto, int>>(13);
        builder.AddComponentParameter(14, "Label", "Debitore");
        builder.AddComponentParameter(15, "Opzioni", soggetti);
        // Debtors are keyed by Oid and shown by Denominazione; the chosen Oids go to
        // filters.DebitoriOid.
        builder.AddComponentParameter(16, "Chiave", new Func<DebitoreDto, int>(s => s.Oid));
        builder.AddComponentParameter(17, "Testo", new Func<DebitoreDto, string>(s => s.Denominazione));
        builder.AddComponentParameter(18, "Disabled", filtersDisabled);
        builder.AddComponentParameter(19, "Value", filters.DebitoriOid);
        builder.AddComponentParameter(20, "ValueChanged", FilterSetter(value => filters.DebitoriOid = value));
        builder.CloseComponent();

        builder.OpenComponent<FiltroPosizione>(21);
        // Falls back to an empty list while positions are unknown, and the filter is disabled in
        // that case too.
        builder.AddComponentParameter(22, "Posizioni", posizioni ?? Array.Empty<AnagraficaOption>());
        builder.AddComponentParameter(23, "TestoTutte", "Tutti");
        builder.AddComponentParameter(24, "Disabled", posizioni is null || filtersDisabled);
        builder.AddComponentParameter(25, "Value", filters.PosizioniOid);
        builder.AddComponentParameter(26, "ValueChanged", FilterSetter(value => filters.PosizioniOid = value));
        builder.CloseComponent();

        builder.OpenComponent<FiltroMultiplo<FasePraticaDto, int>>(27);
        builder.AddComponentParameter(28, "Label", "Fase");
        builder.AddComponentParameter(29, "Opzioni", fasi ?? Array.Empty<FasePraticaDto>());
        builder.AddComponentParameter(30, "Chiave", new Func<FasePraticaDto, int>(f => f.Oid));
        builder.AddComponentParameter(31, "Testo", new Func<FasePraticaDto, string>(f => f.Descrizione));
        builder.AddComponentParameter(32, "TestoTutti", "Tutte");
        builder.AddComponentParameter(33, "Disabled", fasi is null || filtersDisabled);
        builder.AddComponentParameter(34, "Value", filters.FasiOid);
        builder.AddComponentParameter(35, "ValueChanged", FilterSetter(value => filters.FasiOid = value));
        builder.CloseComponent();

        builder.OpenElement(36, "label");
        builder.AddMarkupContent(37, "<span>Scadenza</span>");
        builder.OpenElement(38, "select");
        builder.AddAttribute(39, "value", BindConverter.FormatValue(filters.StatoScadenza));
        // CreateBinder together with SetUpdatesAttributeName forms the two-way binding for the
        // select: the chosen value is stored in filters and the grid reloads.
        builder.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder<string?>(this, async value =>
        {
            filters.StatoScadenza = value;
            await FilterChangedAsync();
        }, filters.StatoScadenza));
        builder.SetUpdatesAttributeName("value");
        foreach (var opzione in OpzioniScadenza)
        {
            builder.OpenElement(41, "option");
            builder.AddAttribute(42, "value", opzione.Valore);
            builder.AddContent(43, opzione.Testo);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The three Changed callbacks only store the flags; the reload and the preference write
        // come from SelectionChanged. If every flag ends up false, LoadAsync clears the grid
        // without calling the API.
        builder.OpenComponent<StatoChecklistCombo>(44);
        builder.AddComponentParameter(45, "Attive", showActive);
        builder.AddComponentParameter(46, "Archiviate", showArchived);
        builder.AddComponentParameter(47, "Eliminate", showDeleted);
        builder.AddComponentParameter(48, "Disabled", filtersDisabled);
        builder.AddComponentParameter(49, "AttiveChanged", EventCallback.Factory.Create<bool>(this, (bool value) => showActive = value));
        builder.AddComponentParameter(50, "ArchiviateChanged", EventCallback.Factory.Create<bool>(this, (bool value) => showArchived = value));
        builder.AddComponentParameter(51, "EliminateChanged", EventCallback.Factory.Create<bool>(this, (bool value) => showDeleted = value));
        builder.AddComponentParameter(52, "SelectionChanged", EventCallback.Factory.Create(this, StateFilterChangedAsync));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the table: a selection header, seven sortable columns and a plain Stato column,
    /// followed by one keyed row per loaded item.
    /// </summary>
    void RenderTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "table-scroll");
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "class", "data-table practice-table selectable-grid");

        builder.OpenElement(4, "thead");
        builder.OpenElement(5, "tr");
        builder.OpenComponent<GridSelectionHeader>(6);
        builder.AddComponentParameter(7, "SoloSelezionate", soloSelezionate);
        builder.AddComponentParameter(8, "Disabled", SelectionBusy);
        builder.AddComponentParameter(9, "CambiaFiltro", EventCallback.Factory.Create(this, ToggleSelectionFilterAsync));
        builder.AddComponentParameter(10, "SelezionaTutti", EventCallback.Factory.Create(this, SelectAllAsync));
        builder.AddComponentParameter(11, "DeselezionaTutti", EventCallback.Factory.Create(this, ClearSelectionAsync));
        // Reference capture keeps selectionHeader pointing at the rendered header for
        // OpenSelectionMenu.
        builder.AddComponentReferenceCapture(12, value => selectionHeader = (GridSelectionHeader)value);
        builder.CloseComponent();
        RenderSortColumn(builder, 13, SortField.Type, "Tipo", "practice-type-column");
        RenderSortColumn(builder, 14, SortField.Practice, "Pratica");
        RenderSortColumn(builder, 15, SortField.FascicoloCount, "Fasc.", "practice-count-column", "Numero di pratiche nel fascicolo");
        RenderSortColumn(builder, 16, SortField.Debtor, "Debitore");
        RenderSortColumn(builder, 17, SortField.Position, "Posizione");
        RenderSortColumn(builder, 18, SortField.Phase, "Fase corrente");
        RenderSortColumn(builder, 19, SortField.Deadline, "Prossima scadenza");
        builder.AddMarkupContent(20, "<th>Stato</th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(21, "tbody");
        foreach (var item in items)
        {
            // Each row gets its own region, so RenderRow's numbering repeats safely on every pass.
            // The key set in RenderRow lets Blazor match rows by type and Oid when the list
            // changes.
            builder.OpenRegion(22);
            RenderRow(builder, item);
            builder.CloseRegion();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The optional class and title are added only when supplied, so otherwise the column component
    /// keeps its own defaults. The field is captured on each call, so each header sorts by its own
    /// field.
    /// </summary>
    void RenderSortColumn(RenderTreeBuilder builder, int sequence, SortField field, string label, string? cssClass = null, string? title = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SortableColumn<SortField>>(0);
        builder.AddComponentParameter(1, "Ordering", ordering);
        builder.AddComponentParameter(2, "Field", field);
        builder.AddComponentParameter(3, "Label", label);
        if (cssClass is not null) builder.AddComponentParameter(4, "CssClass", cssClass);
        if (title is not null) builder.AddComponentParameter(5, "Title", title);
        builder.AddComponentParameter(6, "OnSort", EventCallback.Factory.Create<MouseEventArgs>(this, args => ChangeSortAsync(field, args)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Clicking the row, or pressing Enter or space on it, opens the practice. The selection cell
    /// stops both events from reaching the row, so ticking the checkbox does not open it.
    /// </summary>
    void RenderRow(RenderTreeBuilder builder, PraticaElencoDto item)
    {
        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "class", "clickable-row " + GetRowClass(item));
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "title", "Apri la pratica");
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(item)));
        builder.AddAttribute(5, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => OpenFromKeyboard(item, args)));
        // Keyed by type and Oid, the same pair that is used to deduplicate appended pages and to
        // find a row after a selection change.
        builder.SetKey((item.TipoProcedura, item.Oid));

        builder.OpenElement(6, "td");
        builder.AddAttribute(7, "data-label", "Selezione");
        builder.AddAttribute(8, "class", "grid-selection-column");
        builder.AddAttribute(9, "title", "");
        // A right-click on the selection cell opens the header's selection menu, and the browser's
        // own context menu is suppressed.
        builder.AddAttribute(10, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSelectionMenu));
        builder.AddEventPreventDefaultAttribute(11, "oncontextmenu", true);
        builder.AddEventStopPropagationAttribute(12, "onclick", true);
        builder.AddEventStopPropagationAttribute(13, "onkeydown", true);
        builder.OpenElement(14, "input");
        builder.AddAttribute(15, "type", "checkbox");
        builder.AddAttribute(16, "class", "grid-row-checkbox");
        builder.AddAttribute(17, "disabled", SelectionBusy);
        builder.AddAttribute(18, "aria-label", "Seleziona pratica " + item.NumeroArchivio);
        builder.AddAttribute(19, "checked", BindConverter.FormatValue(item.Selezionata));
        // The checkbox shows item.Selezionata. A change goes to SetRowSelectionAsync, and the
        // row's flag changes only after the service accepts the update.
        builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder<bool>(this, value => SetRowSelectionAsync(item, value), item.Selezionata));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(21, "td");
        builder.AddAttribute(22, "data-label", "Tipo");
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "procedure-type-badge " + TypeBadgeClass(item.TipoProcedura));
        builder.AddAttribute(25, "aria-label", TypeDescription(item.TipoProcedura));
        builder.AddAttribute(26, "title", TypeDescription(item.TipoProcedura));
        builder.AddContent(27, TypeAbbreviation(item.TipoProcedura));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(28, "td");
        builder.AddAttribute(29, "data-label", "Pratica");
        builder.OpenElement(30, "strong");
        builder.AddContent(31, item.NumeroArchivio);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(32, "td");
        builder.AddAttribute(33, "data-label", "Nel fascicolo");
        builder.AddAttribute(34, "class", "practice-count-cell");
        builder.AddAttribute(35, "title", $"Pratiche nel fascicolo: {item.NumeroPraticheFascicolo}");
        builder.AddContent(36, item.NumeroPraticheFascicolo);
        builder.CloseElement();

        builder.OpenElement(37, "td");
        builder.AddAttribute(38, "data-label", "Debitore");
        // A blank debtor or position is shown as a dash.
        builder.AddContent(39, string.IsNullOrWhiteSpace(item.Debitore) ? "—" : item.Debitore);
        builder.CloseElement();

        builder.OpenElement(40, "td");
        builder.AddAttribute(41, "data-label", "Posizione");
        builder.AddContent(42, string.IsNullOrWhiteSpace(item.Posizione) ? "—" : item.Posizione);
        builder.CloseElement();

        builder.OpenElement(43, "td");
        builder.AddAttribute(44, "data-label", "Fase");
        if (string.IsNullOrWhiteSpace(item.Fase))
        {
            builder.AddMarkupContent(45, "<span class=\"muted\">—</span>");
        }
        else
        {
            builder.OpenElement(46, "span");
            builder.AddAttribute(47, "class", "phase-badge");
            builder.AddContent(48, item.Fase);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(49, "td");
        builder.AddAttribute(50, "data-label", "Scadenza");
        // A missing deadline shows a muted dash. Otherwise the date is formatted as dd/MM/yyyy and
        // styled by its deadline status.
        if (item.ProssimaScadenza.HasValue)
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "deadline-cell");
            builder.OpenElement(53, "span");
            builder.AddAttribute(54, "class", "deadline-badge " + DeadlineClass(item.StatoScadenza));
            builder.AddContent(55, item.ProssimaScadenza.Value.ToString("dd/MM/yyyy"));
            builder.CloseElement();
            builder.OpenElement(56, "small");
            builder.AddContent(57, item.DescrizioneProssimaScadenza);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(58, "<span class=\"muted\">—</span>");
        }
        builder.CloseElement();

        builder.OpenElement(59, "td");
        builder.AddAttribute(60, "data-label", "Stato");
        builder.OpenElement(61, "span");
        builder.AddAttribute(62, "class", "status-badge " + StatusClass(item));
        builder.AddContent(63, StatusLabel(item));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private Task<List<RigaStampa>> CaricaStampaAsync(CancellationToken token)
    {
        // Feeds the print preview. One options object, built from the current filters, sort and
        // selection mode, is reused for every page, and only Offset changes on each call. A failed
        // page throws InvalidOperationException with the server message or a default text. Each
        // row keeps the grid's row class and gets eight cells in column order. The fascicolo count
        // and the deadline's DayNumber are passed as the fifth argument beside their text.
        var filtri = BuildSearchOptions();
        return StampaGriglia.CaricaAsync<PraticaElencoDto, (string TipoProcedura, int Oid)>(
            async offset =>
            {
                filtri.Offset = offset;
                var risultato = await ApiClient.SearchAsync(filtri);
                return risultato.Success && risultato.Value is { } pagina
                    ? (pagina.Items, pagina.HasMore)
                    : throw new InvalidOperationException(risultato.ErrorMessage ?? "Impossibile caricare le pratiche.");
            },
            item => (item.TipoProcedura, item.Oid),
            (item, _) => new RigaStampa(GetRowClass(item), new[]
            {
                new CellaStampa(TypeAbbreviation(item.TipoProcedura), $"procedure-type-badge {TypeBadgeClass(item.TipoProcedura)}"),
                new CellaStampa(item.NumeroArchivio, "gp-bold"),
                new CellaStampa(item.NumeroPraticheFascicolo.ToString(), null, null, null, item.NumeroPraticheFascicolo),
                new CellaStampa(item.Debitore),
                new CellaStampa(item.Posizione),
                new CellaStampa(item.Fase, "phase-badge"),
                new CellaStampa(item.ProssimaScadenza?.ToString("dd/MM/yyyy"), $"deadline-badge {DeadlineClass(item.StatoScadenza)}", item.ProssimaScadenza.HasValue ? item.DescrizioneProssimaScadenza : null, null, item.ProssimaScadenza?.DayNumber),
                new CellaStampa(StatusLabel(item), $"status-badge {StatusClass(item)}")
            }),
            token);
    }

    /// <summary>
    /// The framework injects these services after construction; default! only silences nullability
    /// warnings until then.
    /// </summary>
    [Inject] IPelnoroUiSession AuthState { get; set; } = default!;
    [Inject] IPelnoroUiNavigation Navigation { get; set; } = default!;
    [Inject] IPreferenzeUiService PreferenzeClient { get; set; } = default!;
    [Inject] IAnagraficheUiService SoggettiClient { get; set; } = default!;
    [Inject] IPraticheUiService ApiClient { get; set; } = default!;

    /// <summary>
    /// Passed to the lookups, the counters and every search, and it picks the title and the create
    /// button. Null or empty gives the general view, including its create menu and Excel export.
    /// </summary>
    [Parameter] public string? TipoProcedura { get; set; }
    /// <summary>
    /// Raised with the new value whenever selected-only mode is switched, before the reload.
    /// </summary>
    [Parameter] public EventCallback<bool> SoloSelezionateChanged { get; set; }
    /// <summary>
    /// Raw deadline filter from the query string. It is read only at initialization, normalized,
    /// and preferred over the saved value when it is valid.
    /// </summary>
    [Parameter] public string? StatoScadenzaQuery { get; set; }

    string Title => TipoProcedura switch
    {
        "RICORSO_DECRETO_INGIUNTIVO" => "Ricorsi per decreto ingiuntivo",
        "OPPOSIZIONE" => "Opposizioni",
        "PIGNORAMENTO_MOBILIARE" => "Pignoramenti mobiliari",
        "PIGNORAMENTO_PRESSO_TERZI" => "Pignoramenti presso terzi",
        _ => "Scadenziario generale"
    };

    /// <summary>
    /// Any pending load, append, selection save or search debounce makes selection, printing and
    /// Load more unavailable.
    /// </summary>
    bool SelectionBusy => loading || loadingMore || selectionSaving || searchCancellation is not null;
    string NewButtonLabel => TipoProcedura switch
    {
        "RICORSO_DECRETO_INGIUNTIVO" => "Nuovo DI",
        "OPPOSIZIONE" => "Nuova Opp",
        "PIGNORAMENTO_PRESSO_TERZI" => "Nuovo PPT",
        "PIGNORAMENTO_MOBILIARE" => "Nuovo PM",
        _ => "Nuovo"
    };

    /// <summary>
    /// Null for OPPOSIZIONE and for anything unrecognized, which RenderCreateActions shows as a
    /// disabled button.
    /// </summary>
    string? NewProcedurePath => TipoProcedura switch
    {
        "RICORSO_DECRETO_INGIUNTIVO" => "/ricorsi/nuovo",
        "PIGNORAMENTO_PRESSO_TERZI" => "/pratiche/nuova",
        "PIGNORAMENTO_MOBILIARE" => "/pignoramenti-mobiliari/nuova",
        _ => null
    };

    protected override async Task OnInitializedAsync()
    {
        // Set before the lookups start, so the first render shows the loading message rather than
        // an empty state.
        loading = true;
        // The three lookup lists load in parallel. Each returns an error message or null, and all
        // non-empty messages are joined into one banner text after the first page has loaded.
        var errori = await Task.WhenAll(LoadSubjectsAsync(), LoadPositionsAsync(), LoadPhasesAsync());
        // Preferences are restored after the lookups have finished, so the saved ids can be
        // checked against them.
        await RestorePreferencesAsync();
        // Saved position and phase ids that are no longer offered are dropped: saved [3, 7] with
        // options 3 and 9 keeps [3]. A failed lookup leaves the saved ids untouched.
        if (posizioni is not null)
            filters.PosizioniOid = filters.PosizioniOid.Intersect(posizioni.Select(p => p.Oid)).ToArray();

        if (fasi is not null)
            filters.FasiOid = filters.FasiOid.Intersect(fasi.Select(f => f.Oid)).ToArray();
        // A valid query value wins over the saved one: " scaduta " becomes SCADUTA, while an
        // unknown value normalizes to null and the saved filter stays.
        filters.StatoScadenza = NormalizeDeadlineFilter(StatoScadenzaQuery) ?? filters.StatoScadenza;

        // A successful load clears error, so the lookup failures that disable the filters are put
        // in front of the load's own message only afterwards, and null when there are none; the
        // counters then report a failure only when nothing else is shown.
        await LoadAsync();
        // For example, lookup results [null, "A", null] and a load error "B" give the banner text
        // "A B".
        error = string.Join(" ", errori.Append(error).Where(value => !string.IsNullOrWhiteSpace(value)));
        if (error.Length == 0) error = null;
        // The counters run last, so their error can only fill an empty banner.
        await LoadCountersAsync();
        loading = false;
    }

    /// <summary>
    /// Asks for up to 500 debtors, then returns null on success or the service's error message.
    /// </summary>
    async Task<string?> LoadSubjectsAsync()
    {
        var risultato = await SoggettiClient.SearchAsync(null, true, 500);
        if (risultato.Success && risultato.Value is not null)
        {
            soggetti = risultato.Value;
            return null;
        }

        return risultato.ErrorMessage;
    }

    /// <summary>
    /// Positions arrive as full records and are reduced to Oid and Descrizione options for
    /// FiltroPosizione.
    /// </summary>
    async Task<string?> LoadPositionsAsync()
    {
        var risultato = await ApiClient.GetPositionsAsync(TipoProcedura);
        if (risultato.Success && risultato.Value is not null)
        {
            posizioni = risultato.Value.Select(item => new AnagraficaOption(item.Oid, item.Descrizione)).ToArray();
            return null;
        }

        return risultato.ErrorMessage;
    }

    async Task<string?> LoadPhasesAsync()
    {
        var risultato = await ApiClient.GetPhasesAsync(TipoProcedura);
        if (risultato.Success && risultato.Value is not null)
        {
            fasi = risultato.Value;
            return null;
        }

        return risultato.ErrorMessage;
    }

    /// <summary>
    /// Fetches the first page, replacing items, or with append set fetches the next page at offset
    /// items.Count.
    /// </summary>
    async Task LoadAsync(bool append = false)
    {
        // An append is refused while anything is busy or no page is left. A first-page load always
        // proceeds and supersedes any load in flight.
        if (disposed || append && (SelectionBusy || !hasMore)) return;
        // If one filter change starts load 5 and another starts load 6 before 5 returns, load 5's
        // response fails the check below and is ignored.
        var generation = ++loadGeneration;
        if (append) loadingMore = true; else loading = true;
        var options = BuildSearchOptions(append ? items.Count : 0);
        // With no state ticked and selected-only mode off there is nothing to ask for, so the grid
        // is emptied locally and no request is sent. The generation has still been bumped, so any
        // earlier response in flight is ignored.
        if (!soloSelezionate && string.IsNullOrEmpty(options.Stati))
        {
            items = [];
            hasMore = false;
            error = null;
            loading = false;
            loadingMore = false;
            return;
        }
        var risultato = await ApiClient.SearchAsync(options);
        // A stale response, or one that arrives after disposal, leaves every field as it was.
        if (generation != loadGeneration || disposed) return;
        if (risultato.Success && risultato.Value is not null)
        {
            if (append)
            {
                // Rows are keyed by type and Oid in the markup. A row that a change since the last
                // page moved onto this one is skipped, as the Agenda does.
                var presenti = items.Select(item => (item.TipoProcedura, item.Oid)).ToHashSet();
                items.AddRange(risultato.Value.Items.Where(item => presenti.Add((item.TipoProcedura, item.Oid))));
            }
            else
            {
                // A first-page load replaces the list entirely.
                items = risultato.Value.Items.ToList();
            }
            hasMore = risultato.Value.HasMore;
            error = null;
        }
        else
        {
            // On failure the rows already shown stay in place, with the error banner above them.
            error = risultato.ErrorMessage;
        }

        loading = false;
        loadingMore = false;
    }

    /// <summary>
    /// Bound to the Load more button; LoadAsync applies the busy and hasMore checks.
    /// </summary>
    Task LoadMoreAsync() => LoadAsync(append: true);

    /// <summary>
    /// Copies the current filters into a new options object. The id arrays are the same instances
    /// held by filters, Stati comes from the checkboxes and Sort from the serialized ordering.
    /// </summary>
    PraticheSearchOptions BuildSearchOptions(int offset = 0) => new()
    {
        TipoProcedura = TipoProcedura,
        Search = filters.Search,
        DebitoriOid = filters.DebitoriOid,
        PosizioniOid = filters.PosizioniOid,
        FasiOid = filters.FasiOid,
        Stati = BuildStates(),
        StatoScadenza = filters.StatoScadenza,
        Offset = offset,
        PageSize = PageSize,
        Sort = ordering.Serialize(),
        SoloSelezionate = soloSelezionate
    };

    /// <summary>
    /// Does nothing until the header has rendered and its reference has been captured.
    /// </summary>
    void OpenSelectionMenu(MouseEventArgs args) => selectionHeader?.ApriMenu(args);

    /// <summary>
    /// The toggle is ignored while busy, so a mode switch cannot overlap a load or a save.
    /// </summary>
    Task ToggleSelectionFilterAsync() =>
        SelectionBusy ? Task.CompletedTask : SetSelectionFilterAsync(!soloSelezionate);

    /// <summary>
    /// Clears the rows before notifying the parent and reloading, so the grid empties at once
    /// instead of showing rows from the other mode.
    /// </summary>
    async Task SetSelectionFilterAsync(bool value)
    {
        soloSelezionate = value;
        items.Clear();
        hasMore = false;
        await SoloSelezionateChanged.InvokeAsync(soloSelezionate);
        await LoadAsync();
    }

    /// <summary>
    /// Stores one row's choice, identified by Oid together with procedure type.
    /// </summary>
    Task SetRowSelectionAsync(PraticaElencoDto pratica, bool selezionata) =>
        UpdateSelectionAsync(new AggiornaSelezioneGrigliaRequest<PraticheSearchOptions>(OperazioneSelezioneGriglia.ImpostaRiga)
        {
            Oid = pratica.Oid,
            TipoProcedura = pratica.TipoProcedura,
            Selezionata = selezionata
        });

    /// <summary>
    /// Selects every result of the current filters, sent as search options. In selected-only mode
    /// it does nothing.
    /// </summary>
    Task SelectAllAsync() => !soloSelezionate
        ? UpdateSelectionAsync(new AggiornaSelezioneGrigliaRequest<PraticheSearchOptions>(OperazioneSelezioneGriglia.SelezionaRisultati) { Filtri = BuildSearchOptions() })
        : Task.CompletedTask;

    Task ClearSelectionAsync() => UpdateSelectionAsync(new AggiornaSelezioneGrigliaRequest<PraticheSearchOptions>(OperazioneSelezioneGriglia.DeselezionaTutto));

    /// <summary>
    /// Sends one selection change and copies it into the loaded rows only after the service reports
    /// success. The busy check and the selectionSaving flag keep requests from overlapping.
    /// </summary>
    async Task UpdateSelectionAsync(AggiornaSelezioneGrigliaRequest<PraticheSearchOptions> richiesta)
    {
        if (SelectionBusy) return;
        selectionSaving = true;
        try
        {
            var risultato = await ApiClient.AggiornaSelezioneAsync(richiesta);
            if (disposed) return;
            // A failed call, or a false result, leaves the rows unchanged and shows the error.
            if (!risultato.Success || !risultato.Value)
            {
                error = risultato.ErrorMessage ?? "Impossibile salvare la selezione delle pratiche.";
                return;
            }
            error = null;
            if (richiesta.Operazione == OperazioneSelezioneGriglia.ImpostaRiga)
            {
                // Only the matching loaded row is updated locally; if it is not among the loaded
                // rows, nothing else changes.
                var index = items.FindIndex(item => item.Oid == richiesta.Oid && item.TipoProcedura == richiesta.TipoProcedura);
                if (index >= 0)
                {
                    // In selected-only mode an unticked row leaves the list at once. Otherwise the
                    // row is replaced with a copy carrying the new flag.
                    if (soloSelezionate && !richiesta.Selezionata) items.RemoveAt(index);
                    else items[index] = items[index] with { Selezionata = richiesta.Selezionata };
                }
                return;
            }
            // Clearing everything while in selected-only mode switches the mode off and reloads
            // with the normal filters.
            if (soloSelezionate && richiesta.Operazione == OperazioneSelezioneGriglia.DeselezionaTutto)
            {
                await SetSelectionFilterAsync(false);
                return;
            }
            // Select all and clear all then set every loaded row to the same flag: true for
            // SelezionaRisultati, false for DeselezionaTutto.
            var selezionata = richiesta.Operazione == OperazioneSelezioneGriglia.SelezionaRisultati;
            for (var index = 0; index < items.Count; index++) items[index] = items[index] with { Selezionata = selezionata };
        }
        finally
        {
            selectionSaving = false;
        }
    }

    /// <summary>
    /// The flag blocks repeated clicks. The call passes no filters or sort from this page.
    /// </summary>
    async Task ExportExcelAsync()
    {
        if (exporting) return;
        exporting = true;
        error = null;
        try
        {
            var result = await ApiClient.ExportExcelAsync();
            if (!result.Success)
                error = result.ErrorMessage ?? "Impossibile preparare l'esportazione Excel.";
        }
        finally
        {
            exporting = false;
        }
    }

    /// <summary>
    /// The counters are replaced only on success. A failure fills the banner only when it is empty.
    /// </summary>
    async Task LoadCountersAsync()
    {
        var risultato = await ApiClient.GetSummaryAsync(TipoProcedura);
        if (!risultato.Success || risultato.Value is null)
        {
            error ??= risultato.ErrorMessage;
            return;
        }

        activeCount = risultato.Value.Attive;
        dueSoonCount = risultato.Value.InScadenza;
        overdueCount = risultato.Value.Scadute;
        archivedCount = risultato.Value.Archiviate;
    }

    /// <summary>
    /// Shared path for every filter change: reload the first page, then persist. Ignored in
    /// selected-only mode or during a selection save.
    /// </summary>
    async Task FilterChangedAsync()
    {
        if (soloSelezionate || selectionSaving) return;
        await LoadAsync();
        await PersistPreferencesAsync();
    }

    async Task StateFilterChangedAsync() => await FilterChangedAsync();

    /// <summary>
    /// Stores the text at once, then waits 250 ms. Each keystroke cancels the previous wait, so if
    /// "a" then "b" are typed quickly, only the wait started by "b" completes and triggers
    /// FilterChangedAsync. A cancelled wait ends quietly in the empty catch.
    /// </summary>
    async Task SearchChangedAsync(ChangeEventArgs args)
    {
        if (soloSelezionate || selectionSaving) return;
        filters.Search = args.Value?.ToString() ?? string.Empty;
        searchCancellation?.Cancel();
        // The using declaration disposes this source when the method returns. searchCancellation
        // is cleared before the reload so the reload does not count as busy.
        using var cancellation = new CancellationTokenSource();
        searchCancellation = cancellation;
        try
        {
            await Task.Delay(250, cancellation.Token);
            searchCancellation = null;
            await FilterChangedAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Joins the ticked states in a fixed order: active and deleted give "ATTIVA,ELIMINATA". None
    /// ticked gives an empty string, which LoadAsync treats as nothing to load.
    /// </summary>
    string BuildStates() => string.Join(',', new[]
    {
        showActive ? "ATTIVA" : null, showArchived ? "ARCHIVIATA" : null, showDeleted ? "ELIMINATA" : null
    }.Where(value => value is not null));

    bool HasSelectedState => showActive || showArchived || showDeleted;

    /// <summary>
    /// Copies saved filters and sort into the fields. A failed call keeps the defaults. A JSON
    /// error in the filters also skips restoring the sort, because control jumps straight to the
    /// catch.
    /// </summary>
    async Task RestorePreferencesAsync()
    {
        restoringPreferences = true;
        try
        {
            var risultato = await PreferenzeClient.GetAsync();
            if (!risultato.Success || risultato.Value is null) return;
            if (!string.IsNullOrWhiteSpace(risultato.Value.FiltriPratiche))
            {
                var filtri = JsonSerializer.Deserialize<GridFilters>(
                    risultato.Value.FiltriPratiche);
                if (filtri is not null)
                {
                    filters.Search = filtri.Search ?? string.Empty;
                    // LeggiOid receives both the id array and the single-id field of the saved
                    // record.
                    filters.DebitoriOid = FiltriGriglia.LeggiOid(filtri.DebitoriOid, filtri.DebitoreOid);
                    filters.PosizioniOid = FiltriGriglia.LeggiOid(filtri.PosizioniOid, filtri.PosizioneOid);
                    filters.FasiOid = FiltriGriglia.LeggiOid(filtri.FasiOid, filtri.FaseOid);
                    filters.StatoScadenza = filtri.StatoScadenza;
                    showActive = filtri.Attive;
                    showArchived = filtri.Archiviate;
                    showDeleted = filtri.Eliminate;
                }
            }

            ordering.Restore(risultato.Value.OrdinamentoPratiche);
        }
        catch (JsonException)
        {
        }
        finally
        {
            restoringPreferences = false;
        }
    }

    /// <summary>
    /// Saves the current filters and sort as JSON. The snapshot is taken after the semaphore is
    /// acquired, so a write queued behind another carries the latest state. The result of the
    /// update call is not inspected.
    /// </summary>
    async Task PersistPreferencesAsync()
    {
        if (restoringPreferences) return;
        await preferenceWrites.WaitAsync();
        try
        {
            // Only the id arrays are written; the single-id fields keep their default of 0.
            var filtri = new GridFilters(filters.Search, filters.StatoScadenza, showActive, showArchived, showDeleted, filters.DebitoriOid, filters.PosizioniOid, filters.FasiOid);
            await PreferenzeClient.UpdatePracticesAsync(new AggiornaPreferenzePraticheRequest
            {
                FiltriPratiche = JsonSerializer.Serialize(filtri),
                OrdinamentoPratiche = ordering.Serialize()
            });
        }
        finally
        {
            preferenceWrites.Release();
        }
    }

    /// <summary>
    /// Rows whose type has no detail path do nothing when opened; the others navigate to the path
    /// followed by the Oid.
    /// </summary>
    void Open(PraticaElencoDto item)
    {
        if (DetailPath(item.TipoProcedura) is { } path)
            Navigation.NavigateTo($"{path}/{item.Oid}");
    }

    void ToggleNewMenu()
    {
        newMenuOpen = !newMenuOpen;
    }

    /// <summary>
    /// Closes the menu before navigating. A null path does nothing.
    /// </summary>
    void StartNew(string? path)
    {
        if (path is null) return;
        newMenuOpen = false;
        Navigation.NavigateTo(path);
    }

    void OpenFromKeyboard(PraticaElencoDto item, KeyboardEventArgs args)
    {
        if (args.Key is "Enter" or " ")
        {
            Open(item);
        }
    }

    /// <summary>
    /// The field, Shift state and Ctrl or Cmd state are passed to the ordering, then the first page
    /// reloads and the sort is saved. Only a running selection save blocks it.
    /// </summary>
    async Task ChangeSortAsync(SortField field, MouseEventArgs args)
    {
        if (selectionSaving) return;
        ordering.Change(field, args.ShiftKey, args.CtrlKey || args.MetaKey);
        await LoadAsync(); await PersistPreferencesAsync();
    }

    /// <summary>
    /// Procedure types without a detail page, such as OPPOSIZIONE, have no path and do not open.
    /// </summary>
    static string? DetailPath(string tipoProcedura) => tipoProcedura switch
    {
        "RICORSO_DECRETO_INGIUNTIVO" => "/ricorsi",
        "PIGNORAMENTO_PRESSO_TERZI" => "/pratiche",
        "PIGNORAMENTO_MOBILIARE" => "/pignoramenti-mobiliari",
        _ => null
    };

    static string TypeAbbreviation(string tipoProcedura) => tipoProcedura switch
    {
        "RICORSO_DECRETO_INGIUNTIVO" => "DI",
        "OPPOSIZIONE" => "OP",
        "PIGNORAMENTO_PRESSO_TERZI" => "PPT",
        "PIGNORAMENTO_MOBILIARE" => "PM",
        _ => "?"
    };

    static string TypeDescription(string tipoProcedura) => tipoProcedura switch
    {
        "RICORSO_DECRETO_INGIUNTIVO" => "Ricorso per decreto ingiuntivo",
        "OPPOSIZIONE" => "Opposizione",
        "PIGNORAMENTO_PRESSO_TERZI" => "Pignoramento presso terzi",
        "PIGNORAMENTO_MOBILIARE" => "Pignoramento mobiliare",
        _ => "Tipo di pratica sconosciuto"
    };

    static string TypeBadgeClass(string tipoProcedura) => tipoProcedura switch
    {
        "RICORSO_DECRETO_INGIUNTIVO" => "type-di",
        "OPPOSIZIONE" => "type-op",
        "PIGNORAMENTO_PRESSO_TERZI" => "type-ppt",
        "PIGNORAMENTO_MOBILIARE" => "type-pm",
        _ => "type-unknown"
    };

    /// <summary>
    /// The first match wins: deleted beats archived, which beats overdue, so an archived and
    /// overdue practice gets inactive-row.
    /// </summary>
    static string GetRowClass(PraticaElencoDto item)
    {
        if (item.Eliminata) return "deleted-row";
        if (item.Archiviata) return "inactive-row";
        if (item.StatoScadenza == "SCADUTA") return "overdue-row";
        return string.Empty;
    }

    static string StatusLabel(PraticaElencoDto item)
    {
        if (item.Eliminata) return "Eliminata";
        if (item.Archiviata) return "Archiviata";
        return "Attiva";
    }

    static string StatusClass(PraticaElencoDto item)
    {
        if (item.Eliminata) return "deleted";
        if (item.Archiviata) return "inactive";
        return "active";
    }

    static string DeadlineClass(string? status) => status switch
    {
        "SCADUTA" => "overdue",
        "OGGI" => "today",
        "IMMINENTE" => "soon",
        "REGOLARE" => "regular",
        _ => "none"
    };

    /// <summary>
    /// Trims and upper-cases the value, then accepts only the six known deadline values. Anything
    /// else, including null, gives null.
    /// </summary>
    static string? NormalizeDeadlineFilter(string? value) => value?.Trim().ToUpperInvariant() switch
    {
        "ENTRO_7_GIORNI" => "ENTRO_7_GIORNI",
        "SCADUTA" => "SCADUTA",
        "OGGI" => "OGGI",
        "IMMINENTE" => "IMMINENTE",
        "REGOLARE" => "REGOLARE",
        "NESSUNA" => "NESSUNA",
        _ => null
    };

    /// <summary>
    /// Cancelling the debounce stops a queued reload. The disposed flag makes LoadAsync and
    /// UpdateSelectionAsync drop responses that arrive later.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        searchCancellation?.Cancel();
    }

    /// <summary>
    /// Fields for the sortable columns; Stato has none. The ordering serializes them for requests
    /// and preferences.
    /// </summary>
    enum SortField
    {
        Type,
        Practice,
        FascicoloCount,
        Debtor,
        Position,
        Phase,
        Deadline
    }

    /// <summary>
    /// Shape of the saved filter JSON, with property names as the keys. The single-id fields
    /// default to 0 and are read together with the arrays on restore.
    /// </summary>
    sealed record GridFilters(string Search, string? StatoScadenza, bool Attive, bool Archiviate, bool Eliminate, int[]? DebitoriOid = null, int[]? PosizioniOid = null, int[]? FasiOid = null, int DebitoreOid = 0, int PosizioneOid = 0, int FaseOid = 0);
}
