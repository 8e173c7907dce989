/*
 * Shows a searchable list of positions and lets users with write access create, rename, deactivate
 * or reactivate them. The render tree is built by hand: a toolbar with the search box, the
 * inactive toggle and the create button, then a table or a status message, then an editor dialog
 * and a confirmation dialog that are always rendered and shown or hidden by parameters. Each data
 * refresh goes through LoadAsync, which the search box, the checkbox, a successful save and a
 * successful status change all call. Search input is debounced through a cancellation source. The
 * status change starts in the editor and moves to the confirmation dialog through statusItem.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelnoro.Shared.Anagrafiche;
using Pelnoro.UI.Components.Anagrafiche;
using Pelnoro.UI.Components.Shared;
using Pelnoro.UI.Services;

namespace Pelnoro.UI.Pages;

public class AnagrafichePosizioni : ComponentBase, IDisposable
{
    [Inject] private IPelnoroUiSession Session { get; set; } = default!;
    [Inject] private IPosizioniUiService ApiClient { get; set; } = default!;

    /// <summary>
    /// Starts empty so the first render shows the loading message. A successful search replaces it
    /// whole, and a failed one leaves the previous rows in place.
    /// </summary>
    private IReadOnlyList<PosizioneDto> items = Array.Empty<PosizioneDto>();
    /// <summary>
    /// Holds only the pending debounce delay of the latest keystroke. It is replaced on every input
    /// and cancelled again in Dispose.
    /// </summary>
    private CancellationTokenSource? searchCancellation;
    /// <summary>
    /// Null means the editor is in create mode: the title says new, the initial text is empty,
    /// Versione is sent as 0 and no status action is offered.
    /// </summary>
    private PosizioneDto? editingItem;
    /// <summary>
    /// While set, the confirmation dialog is open and the editor is hidden, but editorOpen stays
    /// true so the editor comes back if the change fails.
    /// </summary>
    private PosizioneDto? statusItem;
    private string search = string.Empty;
    private string? pageError;
    private string? editorError;
    private bool includeInactive;
    private bool loading;
    /// <summary>
    /// Bumped by every LoadAsync call. A response whose captured value no longer matches is
    /// discarded.
    /// </summary>
    private int loadGeneration;
    private bool editorOpen;
    private bool saving;
    private bool changingStatus;
    /// <summary>
    /// Incremented on every open and passed to the dialog as InstanceKey, so each opening gets a
    /// value different from the one before.
    /// </summary>
    private int editorInstanceKey;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "list-toolbar");

        builder.OpenElement(3, "label");
        builder.AddAttribute(4, "class", "search-field");
        builder.AddMarkupContent(5, "<span>Cerca</span>\r\n            ");
        builder.OpenElement(6, "input");
        builder.AddAttribute(7, "type", "search");
        builder.AddAttribute(8, "value", search);
        builder.AddAttribute(9, "placeholder", "Inizia a scrivere una descrizione…");
        builder.AddAttribute(10, "autocomplete", "off");
        builder.AddAttribute(11, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchChangedAsync));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(12, "\r\n\r\n        ");

        builder.OpenElement(13, "label");
        builder.AddAttribute(14, "class", "checkbox-field");
        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "type", "checkbox");
        builder.AddAttribute(17, "checked", includeInactive);
        builder.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, IncludeInactiveChangedAsync));
        builder.CloseElement();
        builder.AddMarkupContent(19, "\r\n            ");
        builder.AddMarkupContent(20, "<span>Mostra disattivate</span>");
        builder.CloseElement();

        if (Session.CanWriteData)
        {
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "type", "button");
            builder.AddAttribute(23, "class", "primary-button inline");
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreate));
            builder.AddContent(25, "Nuova posizione");
            builder.CloseElement();
        }

        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(pageError))
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "alert");
            builder.AddContent(28, pageError);
            builder.CloseElement();
        }

        // During a reload that already has rows, the old rows stay visible instead of the loading
        // message.
        if (loading && items.Count == 0)
        {
            builder.AddMarkupContent(29, "<p class=\"status-message\">Caricamento posizioni…</p>");
        }
        else if (items.Count == 0)
        {
            builder.AddMarkupContent(30, "<div class=\"empty-state\"><strong>Nessuna posizione trovata</strong>\r\n            <span>Modifica la ricerca oppure crea una nuova posizione.</span></div>");
        }
        else
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "table-scroll");
            builder.OpenElement(33, "table");
            builder.AddAttribute(34, "class", "data-table");
            builder.AddMarkupContent(35, "<thead><tr><th>Descrizione</th>\r\n                        <th>Stato</th></tr></thead>\r\n                ");
            builder.OpenElement(36, "tbody");

            foreach (var item in items)
            {
                // Concatenating null gives an empty string. A writable inactive row gets
                // "clickable-row inactive-row", and a read-only active row gets a single space.
                var rowClass = (Session.CanWriteData ? "clickable-row" : null) + " " + (!item.Attivo ? "inactive-row" : null);
                // Blazor leaves out an attribute whose value is null, so read-only rows can't be
                // focused with Tab.
                int? tabIndex = Session.CanWriteData ? 0 : null;

                builder.OpenElement(37, "tr");
                builder.AddAttribute(38, "class", rowClass);
                builder.AddAttribute(39, "tabindex", tabIndex);
                builder.AddAttribute(40, "title", Session.CanWriteData ? "Modifica posizione" : null);
                // foreach creates a new item variable on each pass, so each row's lambda opens its
                // own item.
                builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEdit(item)));
                builder.AddAttribute(42, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => OpenEditFromKeyboard(item, args)));
                // Keying by Oid keeps each row matched to the same item when a reload reorders or
                // filters the list.
                builder.SetKey(item.Oid);

                builder.OpenElement(43, "td");
                builder.AddAttribute(44, "data-label", "Descrizione");
                builder.OpenElement(45, "strong");
                builder.AddContent(46, item.Descrizione);
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(47, "\r\n                            ");

                builder.OpenElement(48, "td");
                builder.AddAttribute(49, "data-label", "Stato");
                builder.OpenElement(50, "span");
                builder.AddAttribute(51, "class", "status-badge " + (item.Attivo ? "active" : "inactive"));
                builder.AddContent(52, item.Attivo ? "Attiva" : "Disattivata");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.AddMarkupContent(53, "\r\n\r\n");

        builder.OpenComponent<AnagraficaEditorDialog>(54);
        // The editor is hidden while the confirmation dialog is up, so only one dialog is visible
        // at a time.
        builder.AddComponentParameter(55, "Open", editorOpen && statusItem is null);
        builder.AddComponentParameter(56, "InstanceKey", editorInstanceKey);
        builder.AddComponentParameter(57, "Title", editingItem is null ? "Nuova posizione" : "Modifica posizione");
        builder.AddComponentParameter(58, "FieldLabel", "Descrizione");
        builder.AddComponentParameter(59, "InitialValue", editingItem?.Descrizione ?? string.Empty);
        builder.AddComponentParameter(60, "Saving", saving);
        builder.AddComponentParameter(61, "ErrorMessage", editorError);
        builder.AddComponentParameter(62, "FindSimilarAsync", new Func<string, Task<IReadOnlyList<string>>>(FindSimilarAsync));
        // Null in create mode, because only an existing item has a state to change.
        builder.AddComponentParameter(63, "StatusActionLabel", editingItem is null ? null : editingItem.Attivo ? "Disattiva" : "Riattiva");
        builder.AddComponentParameter(64, "OnStatusAction", EventCallback.Factory.Create(this, AskStatusChange));
        builder.AddComponentParameter(65, "OnSave", EventCallback.Factory.Create<string>(this, SaveAsync));
        builder.AddComponentParameter(66, "OnCancel", EventCallback.Factory.Create(this, CloseEditor));
        builder.CloseComponent();

        builder.AddMarkupContent(67, "\r\n\r\n");

        // False when no item is pending. The dialog is closed then, so its title and button do not
        // matter.
        var deactivating = statusItem?.Attivo ?? false;

        builder.OpenComponent<ConfirmDialog>(68);
        builder.AddComponentParameter(69, "Open", statusItem is not null);
        builder.AddComponentParameter(70, "Title", deactivating ? "Disattiva posizione" : "Riattiva posizione");
        builder.AddComponentParameter(71, "Message", StatusMessage);
        builder.AddComponentParameter(72, "ConfirmLabel", deactivating ? "Disattiva" : "Riattiva");
        builder.AddComponentParameter(73, "ConfirmButtonClass", deactivating ? "danger-button" : "primary-button inline");
        builder.AddComponentParameter(74, "Busy", changingStatus);
        builder.AddComponentParameter(75, "OnConfirm", EventCallback.Factory.Create(this, ApplyStatusChangeAsync));
        builder.AddComponentParameter(76, "OnCancel", EventCallback.Factory.Create(this, CloseStatusDialog));
        builder.CloseComponent();
    }

    /// <summary>
    /// When statusItem is null this falls through to the reactivation text with an empty name. It
    /// is only seen while the dialog is open, when statusItem is set.
    /// </summary>
    private string StatusMessage
        => statusItem?.Attivo == true
            ? $"La posizione “{statusItem.Descrizione}” non sarà più selezionabile nelle nuove pratiche. Le pratiche esistenti resteranno invariate."
            : $"La posizione “{statusItem?.Descrizione}” tornerà disponibile nelle nuove pratiche.";

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        // Only the latest load applies its response and clears the loading flag, so a slower
        // search for older text can't overwrite the rows of a newer one.
        var generation = ++loadGeneration;
        loading = true;
        pageError = null;

        try
        {
            // Returns at most 50 rows, filtered by the current search text and the inactive
            // toggle.
            var result = await ApiClient.SearchAsync(search, includeInactive, 50);
            if (generation != loadGeneration) return;
            if (result.Success && result.Value is not null)
            {
                items = result.Value;
            }
            else
            {
                // On failure items is not touched, so the error shows above the last good list.
                pageError = result.ErrorMessage;
            }
        }
        finally
        {
            if (generation == loadGeneration) loading = false;
        }
    }

    /// <summary>
    /// Debounce: the text is stored at once, but a load runs only after 250 ms with no further
    /// input. For example, typing "a" and then "b" 100 ms later cancels the first delay, and one
    /// search runs for "ab".
    /// </summary>
    private async Task SearchChangedAsync(ChangeEventArgs args)
    {
        search = args.Value?.ToString() ?? string.Empty;
        searchCancellation?.Cancel();
        searchCancellation?.Dispose();
        searchCancellation = new CancellationTokenSource();
        var token = searchCancellation.Token;

        try
        {
            // Cancelling the delay throws OperationCanceledException, which is swallowed because a
            // newer keystroke has taken over.
            await Task.Delay(250, token);
            await LoadAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task IncludeInactiveChangedAsync(ChangeEventArgs args)
    {
        // The checkbox value may arrive as a boolean or as its string form, so both are accepted.
        includeInactive = args.Value is true || string.Equals(args.Value?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
        await LoadAsync();
    }

    private void OpenCreate()
    {
        editingItem = null;
        editorError = null;
        editorOpen = true;
        editorInstanceKey++;
    }

    private void OpenEdit(PosizioneDto item)
    {
        // Row clicks and Enter both come here. Opening is ignored for read-only users and while
        // any dialog or request is already active.
        if (!Session.CanWriteData || editorOpen || saving || changingStatus)
        {
            return;
        }

        editingItem = item;
        editorError = null;
        editorOpen = true;
        editorInstanceKey++;
    }

    private void OpenEditFromKeyboard(PosizioneDto item, KeyboardEventArgs args)
    {
        if (args.Key == "Enter")
        {
            OpenEdit(item);
        }
    }

    private void CloseEditor()
    {
        // Cancel is ignored during a save, so the editor can't close under a pending request.
        if (saving)
        {
            return;
        }

        editorOpen = false;
        editingItem = null;
        editorError = null;
    }

    private async Task SaveAsync(string value)
    {
        // While true, the dialog shows Saving, and CloseEditor, OpenEdit and AskStatusChange do
        // nothing.
        saving = true;
        editorError = null;

        try
        {
            var request = new SalvaPosizioneRequest
            {
                Descrizione = value,
                Versione = editingItem?.Versione ?? 0
            };

            var result = editingItem is null
                ? await ApiClient.CreateAsync(request)
                : await ApiClient.UpdateAsync(editingItem.Oid, request);

            // The editor stays open with the server's message so the user can correct the text.
            if (!result.Success)
            {
                editorError = result.ErrorMessage;
                return;
            }

            editorOpen = false;
            editingItem = null;
            // saving stays true until this reload finishes, because the finally block runs only
            // after it.
            await LoadAsync();
        }
        finally
        {
            saving = false;
        }
    }

    private async Task<IReadOnlyList<string>> FindSimilarAsync(string value)
    {
        // Looks across all positions, inactive ones included, with a limit of 6, and drops the
        // item being edited so its own description is not flagged as similar. In create mode
        // editingItem is null, so in practice no row is dropped.
        var result = await ApiClient.SearchAsync(value, includeInactive: true, limit: 6);
        if (!result.Success || result.Value is null)
        {
            return Array.Empty<string>();
        }

        return result.Value
            .Where(item => item.Oid != editingItem?.Oid)
            .Select(item => item.Descrizione)
            .ToArray();
    }

    private void AskStatusChange()
    {
        // Needs an existing item open in the editor, and is ignored during a save.
        if (saving || editingItem is null)
        {
            return;
        }

        statusItem = editingItem;
        editorError = null;
    }

    private void CloseStatusDialog()
    {
        // The confirmation can't be dismissed while the request is in flight. On success or
        // failure, ApplyStatusChangeAsync clears statusItem itself.
        if (!changingStatus)
        {
            statusItem = null;
        }
    }

    private async Task ApplyStatusChangeAsync()
    {
        // Also guards against a second confirm click while the first request is running.
        if (!Session.CanWriteData || changingStatus || statusItem is null)
        {
            return;
        }

        changingStatus = true;
        pageError = null;

        try
        {
            var result = await ApiClient.SetActiveAsync(statusItem.Oid, new AggiornaStatoAnagraficaRequest
            {
                Attiva = !statusItem.Attivo,
                Versione = statusItem.Versione
            });

            if (!result.Success)
            {
                // The message goes to the editor, not the page. Clearing statusItem makes the
                // editor visible again with the error.
                editorError = result.ErrorMessage ?? "Impossibile aggiornare lo stato.";
                statusItem = null;
                return;
            }

            statusItem = null;
            // saving is false at this point, so CloseEditor closes and resets the editor before
            // the list is reloaded.
            CloseEditor();
            await LoadAsync();
        }
        finally
        {
            changingStatus = false;
        }
    }

    /// <summary>
    /// Cancels any pending debounce so no search starts after the page is gone.
    /// </summary>
    public void Dispose()
    {
        searchCancellation?.Cancel();
        searchCancellation?.Dispose();
    }
}
