/*
 * Renders a modal dialog for editing one text value by writing the Blazor render tree by hand, and
 * draws nothing while Open is false. OnParametersSet loads InitialValue only when the dialog is
 * open with an InstanceKey it has not loaded yet, so the parent decides when a fresh edit begins.
 * Each keystroke clears errors and starts a debounced FindSimilarAsync lookup. All lookups share
 * one CancellationTokenSource, so only the latest one fills the match list. Submitting trims the
 * text and passes it to OnSave, and every close control goes through CancelAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelnoro.UI.Components.Anagrafiche;

public class AnagraficaEditorDialog : ComponentBase, IDisposable
{
    /// <summary>
    /// Holds at most five matches from the latest finished lookup. It is emptied on every input and
    /// on every fresh load.
    /// </summary>
    private readonly List<string> similarItems = new();
    private ElementReference valueInput;
    /// <summary>
    /// Replaced on each new input. Cancelling it marks any lookup still running as stale.
    /// </summary>
    private CancellationTokenSource? duplicateSearchCancellation;
    private string currentValue = string.Empty;
    private string? validationError;
    private bool checkingDuplicates;
    /// <summary>
    /// Remembers the Open value from the previous render, so OnAfterRenderAsync can spot the change
    /// from closed to open.
    /// </summary>
    private bool wasOpen;
    /// <summary>
    /// Starts at -1, so the first opening with any other key loads InitialValue.
    /// </summary>
    private int loadedInstanceKey = -1;

    [Parameter] public bool Open { get; set; }
    [Parameter] public string Title { get; set; } = string.Empty;
    [Parameter] public string FieldLabel { get; set; } = string.Empty;
    [Parameter] public int MaxLength { get; set; } = 250;
    [Parameter] public string InitialValue { get; set; } = string.Empty;
    [Parameter] public int InstanceKey { get; set; }
    [Parameter] public bool Saving { get; set; }
    [Parameter] public string? ErrorMessage { get; set; }
    [Parameter] public Func<string, Task<IReadOnlyList<string>>>? FindSimilarAsync { get; set; }
    [Parameter] public EventCallback<string> OnSave { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }
    [Parameter] public string? StatusActionLabel { get; set; }
    [Parameter] public EventCallback OnStatusAction { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Field state survives while closed, so reopening with the same InstanceKey shows the text
        // as it was left.
        if (!Open) return;

        // The backdrop, the × button and Annulla share this one callback, so every close goes
        // through the Saving guard in CancelAsync.
        var cancel = EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop");
        builder.AddAttribute(2, "role", "presentation");
        builder.AddAttribute(3, "onclick", cancel);

        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "class", "modal-card");
        builder.AddAttribute(6, "role", "dialog");
        builder.AddAttribute(7, "aria-modal", "true");
        builder.AddAttribute(8, "aria-labelledby", "anagrafica-dialog-title");
        // Stops clicks inside the card from reaching the backdrop, which would otherwise cancel
        // the dialog.
        builder.AddEventStopPropagationAttribute(9, "onclick", true);

        builder.OpenElement(10, "header");
        builder.AddAttribute(11, "class", "modal-header");
        builder.OpenElement(12, "div");
        builder.AddMarkupContent(13, "<span class=\"eyebrow\">Anagrafica</span> ");
        builder.OpenElement(14, "h2");
        builder.AddAttribute(15, "id", "anagrafica-dialog-title");
        builder.AddContent(16, Title);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, " ");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "icon-button");
        builder.AddAttribute(21, "aria-label", "Chiudi");
        builder.AddAttribute(22, "disabled", Saving);
        builder.AddAttribute(23, "onclick", cancel);
        builder.AddMarkupContent(24, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, " ");

        builder.OpenElement(26, "form");
        builder.AddAttribute(27, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveAsync));
        // Prevents the browser's own form post, so Enter or the submit button runs only SaveAsync.
        builder.AddEventPreventDefaultAttribute(28, "onsubmit", true);

        builder.OpenElement(29, "label");
        builder.AddAttribute(30, "for", "anagrafica-value");
        builder.AddContent(31, FieldLabel);
        builder.CloseElement();
        builder.AddMarkupContent(32, " ");

        builder.OpenElement(33, "input");
        builder.AddAttribute(34, "id", "anagrafica-value");
        // One-way binding: currentValue changes only through the oninput handler or a fresh load.
        builder.AddAttribute(35, "value", currentValue);
        builder.AddAttribute(36, "maxlength", MaxLength);
        builder.AddAttribute(37, "autocomplete", "off");
        builder.AddAttribute(38, "disabled", Saving);
        builder.AddAttribute(39, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, ValueChangedAsync));
        // OnAfterRenderAsync uses this reference to focus the field.
        builder.AddElementReferenceCapture(40, element => valueInput = element);
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(validationError))
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "validation-message");
            builder.AddContent(43, validationError);
            builder.CloseElement();
        }

        // While a lookup is pending, the hint takes the place of any match list.
        if (checkingDuplicates)
        {
            builder.AddMarkupContent(44, "<p class=\"field-hint\">Controllo possibili duplicati…</p>");
        }
        else if (similarItems.Count > 0)
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "duplicate-warning");
            builder.AddMarkupContent(47, "<strong>Possibili corrispondenze già presenti</strong> ");
            builder.OpenElement(48, "ul");
            foreach (var item in similarItems)
            {
                builder.OpenElement(49, "li");
                builder.AddContent(50, item);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(ErrorMessage))
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "alert compact");
            builder.AddContent(53, ErrorMessage);
            builder.CloseElement();
        }

        builder.OpenElement(54, "footer");
        builder.AddAttribute(55, "class", "modal-actions");
        // An empty but non-null label still renders an empty button.
        if (StatusActionLabel is not null)
        {
            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "type", "button");
            builder.AddAttribute(58, "class", "secondary-button");
            builder.AddAttribute(59, "disabled", Saving);
            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnStatusAction));
            builder.AddContent(61, StatusActionLabel);
            builder.CloseElement();
        }
        builder.OpenElement(62, "button");
        builder.AddAttribute(63, "type", "button");
        builder.AddAttribute(64, "class", "secondary-button");
        builder.AddAttribute(65, "disabled", Saving);
        builder.AddAttribute(66, "onclick", cancel);
        builder.AddContent(67, "Annulla");
        builder.CloseElement();
        builder.AddMarkupContent(68, " ");
        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "type", "submit");
        builder.AddAttribute(71, "class", "primary-button inline");
        builder.AddAttribute(72, "disabled", Saving);
        builder.AddContent(73, Saving ? "Salvataggio…" : "Salva");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Example: opening with key 7 loads InitialValue. Later updates with key 7, such as Saving
        // toggling, leave the typed text alone. Opening with key 8 resets everything.
        if (Open && loadedInstanceKey != InstanceKey)
        {
            loadedInstanceKey = InstanceKey;
            currentValue = InitialValue;
            validationError = null;
            similarItems.Clear();
            checkingDuplicates = false;
            // Cancels a pending lookup so its matches cannot appear in the freshly loaded edit.
            duplicateSearchCancellation?.Cancel();
            duplicateSearchCancellation?.Dispose();
            duplicateSearchCancellation = null;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Example: on the first render with Open true, wasOpen is false, so the field gets focus.
        // Later renders skip this. A render while closed sets wasOpen back to false, so the next
        // opening focuses the field again.
        bool openedNow = Open && !wasOpen;
        wasOpen = Open;
        if (openedNow)
            await valueInput.FocusAsync(preventScroll: true);
    }

    private async Task ValueChangedAsync(ChangeEventArgs args)
    {
        // A null input value becomes the empty string.
        currentValue = args.Value?.ToString() ?? string.Empty;
        validationError = null;
        similarItems.Clear();
        // Cancelling the older source makes that call's delay throw or its post-lookup check
        // return. Its finally block then leaves checkingDuplicates alone, because this newer call
        // now owns it.
        duplicateSearchCancellation?.Cancel();
        duplicateSearchCancellation?.Dispose();
        duplicateSearchCancellation = null;

        // Example: " a " trims to "a", which has length 1, so no lookup runs and no hint is shown.
        if (FindSimilarAsync is null || currentValue.Trim().Length < 2)
        {
            checkingDuplicates = false;
            return;
        }

        duplicateSearchCancellation = new CancellationTokenSource();
        var token = duplicateSearchCancellation.Token;
        checkingDuplicates = true;
        try
        {
            // A 300 ms debounce: a keystroke inside this window cancels the wait, so only a pause
            // in typing reaches FindSimilarAsync.
            await Task.Delay(300, token);
            var results = await FindSimilarAsync(currentValue.Trim());
            // FindSimilarAsync receives no token, so staleness is checked after it returns, and
            // superseded results are dropped.
            if (token.IsCancellationRequested) return;

            similarItems.AddRange(results.Take(5));
        }
        catch (OperationCanceledException)
        {
            // newer input
        }
        finally
        {
            // Only a call that was not superseded clears the hint and asks for a render. The
            // render goes through InvokeAsync because it can happen after the handler's own render
            // has finished.
            if (!token.IsCancellationRequested)
            {
                checkingDuplicates = false;
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    private async Task SaveAsync()
    {
        var normalized = currentValue.Trim();
        // Whitespace-only text produces a message naming FieldLabel, and OnSave is not called. The
        // next keystroke clears the message.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            validationError = $"Compila il campo {FieldLabel}.";
            return;
        }
        // The parent gets the trimmed text and controls what follows through Saving, ErrorMessage
        // and Open.
        await OnSave.InvokeAsync(normalized);
    }

    private Task CancelAsync()
    {
        // While saving, closing does nothing and OnCancel is not raised.
        if (Saving) return Task.CompletedTask;
        // The source is cancelled but not disposed here. The next input, the next fresh load or
        // Dispose disposes it.
        duplicateSearchCancellation?.Cancel();
        // The cancelled search leaves the hint to its owner, so it is cleared here for a reopening
        // with the same InstanceKey.
        checkingDuplicates = false;
        return OnCancel.InvokeAsync();
    }

    public void Dispose()
    {
        // Cancelling first tells any running lookup its result is stale, so it skips its update
        // and render.
        duplicateSearchCancellation?.Cancel();
        duplicateSearchCancellation?.Dispose();
    }
}
