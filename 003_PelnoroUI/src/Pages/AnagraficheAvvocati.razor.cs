/*
 * Loads the internal lawyers from the agenda service and filters them in memory by search text and
 * active state. Users with write permission can create, rename, deactivate or reactivate entries
 * through an editor dialog and a confirmation dialog. The list loads once at initialisation and
 * again after each successful save. Every write goes through InviaAsync, which sends a save
 * request carrying the record's id and version. The fields caricamento, salvataggio, editorAperto
 * and cambioStato decide which dialog is shown and which actions are refused. The editor is hidden
 * while a status confirmation is pending, and opening or saving is refused while a save runs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelnoro.Shared.Agenda;
using Pelnoro.UI.Components.Anagrafiche;
using Pelnoro.UI.Components.Shared;
using Pelnoro.UI.Services;

namespace Pelnoro.UI.Pages;

public class AnagraficheAvvocati : ComponentBase
{
    [Inject]
    private IPelnoroUiSession Session { get; set; } = default!;

    [Inject]
    private IAgendaUiService Agenda { get; set; } = default!;

    private IReadOnlyList<AvvocatoAgendaDto> avvocati = Array.Empty<AvvocatoAgendaDto>();
    /// <summary>
    /// Holds the record open in the editor; null means the editor creates a new lawyer.
    /// </summary>
    private AvvocatoAgendaDto? inModifica;
    /// <summary>
    /// Holds the record awaiting status-change confirmation; while it is non-null the confirmation
    /// dialog is open and the editor is hidden.
    /// </summary>
    private AvvocatoAgendaDto? cambioStato;
    /// <summary>
    /// errore is shown as an alert above the list, while erroreEditor is passed into the editor
    /// dialog.
    /// </summary>
    private string? errore;
    private string? erroreEditor;
    private string ricerca = string.Empty;
    /// <summary>
    /// Incremented on each opening and passed as InstanceKey, so every opening gets a distinct
    /// value.
    /// </summary>
    private int editorKey;
    private bool mostraDisattivati;
    private bool caricamento;
    private bool salvataggio;
    private bool editorAperto;

    /// <summary>
    /// The wording follows the current state: an active record is about to be deactivated, an
    /// inactive one reactivated.
    /// </summary>
    private string MessaggioCambioStato => cambioStato?.Attivo == true
        ? $"Il nominativo “{cambioStato?.Nominativo}” sarà rimosso dalle nuove assegnazioni."
        : $"Il nominativo “{cambioStato?.Nominativo}” sarà disponibile per le assegnazioni.";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Recomputed on every render from the full list. Disabled entries appear only with
        // mostraDisattivati, and an empty search matches everything because Contains of an empty
        // string is true.
        var visibili = avvocati
            .Where(item => (mostraDisattivati || item.Attivo) && Corrisponde(item, ricerca))
            .ToArray();

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "list-toolbar");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "search-field");
        builder.AddMarkupContent(4, "<span>Cerca</span> ");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "search");
        builder.AddAttribute(7, "placeholder", "Cerca per nominativo…");
        builder.AddAttribute(8, "autocomplete", "off");
        builder.AddAttribute(9, "value", ricerca);
        // ricerca is updated on every keystroke, and the resulting re-render filters again.
        builder.AddAttribute(10, "oninput", EventCallback.Factory.CreateBinder(this, new Action<string?>(valore => ricerca = valore!), ricerca));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "label");
        builder.AddAttribute(12, "class", "checkbox-field");
        builder.OpenElement(13, "input");
        builder.AddAttribute(14, "type", "checkbox");
        builder.AddAttribute(15, "checked", mostraDisattivati);
        builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, new Action<bool>(valore => mostraDisattivati = valore), mostraDisattivati));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(17, " <span>Mostra disattivati</span>");
        builder.CloseElement();

        if (Session.CanWriteData)
        {
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "type", "button");
            builder.AddAttribute(20, "class", "primary-button inline");
            builder.AddAttribute(21, "disabled", caricamento || salvataggio);
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApriEditor(null)));
            builder.AddContent(23, "Nuovo avvocato");
            builder.CloseElement();
        }

        builder.CloseElement();

        if (errore is not null)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "alert");
            builder.AddAttribute(26, "role", "alert");
            builder.AddContent(27, errore);
            builder.CloseElement();
        }

        // The loading message appears only when nothing is loaded yet, so during a reload after a
        // save the old rows stay visible. The empty state is suppressed while errore is set, so a
        // failed load shows only the alert.
        if (caricamento && avvocati.Count == 0)
        {
            builder.AddMarkupContent(28, "<p class=\"status-message\" role=\"status\">Caricamento avvocati interni…</p>");
        }
        else if (visibili.Length == 0 && errore is null)
        {
            builder.AddMarkupContent(29, "<div class=\"empty-state\"><strong>Nessun avvocato trovato</strong></div>");
        }
        else if (visibili.Length != 0)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "table-scroll");
            builder.OpenElement(32, "table");
            builder.AddAttribute(33, "class", "data-table");
            builder.AddMarkupContent(34, "<thead><tr><th scope=\"col\">Nominativo</th><th scope=\"col\">Stato</th></tr></thead>");
            builder.OpenElement(35, "tbody");

            foreach (var avvocato in visibili)
            {
                builder.OpenElement(36, "tr");
                // The two optional parts are concatenated, and null becomes empty. For example, a
                // writable active row gets "clickable-row ".
                builder.AddAttribute(37, "class", (Session.CanWriteData ? "clickable-row" : null) + " " + (!avvocato.Attivo ? "inactive-row" : null));
                // A null value leaves the attribute out, so read-only rows are not focusable.
                builder.AddAttribute(38, "tabindex", Session.CanWriteData ? 0 : (int?)null);
                builder.AddAttribute(39, "title", Session.CanWriteData ? "Modifica avvocato" : null);
                // The handlers are attached to every row; ApriEditor itself ignores them for
                // read-only sessions.
                builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApriEditor(avvocato)));
                builder.AddAttribute(41, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => ApriEditorDaTastiera(avvocato, args)));
                // Keying on Oid keeps each row's identity when filtering changes which rows are
                // shown.
                builder.SetKey(avvocato.Oid);

                builder.OpenElement(42, "td");
                builder.AddAttribute(43, "data-label", "Nominativo");
                builder.OpenElement(44, "strong");
                builder.AddContent(45, avvocato.Nominativo);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(46, "td");
                builder.AddAttribute(47, "data-label", "Stato");
                builder.OpenElement(48, "span");
                builder.AddAttribute(49, "class", "status-badge " + (avvocato.Attivo ? "active" : "inactive"));
                builder.AddContent(50, avvocato.Attivo ? "Attivo" : "Disattivato");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<AnagraficaEditorDialog>(51);
        // While a confirmation is pending the editor is hidden, but editorAperto stays true.
        // Cancelling the confirmation therefore shows the same editor again.
        builder.AddComponentParameter(52, "Open", editorAperto && cambioStato is null);
        builder.AddComponentParameter(53, "InstanceKey", editorKey);
        builder.AddComponentParameter(54, "Title", inModifica is null ? "Nuovo avvocato" : "Modifica avvocato");
        builder.AddComponentParameter(55, "FieldLabel", "Nominativo");
        builder.AddComponentParameter(56, "MaxLength", 150);
        builder.AddComponentParameter(57, "InitialValue", inModifica?.Nominativo ?? string.Empty);
        builder.AddComponentParameter(58, "Saving", salvataggio);
        builder.AddComponentParameter(59, "ErrorMessage", erroreEditor);
        // Suggestions come only from the loaded list and exclude the record being edited, at most
        // five names.
        builder.AddComponentParameter(60, "FindSimilarAsync", new Func<string, Task<IReadOnlyList<string>>>(TrovaSimiliAsync));
        // New records get no status button.
        builder.AddComponentParameter(61, "StatusActionLabel", inModifica is null ? null : inModifica.Attivo ? "Disattiva" : "Riattiva");
        builder.AddComponentParameter(62, "OnStatusAction", EventCallback.Factory.Create(this, ChiediCambioStato));
        builder.AddComponentParameter(63, "OnSave", EventCallback.Factory.Create<string>(this, SalvaAsync));
        builder.AddComponentParameter(64, "OnCancel", EventCallback.Factory.Create(this, ChiudiEditor));
        builder.CloseComponent();

        builder.OpenComponent<ConfirmDialog>(65);
        builder.AddComponentParameter(66, "Open", cambioStato is not null);
        builder.AddComponentParameter(67, "Title", cambioStato?.Attivo == true ? "Disattiva avvocato" : "Riattiva avvocato");
        builder.AddComponentParameter(68, "Message", MessaggioCambioStato);
        builder.AddComponentParameter(69, "ConfirmLabel", cambioStato?.Attivo == true ? "Disattiva" : "Riattiva");
        builder.AddComponentParameter(70, "ConfirmButtonClass", cambioStato?.Attivo == true ? "danger-button" : "primary-button inline");
        builder.AddComponentParameter(71, "Busy", salvataggio);
        builder.AddComponentParameter(72, "OnConfirm", EventCallback.Factory.Create(this, CambiaStatoAsync));
        // Cancelling only clears cambioStato, which brings the editor back.
        builder.AddComponentParameter(73, "OnCancel", EventCallback.Factory.Create(this, () => { cambioStato = null; }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The finally block resets caricamento even if the service call throws.
    /// </summary>
    protected override Task OnInitializedAsync() => CaricaAsync();

    private async Task CaricaAsync()
    {
        caricamento = true;
        errore = null;
        try
        {
            var risultato = await Agenda.AvvocatiAsync();
            if (risultato.Success && risultato.Value is not null)
            {
                avvocati = risultato.Value;
            }
            else
            {
                errore = risultato.ErrorMessage ?? "Impossibile caricare gli avvocati interni.";
            }
        }
        finally
        {
            caricamento = false;
        }
    }

    /// <summary>
    /// Trims the search text and compares it with the current culture, ignoring case.
    /// </summary>
    private static bool Corrisponde(AvvocatoAgendaDto avvocato, string testo)
        => avvocato.Nominativo.Contains(testo.Trim(), StringComparison.CurrentCultureIgnoreCase);

    private Task<IReadOnlyList<string>> TrovaSimiliAsync(string testo)
        => Task.FromResult<IReadOnlyList<string>>(avvocati
            .Where(item => item.Oid != inModifica?.Oid && Corrisponde(item, testo))
            .Select(item => item.Nominativo)
            .Take(5)
            .ToArray());

    private void ApriEditor(AvvocatoAgendaDto? avvocato)
    {
        // Repeated clicks or Enter presses while the editor is open or a save runs are ignored.
        if (!Session.CanWriteData || editorAperto || salvataggio) return;

        inModifica = avvocato;
        erroreEditor = null;
        editorKey++;
        editorAperto = true;
    }

    private void ApriEditorDaTastiera(AvvocatoAgendaDto avvocato, KeyboardEventArgs args)
    {
        if (args.Key == "Enter") ApriEditor(avvocato);
    }

    private void ChiediCambioStato()
    {
        // Possible only for an existing record being edited.
        if (salvataggio || inModifica is null) return;

        cambioStato = inModifica;
        erroreEditor = null;
    }

    private void ChiudiEditor()
    {
        editorAperto = false;
        inModifica = null;
        erroreEditor = null;
    }

    /// <summary>
    /// A new record is sent with Oid 0, Versione 0 and Attivo true. An existing one keeps its Oid,
    /// Versione and Attivo, and only the name changes.
    /// </summary>
    private Task SalvaAsync(string nominativo)
        => InviaAsync(new SalvaAvvocatoAgendaRequest(inModifica?.Oid ?? 0, inModifica?.Versione ?? 0, nominativo, inModifica?.Attivo ?? true));

    private Task CambiaStatoAsync()
    {
        // Reads cambioStato into a local and sends the same name and version with Attivo inverted.
        var stato = cambioStato;
        return stato is null
            ? Task.CompletedTask
            : InviaAsync(new SalvaAvvocatoAgendaRequest(stato.Oid, stato.Versione, stato.Nominativo, !stato.Attivo));
    }

    private async Task InviaAsync(SalvaAvvocatoAgendaRequest richiesta)
    {
        // Stops a second submission while one is still running.
        if (!Session.CanWriteData || salvataggio) return;

        salvataggio = true;
        errore = null;
        erroreEditor = null;
        try
        {
            var risultato = await Agenda.SalvaAvvocatoAsync(richiesta);
            // The confirmation closes whether or not the save succeeded, which makes the editor
            // visible again if it was open.
            cambioStato = null;
            if (!risultato.Success)
            {
                var messaggio = risultato.ErrorMessage ?? "Impossibile salvare il nominativo.";
                // Status changes start from the editor, so editorAperto is normally true and the
                // error appears inside the dialog. Otherwise it falls back to the page alert.
                if (editorAperto) erroreEditor = messaggio;
                else errore = messaggio;
                return;
            }

            // On success the editor closes and the list reloads, so rows and versions reflect what
            // the service now returns.
            ChiudiEditor();
            await CaricaAsync();
        }
        finally
        {
            // The finally block releases the guard even if the request throws, so later saves are
            // not blocked.
            salvataggio = false;
        }
    }
}
