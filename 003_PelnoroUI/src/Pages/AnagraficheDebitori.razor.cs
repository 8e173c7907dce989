/*
 * Shows a searchable list of debtor records and lets users with write access create, rename,
 * deactivate or reactivate them. The render tree is built by hand from the component's fields.
 * Each user action changes those fields, calls IAnagraficheUiService and, after a successful
 * write, calls LoadAsync to refresh the rows. The editor dialog is driven by editingItem. A status
 * change copies that item into statusItem, and while statusItem is set the editor is hidden and
 * the confirmation dialog is shown. The saving and changingStatus flags stop dialogs from closing
 * or reopening while a request is running.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelnoro.Shared.Anagrafiche;
using Pelnoro.UI.Components.Anagrafiche;
using Pelnoro.UI.Components.Shared;
using Pelnoro.UI.Services;

namespace Pelnoro.UI.Pages;

/// <summary>
/// Implements IDisposable so that a search debounce still pending when the page is removed is
/// cancelled and does not start a load.
/// </summary>
public class AnagraficheDebitori : ComponentBase, IDisposable
{
    [Inject]
    private IPelnoroUiSession Session { get; set; } = default!;

    [Inject]
    private IAnagraficheUiService ApiClient { get; set; } = default!;

    /// <summary>
    /// Starts empty. LoadAsync replaces it with a new list only on success, so a failed search
    /// keeps the previous rows on screen next to the error.
    /// </summary>
    private IReadOnlyList<DebitoreDto> items = [];
    private string search = string.Empty;
    /// <summary>
    /// Each keystroke gets its own token source. It only cancels the 250 ms debounce delay and
    /// never a request that is already running.
    /// </summary>
    private CancellationTokenSource? searchCancellation;
    private DebitoreDto? editingItem;
    private DebitoreDto? statusItem;
    private string? pageError;
    private string? editorError;
    private bool includeInactive;
    private bool loading;
    private int loadGeneration;
    private bool editorOpen;
    private bool saving;
    private bool changingStatus;
    /// <summary>
    /// Passed to the editor as InstanceKey and incremented on every open, so opening the same row
    /// twice in a row still passes a different value.
    /// </summary>
    private int editorInstanceKey;

    /// <summary>
    /// Worded for the action about to happen: an active item gets the deactivation text. When
    /// statusItem is null the second branch runs with an empty name, but the dialog is closed then.
    /// </summary>
    private string StatusMessage =>
        statusItem?.Attivo == true
            ? $"Il soggetto “{statusItem.Denominazione}” non sarà più selezionabile nelle nuove pratiche. Le pratiche esistenti resteranno invariate."
            : $"Il soggetto “{statusItem?.Denominazione}” tornerà disponibile nelle nuove pratiche.";

    /// <summary>
    /// Sequence numbers are fixed literals for each position, as Blazor's diffing requires. Both
    /// dialogs are always rendered and shown or hidden through their Open parameter.
    /// </summary>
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
        builder.AddAttribute(9, "placeholder", "Inizia a scrivere una denominazione…");
        builder.AddAttribute(10, "autocomplete", "off");
        builder.AddAttribute(11, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchChangedAsync));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "label");
        builder.AddAttribute(13, "class", "checkbox-field");
        builder.OpenElement(14, "input");
        builder.AddAttribute(15, "type", "checkbox");
        builder.AddAttribute(16, "checked", includeInactive);
        builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, IncludeInactiveChangedAsync));
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n            <span>Mostra disattivati</span>");
        builder.CloseElement();

        if (Session.CanWriteData)
        {
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "class", "primary-button inline");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreate));
            builder.AddContent(23, "Nuovo soggetto");
            builder.CloseElement();
        }

        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(pageError))
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "alert");
            builder.AddContent(26, pageError);
            builder.CloseElement();
        }

        // During a refresh with rows already loaded, the old rows stay visible instead of the
        // loading text. The empty state also appears when the first load fails.
        if (loading && items.Count == 0)
        {
            builder.AddMarkupContent(27, "<p class=\"status-message\">Caricamento anagrafiche…</p>");
        }
        else if (items.Count == 0)
        {
            builder.AddMarkupContent(28,
                "<div class=\"empty-state\"><strong>Nessun soggetto trovato</strong>\r\n            " +
                "<span>Modifica la ricerca oppure crea una nuova anagrafica.</span></div>");
        }
        else
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "table-scroll");
            builder.OpenElement(31, "table");
            builder.AddAttribute(32, "class", "data-table");
            builder.AddMarkupContent(33, "<thead><tr><th>Denominazione</th>\r\n                        <th>Stato</th></tr></thead>");
            builder.OpenElement(34, "tbody");

            foreach (var item in items)
            {
                // A null attribute value makes Blazor omit the attribute, so read-only users get
                // no tab stop and no title. Their click handlers are still attached, but OpenEdit
                // ignores them.
                int? tabIndex = Session.CanWriteData ? 0 : null;

                builder.OpenElement(35, "tr");
                // When either part is null the class string keeps a stray space, for example "
                // inactive-row" for a read-only user.
                builder.AddAttribute(36, "class", $"{(Session.CanWriteData ? "clickable-row" : null)} {(!item.Attivo ? "inactive-row" : null)}");
                builder.AddAttribute(37, "tabindex", tabIndex);
                builder.AddAttribute(38, "title", Session.CanWriteData ? "Modifica soggetto" : null);
                builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEdit(item)));
                builder.AddAttribute(40, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => OpenEditFromKeyboard(item, args)));
                // Keying by Oid lets Blazor match rows by identity across reloads rather than by
                // position.
                builder.SetKey(item.Oid);

                builder.OpenElement(41, "td");
                builder.AddAttribute(42, "data-label", "Denominazione");
                builder.OpenElement(43, "strong");
                builder.AddContent(44, item.Denominazione);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(45, "td");
                builder.AddAttribute(46, "data-label", "Stato");
                builder.OpenElement(47, "span");
                builder.AddAttribute(48, "class", "status-badge " + (item.Attivo ? "active" : "inactive"));
                builder.AddContent(49, item.Attivo ? "Attivo" : "Disattivato");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenComponent<AnagraficaEditorDialog>(50);
        // Hidden while a status confirmation is open. editingItem is kept, so cancelling the
        // confirmation brings the editor back with the same item.
        builder.AddComponentParameter(51, "Open", editorOpen && statusItem is null);
        builder.AddComponentParameter(52, "InstanceKey", editorInstanceKey);
        builder.AddComponentParameter(53, "Title", editingItem is null ? "Nuovo soggetto" : "Modifica soggetto");
        builder.AddComponentParameter(54, "FieldLabel", "Denominazione");
        builder.AddComponentParameter(55, "InitialValue", editingItem?.Denominazione ?? string.Empty);
        builder.AddComponentParameter(56, "Saving", saving);
        builder.AddComponentParameter(57, "ErrorMessage", editorError);
        builder.AddComponentParameter(58, "FindSimilarAsync", new Func<string, Task<IReadOnlyList<string>>>(FindSimilarAsync));
        // No status action when creating. For an existing item the label offers the opposite of
        // its current state.
        builder.AddComponentParameter(59, "StatusActionLabel", editingItem is null ? null : editingItem.Attivo ? "Disattiva" : "Riattiva");
        builder.AddComponentParameter(60, "OnStatusAction", EventCallback.Factory.Create(this, AskStatusChange));
        builder.AddComponentParameter(61, "OnSave", EventCallback.Factory.Create<string>(this, SaveAsync));
        builder.AddComponentParameter(62, "OnCancel", EventCallback.Factory.Create(this, CloseEditor));
        builder.CloseComponent();

        builder.OpenComponent<ConfirmDialog>(63);
        builder.AddComponentParameter(64, "Open", statusItem is not null);
        builder.AddComponentParameter(65, "Title", statusItem?.Attivo == true ? "Disattiva soggetto" : "Riattiva soggetto");
        builder.AddComponentParameter(66, "Message", StatusMessage);
        builder.AddComponentParameter(67, "ConfirmLabel", statusItem?.Attivo == true ? "Disattiva" : "Riattiva");
        builder.AddComponentParameter(68, "ConfirmButtonClass", statusItem?.Attivo == true ? "danger-button" : "primary-button inline");
        builder.AddComponentParameter(69, "Busy", changingStatus);
        builder.AddComponentParameter(70, "OnConfirm", EventCallback.Factory.Create(this, ApplyStatusChangeAsync));
        builder.AddComponentParameter(71, "OnCancel", EventCallback.Factory.Create(this, CloseStatusDialog));
        builder.CloseComponent();
    }

    protected override Task OnInitializedAsync()
    {
        return LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Only the latest load applies its response and clears the loading flag, so a slower
        // search for older text can't overwrite the rows of a newer one.
        var generation = ++loadGeneration;
        loading = true;
        pageError = null;

        try
        {
            var result = await ApiClient.SearchAsync(search, includeInactive, limit: 50);
            if (generation != loadGeneration) return;
            if (result.Success && result.Value is not null)
            {
                items = result.Value;
                return;
            }

            // The rows are left unchanged. If ErrorMessage is null or blank, the page shows no
            // alert at all.
            pageError = result.ErrorMessage;
        }
        finally
        {
            if (generation == loadGeneration) loading = false;
        }
    }

    private async Task SearchChangedAsync(ChangeEventArgs args)
    {
        // The search text is stored at once so the input keeps it, but the load waits for the
        // debounce.
        search = args.Value?.ToString() ?? string.Empty;
        // Cancelling makes the previous handler's Task.Delay throw. For example, typing "a" then
        // "b" within 250 ms loads only "ab". A load that has already started is not cancelled; the
        // generation check in LoadAsync discards its result instead.
        searchCancellation?.Cancel();
        searchCancellation?.Dispose();
        searchCancellation = new CancellationTokenSource();
        var token = searchCancellation.Token;

        try
        {
            await Task.Delay(250, token);
            await LoadAsync();
        }
        catch (OperationCanceledException)
        {
            // La nuova ricerca ha sostituito la precedente prima dello scadere del debounce.
        }
    }

    private async Task IncludeInactiveChangedAsync(ChangeEventArgs args)
    {
        // Anything other than a boolean true counts as unchecked. The list reloads at once,
        // without a debounce.
        includeInactive = args.Value is bool value && value;
        await LoadAsync();
    }

    private void OpenCreate()
    {
        editingItem = null;
        editorError = null;
        editorOpen = true;
        editorInstanceKey++;
    }

    private void OpenEdit(DebitoreDto item)
    {
        // Blocks read-only users, a second open while a dialog is shown, and opening during a save
        // or status change.
        if (!Session.CanWriteData || editorOpen || saving || changingStatus)
            return;

        editingItem = item;
        editorError = null;
        editorOpen = true;
        editorInstanceKey++;
    }

    private void OpenEditFromKeyboard(DebitoreDto item, KeyboardEventArgs args)
    {
        if (args.Key == "Enter")
            OpenEdit(item);
    }

    private void CloseEditor()
    {
        // Cancel is ignored during a save, so the dialog and editingItem stay in place until the
        // request finishes.
        if (saving)
            return;

        editorOpen = false;
        editingItem = null;
        editorError = null;
    }

    private async Task SaveAsync(string value)
    {
        saving = true;
        editorError = null;

        try
        {
            // New items send version 0. Updates send back the Versione read with the row.
            var request = new SalvaDebitoreRequest
            {
                Denominazione = value,
                Versione = editingItem?.Versione ?? 0
            };

            var result = editingItem is null
                ? await ApiClient.CreateAsync(request)
                : await ApiClient.UpdateAsync(editingItem.Oid, request);

            // On failure the dialog stays open with the message and the same editingItem, so the
            // user can retry.
            if (!result.Success)
            {
                editorError = result.ErrorMessage;
                return;
            }

            editorOpen = false;
            editingItem = null;
            // saving stays true through the reload. The finally block clears it even if a call
            // throws.
            await LoadAsync();
        }
        finally
        {
            saving = false;
        }
    }

    /// <summary>
    /// Looks up to 6 names, inactive ones included, and drops the item being edited so its own name
    /// is not reported as similar. When creating, editingItem is null, so no match is dropped by
    /// it. A failed search yields an empty list.
    /// </summary>
    private async Task<IReadOnlyList<string>> FindSimilarAsync(string value)
    {
        var result = await ApiClient.SearchAsync(value, includeInactive: true, limit: 6);
        if (!result.Success || result.Value is null)
            return [];

        return result.Value
            .Where(item => item.Oid != editingItem?.Oid)
            .Select(item => item.Denominazione)
            .ToArray();
    }

    private void AskStatusChange()
    {
        // Only an existing item being edited can change status, and never during a save.
        if (saving || editingItem is null)
            return;

        // Sets statusItem to the editingItem reference. Setting it hides the editor and opens the
        // confirmation, because both dialogs' Open values depend on it.
        statusItem = editingItem;
        editorError = null;
    }

    private void CloseStatusDialog()
    {
        // The confirmation cannot be dismissed while its request is running.
        if (!changingStatus)
            statusItem = null;
    }

    private async Task ApplyStatusChangeAsync()
    {
        if (!Session.CanWriteData || changingStatus || statusItem is null)
            return;

        changingStatus = true;
        pageError = null;

        try
        {
            // Sends the opposite of the current flag: an item with Attivo true is sent with Attiva
            // false, together with its current Versione.
            var result = await ApiClient.SetActiveAsync(
                statusItem.Oid,
                new AggiornaStatoAnagraficaRequest
                {
                    Attiva = !statusItem.Attivo,
                    Versione = statusItem.Versione
                });

            if (!result.Success)
            {
                // statusItem is cleared but editorOpen stays true, so the editor reappears and
                // shows this message. The fallback text covers a missing ErrorMessage.
                editorError = result.ErrorMessage ?? "Impossibile aggiornare lo stato.";
                statusItem = null;
                return;
            }

            statusItem = null;
            // saving is false here because AskStatusChange refuses during a save, so CloseEditor
            // does close the editor.
            CloseEditor();
            await LoadAsync();
        }
        finally
        {
            changingStatus = false;
        }
    }

    /// <summary>
    /// Cancels a pending debounce so its delayed LoadAsync never runs after disposal.
    /// </summary>
    public void Dispose()
    {
        searchCancellation?.Cancel();
        searchCancellation?.Dispose();
    }
}
