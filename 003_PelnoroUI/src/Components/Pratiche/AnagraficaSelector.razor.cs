/*
 * A Blazor search box that fetches options through the SearchAsync callback, reports picks through
 * SelectedChanged and can create a missing entry through CreateAsync. It has two modes, chosen by
 * whether ClearSelectionLabel is null. In free mode, typing clears the selection at once, and
 * results appear only after input. In the other mode, focus or click loads an unfiltered list, a
 * clear entry is offered, closing restores SelectedText, and creation locks the controls. The
 * searchCancellation source is shared by every search so that only the newest one writes options,
 * searching and error. OnParametersSet adopts the parent's values only when the incoming id
 * changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelnoro.UI.Components.Pratiche;

/// <summary>
/// Opzione restituita dal server per un selettore anagrafico.
/// </summary>
/// <param name="Oid">Identificativo stabile dell'entità.</param>
/// <param name="Text">Testo visualizzato e usato nel form.</param>
/// <param name="Active">Indica se la voce può ancora essere scelta.</param>
public sealed record AnagraficaOption(int Oid, string Text, bool Active = true);

/// <summary>
/// Esito di una creazione rapida in un'anagrafica.
/// </summary>
/// <param name="Success">Indica se l'operazione è stata completata.</param>
/// <param name="Option">Opzione creata o esistente da selezionare.</param>
/// <param name="ErrorMessage">Messaggio di errore comprensibile all'utente.</param>
public sealed record AnagraficaCreateResult(bool Success, AnagraficaOption? Option, string? ErrorMessage)
{
    /// <summary>
    /// Crea un risultato positivo.
    /// </summary>
    /// <param name="option">Opzione creata o esistente.</param>
    public static AnagraficaCreateResult Ok(AnagraficaOption option) => new(true, option, null);

    /// <summary>
    /// Crea un risultato negativo.
    /// </summary>
    /// <param name="errorMessage">Messaggio da mostrare all'utente.</param>
    public static AnagraficaCreateResult Failed(string errorMessage) => new(false, null, errorMessage);
}

/// <summary>
/// Selettore compatto per entità anagrafiche lunghe o in crescita, con creazione rapida opzionale.
/// </summary>
public class AnagraficaSelector : ComponentBase, IDisposable
{
    /// <summary>
    /// Unique per instance so the label's "for" points at this input even with several selectors on
    /// a page; the "N" format gives 32 hex digits without hyphens.
    /// </summary>
    private readonly string inputId = $"anagrafica-{Guid.NewGuid():N}";
    /// <summary>
    /// Replaced by each new search and cancelled by CancelSearch, so an older search finds its own
    /// token cancelled and discards its outcome.
    /// </summary>
    private CancellationTokenSource? searchCancellation;
    private IReadOnlyList<AnagraficaOption> options = Array.Empty<AnagraficaOption>();
    private string searchText = string.Empty;
    private string? error;
    /// <summary>
    /// Local copy that drives the check mark and the clear entry; it changes at once on user
    /// action, before the parent re-renders with a new SelectedOid.
    /// </summary>
    private int selectedOid;
    /// <summary>
    /// Starting at -1 makes the first OnParametersSet copy the parameters even when SelectedOid is
    /// 0; local changes update it so the parent echoing the same id does not overwrite searchText.
    /// </summary>
    private int lastParameterOid = -1;
    private bool showResults;
    private bool searching;
    private bool creating;

    /// <summary>
    /// Etichetta del controllo.
    /// </summary>
    [Parameter, EditorRequired] public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Testo placeholder.
    /// </summary>
    [Parameter] public string Placeholder { get; set; } = "Cerca nell'anagrafica…";

    /// <summary>
    /// Identificativo selezionato.
    /// </summary>
    [Parameter] public int SelectedOid { get; set; }

    /// <summary>
    /// Testo effettivamente selezionato; usato per normalizzare la ricerca.
    /// </summary>
    [Parameter] public string SelectedText { get; set; } = string.Empty;

    /// <summary>
    /// Indica se il controllo è disabilitato.
    /// </summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// Indica se mostrare il segno di controllo per la voce selezionata.
    /// </summary>
    [Parameter] public bool ShowSelectionCheck { get; set; } = true;

    /// <summary>
    /// Indica se il campo contiene un errore di validazione.
    /// </summary>
    [Parameter] public bool Invalid { get; set; }

    /// <summary>
    /// Etichetta per svuotare la selezione; quando presente i risultati compaiono all'apertura.
    /// </summary>
    [Parameter] public string? ClearSelectionLabel { get; set; }

    /// <summary>
    /// Controlla se una voce può essere selezionata.
    /// </summary>
    [Parameter] public Func<AnagraficaOption, bool>? CanSelectOption { get; set; }

    /// <summary>
    /// Ricerca voci anagrafiche.
    /// </summary>
    [Parameter, EditorRequired] public Func<string, Task<IReadOnlyList<AnagraficaOption>>> SearchAsync { get; set; } = null!;

    /// <summary>
    /// Crea una nuova voce anagrafica.
    /// </summary>
    [Parameter, EditorRequired] public Func<string, Task<AnagraficaCreateResult>> CreateAsync { get; set; } = null!;

    /// <summary>
    /// Aggiornamento dell'identificativo selezionato.
    /// </summary>
    [Parameter] public EventCallback<AnagraficaOption?> SelectedChanged { get; set; }

    /// <summary>
    /// Notifica nei form esterni se la creazione rapida è occupata e non arriverà un aggiornamento dell'Oid.
    /// </summary>
    [Parameter] public EventCallback<bool> CreateBusyChanged { get; set; }

    private string InputId => inputId;

    /// <summary>
    /// Example: options contain "Rossi" and the user typed " rossi ": HasExactMatch is true, so no
    /// create button. In clear-label mode, retyping the current SelectedText also hides it.
    /// </summary>
    private bool CanCreate => !string.IsNullOrWhiteSpace(searchText)
        && !HasExactMatch
        && (ClearSelectionLabel is null || !string.Equals(searchText.Trim(), SelectedText.Trim(), StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// Checks only the options currently loaded, which are emptied while a search runs.
    /// </summary>
    private bool HasExactMatch => options.Any(item => string.Equals(item.Text.Trim(), searchText.Trim(), StringComparison.CurrentCultureIgnoreCase));

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Only in clear-label mode does a running creation disable the input, dismiss button and
        // option buttons.
        var lockedByCreation = ClearSelectionLabel is not null && creating;

        builder.OpenElement(0, "div");
        // A null interpolation renders as empty text, so the class list may contain extra spaces
        // but no stray words.
        builder.AddAttribute(1, "class", $"smart-selector {(showResults ? "open" : null)} {(Invalid ? "field-invalid" : null)}");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "for", InputId);
        builder.AddContent(4, Label);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\r\n    ");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "smart-selector-input");
        builder.OpenElement(8, "input");
        builder.AddAttribute(9, "id", InputId);
        builder.AddAttribute(10, "type", "search");
        builder.AddAttribute(11, "value", searchText);
        builder.AddAttribute(12, "placeholder", Placeholder);
        builder.AddAttribute(13, "autocomplete", "off");
        builder.AddAttribute(14, "disabled", Disabled || lockedByCreation);
        builder.AddAttribute(15, "aria-expanded", showResults ? "true" : "false");
        builder.AddAttribute(16, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, OpenResultsAsync));
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenResultsAsync));
        builder.AddAttribute(18, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchChangedAsync));
        builder.AddAttribute(19, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
        builder.CloseElement();
        // The check mark needs a positive id, so 0 counts as no selection.
        if (ShowSelectionCheck && selectedOid > 0)
        {
            builder.AddMarkupContent(20, "<span class=\"selection-check\" title=\"Valore selezionato\" aria-label=\"Valore selezionato\">✓</span>");
        }

        builder.CloseElement();

        // Disabled hides the panel even if showResults is still true.
        if (showResults && !Disabled)
        {
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "type", "button");
            builder.AddAttribute(23, "class", "smart-selector-dismiss");
            builder.AddAttribute(24, "aria-label", "Chiudi risultati");
            builder.AddAttribute(25, "data-escape-dismiss");
            builder.AddAttribute(26, "disabled", lockedByCreation);
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseResults));
            builder.CloseElement();
            builder.AddMarkupContent(28, "\r\n        ");

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "smart-selector-results");
            // While a search runs, only the status text and any error are shown, so no option can
            // be clicked from stale results.
            if (searching)
            {
                builder.AddMarkupContent(31, "<span class=\"smart-selector-status\">Ricerca…</span>");
            }
            else
            {
                // Choosing this entry calls SelectAsync(null), which sets the id to 0 and the text
                // to empty and reports null to the parent.
                if (ClearSelectionLabel is not null && selectedOid > 0)
                {
                    builder.OpenElement(32, "button");
                    builder.AddAttribute(33, "type", "button");
                    builder.AddAttribute(34, "class", "smart-selector-option");
                    builder.AddAttribute(35, "disabled", creating);
                    builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(null)));
                    builder.AddContent(37, ClearSelectionLabel);
                    builder.CloseElement();
                }

                foreach (var option in options)
                {
                    builder.OpenElement(38, "button");
                    builder.AddAttribute(39, "type", "button");
                    builder.AddAttribute(40, "class", "smart-selector-option");
                    // A null CanSelectOption gives null, which is not equal to false, so the
                    // option stays enabled; inactive options are still selectable unless the
                    // predicate rejects them.
                    builder.AddAttribute(41, "disabled", CanSelectOption?.Invoke(option) == false || lockedByCreation);
                    builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(option)));
                    builder.OpenElement(43, "span");
                    builder.AddContent(44, option.Text);
                    builder.CloseElement();
                    if (!option.Active)
                    {
                        builder.AddMarkupContent(45, "<small>Disattivato</small>");
                    }

                    builder.CloseElement();
                }

                if (CanCreate)
                {
                    builder.OpenElement(46, "button");
                    builder.AddAttribute(47, "type", "button");
                    builder.AddAttribute(48, "class", "smart-selector-create");
                    builder.AddAttribute(49, "disabled", creating);
                    builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsyncInternal));
                    builder.AddMarkupContent(51, "<span aria-hidden=\"true\">＋</span>\r\n                        ");
                    // Shows the trimmed text, the same value CreateAsyncInternal sends to
                    // CreateAsync.
                    builder.AddContent(52, creating ? "Creazione…" : $"Crea “{searchText.Trim()}”");
                    builder.CloseElement();
                }

                // The hint appears only with no results and no typed text.
                if (options.Count == 0 && string.IsNullOrWhiteSpace(searchText))
                {
                    builder.AddMarkupContent(53, "<span class=\"smart-selector-status\">Inizia a scrivere per cercare.</span>");
                }
            }

            // Errors come from a failed search or a failed creation; each new search and
            // CloseResults reset it.
            if (!string.IsNullOrWhiteSpace(error))
            {
                builder.OpenElement(54, "span");
                builder.AddAttribute(55, "class", "smart-selector-error");
                builder.AddContent(56, error);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Runs on every parent render; reacting only to a changed id keeps typed text from being reset
    /// by renders that carry the same SelectedOid, though a new SelectedText alone is ignored.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (SelectedOid == lastParameterOid)
        {
            return;
        }

        lastParameterOid = SelectedOid;
        selectedOid = SelectedOid;
        searchText = SelectedText;
    }

    /// <summary>
    /// Focus and click both call this; the second is a no-op because showResults is already true.
    /// The list is loaded with an empty query and no debounce.
    /// </summary>
    private Task OpenResultsAsync()
        => ClearSelectionLabel is null || Disabled || showResults ? Task.CompletedTask : SearchOptionsAsync(string.Empty, false);

    private async Task SearchChangedAsync(ChangeEventArgs args)
    {
        searchText = args.Value?.ToString() ?? string.Empty;

        // In free mode, editing the text drops the selection and tells the parent at once; setting
        // lastParameterOid to 0 stops the parent's echo of 0 from resetting the text.
        if (ClearSelectionLabel is null)
        {
            selectedOid = 0;
            lastParameterOid = 0;
            await SelectedChanged.InvokeAsync(null);
        }

        await SearchOptionsAsync(searchText, true);
    }

    private async Task SearchOptionsAsync(string value, bool debounce)
    {
        // Cancelling first makes any earlier search ignore its result, so only this call updates
        // the state below.
        CancelSearch();
        searchCancellation = new CancellationTokenSource();
        var token = searchCancellation.Token;
        showResults = true;
        searching = true;
        // State is reset before the first await so the render shows "Ricerca…" immediately.
        options = Array.Empty<AnagraficaOption>();
        error = null;

        try
        {
            if (debounce)
            {
                // A keystroke within 180 ms cancels this delay; the resulting
                // OperationCanceledException is swallowed and no server call is made.
                await Task.Delay(180, token);
            }

            // SearchAsync receives no token, so a slow reply still completes; the check below
            // drops it if a newer search or a close happened meanwhile.
            var result = await SearchAsync(value);
            if (!token.IsCancellationRequested)
            {
                options = result;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            if (!token.IsCancellationRequested)
            {
                error = "Ricerca non disponibile.";
            }
        }
        finally
        {
            // A cancelled search leaves searching alone, because its successor owns the flag and
            // CloseResults clears it directly.
            if (!token.IsCancellationRequested)
            {
                searching = false;
            }
        }
    }

    private async Task SelectAsync(AnagraficaOption? option)
    {
        // CloseResults cancels any pending search and, in clear-label mode, restores the old
        // SelectedText; the lines below then overwrite the id and text.
        CloseResults();
        selectedOid = option?.Oid ?? 0;
        lastParameterOid = selectedOid;
        searchText = option?.Text ?? string.Empty;
        await SelectedChanged.InvokeAsync(option);
    }

    private async Task CreateAsyncInternal()
    {
        // Blocks double clicks and creation while results are loading, when the exact-match check
        // would see an empty list.
        if (creating || searching || !CanCreate)
        {
            return;
        }

        var value = searchText.Trim();
        creating = true;
        error = null;

        try
        {
            // The parent learns that creation is in progress before the call; the finally block
            // always reports false, even if CreateAsync throws and the exception propagates.
            await CreateBusyChanged.InvokeAsync(true);
            var result = await CreateAsync(value);
            // On failure the panel stays open with the error and the typed text kept, so the user
            // can edit and retry.
            if (!result.Success || result.Option is null)
            {
                error = result.ErrorMessage ?? "Impossibile creare la voce.";
                return;
            }

            // On success the returned option is selected, which closes the results and notifies
            // the parent.
            await SelectAsync(result.Option);
        }
        finally
        {
            creating = false;
            await CreateBusyChanged.InvokeAsync(false);
        }
    }

    private void HandleKeyDown(KeyboardEventArgs args)
    {
        if (args.Key == "Escape")
        {
            CloseResults();
        }
    }

    private void CloseResults()
    {
        CancelSearch();
        showResults = false;
        // Set here because a cancelled search's finally block does not clear it.
        searching = false;
        options = Array.Empty<AnagraficaOption>();
        error = null;
        if (ClearSelectionLabel is not null)
        {
            searchText = SelectedText;
        }
    }

    private void CancelSearch()
    {
        // Cancel and then dispose; clearing the field makes repeated calls, including Dispose, do
        // nothing.
        searchCancellation?.Cancel();
        searchCancellation?.Dispose();
        searchCancellation = null;
    }

    /// <inheritdoc />
    public void Dispose() => CancelSearch();
}
