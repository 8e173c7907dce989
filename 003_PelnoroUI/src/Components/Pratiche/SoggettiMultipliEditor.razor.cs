/*
 * Renders a labelled list of subjects and a modal picker for adding more, plus a confirmation
 * dialog for removing one. The component never changes Items itself: it raises ItemAdded with the
 * chosen option and ItemRemoved with the removed item's Oid, so the parent must update Items. In
 * the picker, typing runs a search through SearchAsync after a 180 ms pause. A newer search or
 * closing the picker cancels the pending one, and searchVersion discards results that arrive late.
 * When no result matches the typed text, CreateAsync can create a new subject, which is then
 * added. Opening the picker sets focusSearch, and OnAfterRenderAsync moves focus to the search
 * box.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelnoro.UI.Components.Shared;

namespace Pelnoro.UI.Components.Pratiche;

public class SoggettiMultipliEditor : ComponentBase, IDisposable
{
    /// <summary>
    /// Shown in the heading and, lowercased, in the removal message.
    /// </summary>
    [Parameter, EditorRequired] public string Label { get; set; } = string.Empty;
    /// <summary>
    /// Lowercased into the add button's title, the empty-list text and the picker and removal
    /// dialog titles.
    /// </summary>
    [Parameter, EditorRequired] public string SingularLabel { get; set; } = string.Empty;
    /// <summary>
    /// Entries are matched by Oid to mark search results as already added and to block adding
    /// duplicates.
    /// </summary>
    [Parameter] public IReadOnlyList<AnagraficaOption> Items { get; set; } = [];
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool Invalid { get; set; }
    /// <summary>
    /// Receives the current search text, including an empty string when the picker opens; any
    /// exception becomes the "Ricerca non disponibile." message.
    /// </summary>
    [Parameter, EditorRequired] public Func<string, Task<IReadOnlyList<AnagraficaOption>>> SearchAsync { get; set; } = default!;
    /// <summary>
    /// Receives the trimmed search text; the subject is added only when the result has Success set
    /// and a non-null Option.
    /// </summary>
    [Parameter, EditorRequired] public Func<string, Task<AnagraficaCreateResult>> CreateAsync { get; set; } = default!;
    [Parameter] public EventCallback<AnagraficaOption> ItemAdded { get; set; }
    /// <summary>
    /// Carries the removed item's Oid, not its position in Items.
    /// </summary>
    [Parameter] public EventCallback<int> ItemRemoved { get; set; }

    /// <summary>
    /// A GUID-based id keeps the dialog's aria-labelledby target unique when several editors share
    /// a page.
    /// </summary>
    private readonly string pickerTitleId = $"subject-picker-{Guid.NewGuid():N}";
    private IReadOnlyList<AnagraficaOption> options = [];
    private AnagraficaOption? candidate;
    private AnagraficaOption? pendingRemoval;
    /// <summary>
    /// Replaced on every search, so only the newest debounce delay can still be cancelled.
    /// </summary>
    private CancellationTokenSource? searchCancellation;
    private string searchText = string.Empty;
    private string? searchError;
    private string? createError;
    private bool pickerOpen;
    private bool searching;
    private bool creating;
    private bool focusSearch;
    /// <summary>
    /// Raised by each search and by ClosePicker; a search applies its outcome only while its own
    /// number is still the current one.
    /// </summary>
    private int searchVersion;
    private ElementReference searchInput;

    private string PickerTitleId => pickerTitleId;

    /// <summary>
    /// Offered only for non-blank text that no result matches after trimming, ignoring case in the
    /// current culture. For example, " Rossi " against a result "rossi" shows no create button.
    /// </summary>
    private bool CanCreate => pickerOpen
        && !Disabled
        && !searching
        && searchError is null
        && !string.IsNullOrWhiteSpace(searchText)
        && !options.Any(item => string.Equals(item.Text.Trim(), searchText.Trim(), StringComparison.CurrentCultureIgnoreCase));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // When Invalid is false the null appended converts to an empty string, leaving only the
        // base class.
        builder.AddAttribute(1, "class", "multi-subject-editor " + (Invalid ? "field-invalid" : null));

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "multi-subject-heading");
        builder.OpenElement(4, "span");
        builder.AddContent(5, Label);
        builder.CloseElement();
        builder.AddMarkupContent(6, " ");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", "multi-subject-add");
        builder.AddAttribute(10, "title", "Aggiungi " + SingularLabel.ToLowerInvariant());
        builder.AddAttribute(11, "aria-label", "Aggiungi " + SingularLabel.ToLowerInvariant());
        builder.AddAttribute(12, "disabled", Disabled);
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPickerAsync));
        builder.AddMarkupContent(14, "<span aria-hidden=\"true\">+</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "multi-subject-list");
        if (Items.Count == 0)
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "multi-subject-empty");
            builder.AddContent(20, "Nessun ");
            builder.AddContent(21, SingularLabel.ToLowerInvariant());
            builder.AddContent(22, " inserito");
            builder.CloseElement();
        }
        else
        {
            foreach (var item in Items)
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "multi-subject-row");
                builder.OpenElement(25, "strong");
                builder.AddContent(26, item.Text);
                builder.CloseElement();
                // Disabled editors list their items without remove buttons.
                if (!Disabled)
                {
                    builder.OpenElement(27, "button");
                    builder.AddAttribute(28, "type", "button");
                    builder.AddAttribute(29, "class", "text-button danger-text");
                    // Only stores the item; removal happens after ConfirmDialog confirms it.
                    builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskRemove(item)));
                    builder.AddContent(31, "Elimina");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();

        if (pickerOpen)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "modal-backdrop");
            builder.AddAttribute(34, "role", "presentation");
            // A click on the backdrop closes the picker.
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePicker));

            builder.OpenElement(36, "section");
            builder.AddAttribute(37, "class", "modal-card subject-picker-dialog");
            builder.AddAttribute(38, "role", "dialog");
            builder.AddAttribute(39, "aria-modal", "true");
            builder.AddAttribute(40, "aria-labelledby", PickerTitleId);
            // Stops clicks inside the dialog from reaching the backdrop's close handler.
            builder.AddEventStopPropagationAttribute(41, "onclick", true);
            builder.AddAttribute(42, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandlePickerKeyDown));

            builder.OpenElement(43, "header");
            builder.AddAttribute(44, "class", "modal-header");
            builder.OpenElement(45, "h2");
            builder.AddAttribute(46, "id", PickerTitleId);
            builder.AddContent(47, "Aggiungi ");
            builder.AddContent(48, SingularLabel.ToLowerInvariant());
            builder.CloseElement();
            builder.AddMarkupContent(49, " ");
            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "type", "button");
            builder.AddAttribute(52, "class", "icon-button");
            builder.AddAttribute(53, "aria-label", "Chiudi");
            // ClosePicker also ignores calls while creating, so a creation cannot be abandoned
            // halfway.
            builder.AddAttribute(54, "disabled", creating);
            builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePicker));
            builder.AddMarkupContent(56, "×");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(58, "label");
            builder.AddAttribute(59, "class", "field subject-picker-search");
            builder.AddMarkupContent(60, "<span>Ricerca in anagrafica</span> ");
            builder.OpenElement(61, "input");
            builder.AddAttribute(62, "type", "search");
            builder.AddAttribute(63, "placeholder", "Digita una denominazione…");
            builder.AddAttribute(64, "maxlength", "250");
            builder.AddAttribute(65, "disabled", creating);
            builder.AddAttribute(66, "autocomplete", "off");
            builder.AddAttribute(67, "value", BindConverter.FormatValue(searchText));
            // Updates searchText on every keystroke, then starts the debounced search.
            builder.AddAttribute(68, "oninput", EventCallback.Factory.CreateBinder(this, async value =>
            {
                searchText = value!;
                await SearchChangedAsync();
            }, searchText));
            builder.SetUpdatesAttributeName("value");
            // The captured reference is what OnAfterRenderAsync focuses.
            builder.AddElementReferenceCapture(69, reference => searchInput = reference);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "subject-picker-results");
            builder.AddAttribute(73, "role", "listbox");
            builder.AddAttribute(74, "aria-label", "Risultati della ricerca");
            // Status is chosen in priority order: searching, then error, then no results, then the
            // option list.
            if (searching)
            {
                builder.AddMarkupContent(75, "<span class=\"subject-picker-status\">Ricerca…</span>");
            }
            else if (!string.IsNullOrWhiteSpace(searchError))
            {
                builder.OpenElement(76, "span");
                builder.AddAttribute(77, "class", "subject-picker-error");
                builder.AddContent(78, searchError);
                builder.CloseElement();
            }
            else if (options.Count == 0)
            {
                builder.AddMarkupContent(79, "<span class=\"subject-picker-status\">Nessun soggetto trovato.</span>");
            }
            else
            {
                foreach (var option in options)
                {
                    // Results already in Items are disabled and labelled, so they can be neither
                    // selected nor added.
                    var alreadyAdded = Items.Any(item => item.Oid == option.Oid);
                    var selected = candidate?.Oid == option.Oid;
                    builder.OpenElement(80, "button");
                    builder.AddAttribute(81, "type", "button");
                    builder.AddAttribute(82, "role", "option");
                    builder.AddAttribute(83, "aria-selected", selected ? "true" : "false");
                    builder.AddAttribute(84, "class", "subject-picker-option " + (selected ? "selected" : null));
                    builder.AddAttribute(85, "disabled", creating || alreadyAdded);
                    // A single click only marks the candidate for Conferma; a double click adds
                    // the option at once.
                    builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCandidate(option)));
                    builder.AddAttribute(87, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddOptionAsync(option)));
                    builder.OpenElement(88, "span");
                    builder.AddContent(89, option.Text);
                    builder.CloseElement();
                    if (alreadyAdded)
                    {
                        builder.AddMarkupContent(90, "<small>Già inserito</small>");
                    }
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            if (!searching && options.Count > 0)
            {
                builder.AddMarkupContent(91, "<small class=\"subject-picker-hint\">Doppio clic su un risultato per aggiungerlo subito.</small>");
            }

            if (!string.IsNullOrWhiteSpace(createError))
            {
                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "subject-picker-error");
                builder.AddAttribute(94, "role", "alert");
                builder.AddContent(95, createError);
                builder.CloseElement();
            }

            builder.OpenElement(96, "footer");
            builder.AddAttribute(97, "class", "modal-actions");
            // Shows the trimmed text, or "Creazione…" while CreateAsync runs.
            if (CanCreate)
            {
                var createLabel = creating ? "Creazione…" : "Crea “" + searchText.Trim() + "”";
                builder.OpenElement(98, "button");
                builder.AddAttribute(99, "type", "button");
                builder.AddAttribute(100, "class", "smart-selector-create subject-picker-create");
                builder.AddAttribute(101, "title", createLabel);
                builder.AddAttribute(102, "disabled", creating);
                builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateSubjectAsync));
                builder.AddMarkupContent(104, "<span aria-hidden=\"true\">＋</span> ");
                builder.OpenElement(105, "span");
                builder.AddAttribute(106, "class", "subject-picker-create-label");
                builder.AddContent(107, createLabel);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "subject-picker-selection-actions");
            builder.OpenElement(110, "button");
            builder.AddAttribute(111, "type", "button");
            builder.AddAttribute(112, "class", "secondary-button");
            builder.AddAttribute(113, "disabled", creating);
            builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePicker));
            builder.AddContent(115, "Annulla");
            builder.CloseElement();
            builder.AddMarkupContent(116, " ");
            builder.OpenElement(117, "button");
            builder.AddAttribute(118, "type", "button");
            builder.AddAttribute(119, "class", "primary-button inline");
            // Conferma stays disabled until a result has been selected.
            builder.AddAttribute(120, "disabled", candidate is null || creating);
            builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmCandidateAsync));
            builder.AddContent(122, "Conferma");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The dialog is always part of the tree; it opens whenever pendingRemoval is set.
        builder.OpenComponent<ConfirmDialog>(123);
        builder.AddComponentParameter(124, "Open", pendingRemoval is not null);
        builder.AddComponentParameter(125, "Title", "Elimina " + SingularLabel.ToLowerInvariant());
        builder.AddComponentParameter(126, "Message", RemovalMessage);
        builder.AddComponentParameter(127, "ConfirmLabel", "Elimina");
        builder.AddComponentParameter(128, "ConfirmButtonClass", "danger-button");
        builder.AddComponentParameter(129, "OnConfirm", EventCallback.Factory.Create(this, ConfirmRemoveAsync));
        builder.AddComponentParameter(130, "OnCancel", EventCallback.Factory.Create(this, CancelRemove));
        builder.CloseComponent();
    }

    /// <summary>
    /// Resets the candidate and text, then searches the empty query without delay so results appear
    /// as soon as the picker opens.
    /// </summary>
    private async Task OpenPickerAsync()
    {
        if (Disabled || pickerOpen) return;
        pickerOpen = true;
        focusSearch = true;
        candidate = null;
        searchText = string.Empty;
        await RunSearchAsync(searchText, immediate: true);
    }

    /// <summary>
    /// The flag is cleared before awaiting, so later renders do not move focus back to the search
    /// box.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!focusSearch) return;
        focusSearch = false;
        await searchInput.FocusAsync();
    }

    /// <summary>
    /// Any edit drops the selected candidate and the last creation error, because both refer to the
    /// previous text.
    /// </summary>
    private async Task SearchChangedAsync()
    {
        candidate = null;
        createError = null;
        await RunSearchAsync(searchText, immediate: false);
    }

    /// <summary>
    /// Typing "ro" and then "ros" within 180 ms gives versions 1 and 2. Call 1's delay is
    /// cancelled, and call 1 returns through the cancellation catch. Its finally sees 1 != 2 and
    /// leaves searching set for call 2. SearchAsync receives no token, so results from a call that
    /// has already been overtaken are dropped only by the version check.
    /// </summary>
    private async Task RunSearchAsync(string query, bool immediate)
    {
        searchCancellation?.Cancel();
        searchCancellation?.Dispose();
        searchCancellation = new CancellationTokenSource();
        var token = searchCancellation.Token;
        var currentVersion = ++searchVersion;
        searchError = null;
        searching = true;
        try
        {
            if (!immediate) await Task.Delay(180, token);
            // Rendering here shows "Ricerca…" before SearchAsync is awaited.
            await InvokeAsync(StateHasChanged);
            var result = await SearchAsync(query);
            if (currentVersion != searchVersion) return;
            options = result;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }
        catch
        {
            // A failure from an overtaken search must not overwrite the newer search's state.
            if (currentVersion != searchVersion) return;
            searchError = "Ricerca non disponibile.";
            options = [];
        }
        finally
        {
            // Only the current search may clear the flag, so the status stays visible while a
            // newer search runs.
            if (currentVersion == searchVersion) searching = false;
        }
    }

    private void SelectCandidate(AnagraficaOption option) => candidate = option;

    /// <summary>
    /// Does nothing unless the picker is open, the editor is enabled, no creation is running and
    /// the Oid is not already in Items. The picker is closed before ItemAdded is raised.
    /// </summary>
    private async Task AddOptionAsync(AnagraficaOption option)
    {
        if (!pickerOpen || Disabled || creating || Items.Any(item => item.Oid == option.Oid)) return;
        ClosePicker();
        await ItemAdded.InvokeAsync(option);
    }

    /// <summary>
    /// Conferma reaches here only with a candidate set, but a null candidate is still ignored.
    /// </summary>
    private Task ConfirmCandidateAsync()
        => candidate is null ? Task.CompletedTask : AddOptionAsync(candidate);

    /// <summary>
    /// The creating flag blocks a second creation and keeps the picker open during the call. The
    /// finally block resets creating before AddOptionAsync runs, because AddOptionAsync returns
    /// early while creating is set. A created option whose Oid is already in Items is not added,
    /// and the picker stays open.
    /// </summary>
    private async Task CreateSubjectAsync()
    {
        if (creating || !CanCreate) return;
        creating = true;
        createError = null;
        AnagraficaCreateResult result;
        try
        {
            result = await CreateAsync(searchText.Trim());
        }
        catch
        {
            createError = "Impossibile creare il soggetto.";
            return;
        }
        finally
        {
            creating = false;
        }
        if (!result.Success || result.Option is null)
        {
            // The service's own message is preferred; the default message covers a null one.
            createError = result.ErrorMessage ?? "Impossibile creare il soggetto.";
            return;
        }
        await AddOptionAsync(result.Option);
    }

    private void HandlePickerKeyDown(KeyboardEventArgs args)
    {
        // Escape follows the same path as the other close buttons, so it is ignored during
        // creation.
        if (args.Key == "Escape") ClosePicker();
    }

    private void ClosePicker()
    {
        if (creating) return;
        searchCancellation?.Cancel();
        // Raising the version makes any search still awaiting SearchAsync discard its outcome and
        // leave searching alone.
        searchVersion++;
        pickerOpen = false;
        candidate = null;
        options = [];
        searchError = null;
        createError = null;
        searching = false;
        // searchText is not cleared here; OpenPickerAsync clears it on the next opening.
        focusSearch = false;
    }

    /// <summary>
    /// Empty while nothing awaits removal, so the closed dialog has no stale text.
    /// </summary>
    private string RemovalMessage => pendingRemoval is null
        ? string.Empty
        : $"Eliminare {pendingRemoval.Text} dall'elenco {Label.ToLowerInvariant()}?";

    private void AskRemove(AnagraficaOption item) => pendingRemoval = item;

    private void CancelRemove() => pendingRemoval = null;

    /// <summary>
    /// pendingRemoval is cleared before ItemRemoved is raised, so the dialog is closed by the time
    /// the parent handles the removal.
    /// </summary>
    private async Task ConfirmRemoveAsync()
    {
        if (pendingRemoval is null) return;
        var oid = pendingRemoval.Oid;
        pendingRemoval = null;
        await ItemRemoved.InvokeAsync(oid);
    }

    /// <summary>
    /// Cancels a pending debounce delay so it does not continue after the component is removed.
    /// </summary>
    public void Dispose()
    {
        searchCancellation?.Cancel();
        searchCancellation?.Dispose();
    }
}
