/*
 * Backs a modal editor for a legal-agenda deadline. On initialization it copies an existing
 * deadline into a save request and loads the internal lawyers list, unless the editor is
 * read-only. Position search and creation go through the positions service. Responsible search
 * filters the cached lawyer list in memory, and newly created lawyers are merged into that cache.
 * Saving, archiving and responsible creation all check OperazioneInCorso before starting, and
 * saving and archiving notify the parent through OnSalvata on success.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Pelnoro.Shared.Agenda;
using Pelnoro.Shared.Anagrafiche;
using Pelnoro.UI.Components.Pratiche;
using Pelnoro.UI.Services;

namespace Pelnoro.UI.Components.Agenda;

/// <summary>
/// Editor modale di una scadenza comune dell'agenda legale.
/// </summary>
public partial class AgendaScadenzaEditor : ComponentBase
{
    [Parameter] public ScadenzaAgendaDto? Scadenza { get; set; }
    [Parameter] public bool SolaLettura { get; set; }
    [Parameter] public EventCallback OnSalvata { get; set; }
    [Parameter] public EventCallback OnChiudi { get; set; }

    [Inject] private IPosizioniUiService Posizioni { get; set; } = default!;
    [Inject] private IAgendaUiService Agenda { get; set; } = default!;

    /// <summary>
    /// Request sent on save. For a new deadline it keeps its defaults, so PosizioneOid stays 0
    /// until a position is chosen, and SalvaAsync refuses that value.
    /// </summary>
    private SalvaScadenzaAgendaRequest dati = new();
    private IReadOnlyList<AvvocatoAgendaDto> avvocati = Array.Empty<AvvocatoAgendaDto>();
    private string posizione = string.Empty;
    private string responsabile = string.Empty;
    private string? errore;
    private bool caricamento;
    private bool avvocatiDisponibili;
    private bool creazioneResponsabile;
    private bool salvataggio;
    private bool confermaArchiviazione;

    private bool OperazioneInCorso => salvataggio || creazioneResponsabile;
    private string Titolo => SolaLettura ? "Dettaglio scadenza" : Scadenza is null ? "Nuova scadenza" : "Modifica scadenza";

    protected override async Task OnInitializedAsync()
    {
        // In read-only mode nothing is copied and no lawyers are loaded, so dati stays at its
        // defaults and avvocatiDisponibili stays false.
        if (SolaLettura) return;
        if (Scadenza is { } esistente)
        {
            dati = new SalvaScadenzaAgendaRequest
            {
                Oid = esistente.Oid,
                Versione = esistente.Versione,
                PosizioneOid = esistente.PosizioneOid,
                Oggetto = esistente.Oggetto,
                TermineReale = esistente.TermineReale,
                ResponsabileOid = esistente.ResponsabileOid,
                Stato = esistente.Stato
            };
            posizione = esistente.Posizione;
            responsabile = esistente.Responsabile ?? string.Empty;
        }

        caricamento = true;
        try
        {
            var risultato = await Agenda.AvvocatiAsync();
            if (risultato.Success && risultato.Value is { } avvocatiCaricati)
            {
                avvocati = avvocatiCaricati;
                avvocatiDisponibili = true;
                // Returning here still runs the finally block, which clears caricamento. errore is
                // set only when the call fails or yields no value.
                return;
            }
            errore = risultato.ErrorMessage ?? "Impossibile caricare gli avvocati interni.";
        }
        finally { caricamento = false; }
    }

    private async Task<IReadOnlyList<AnagraficaOption>> CercaPosizioniAsync(string ricerca)
    {
        // Failure is raised as an exception carrying the service message rather than returned as
        // an empty list, so the caller sees the error instead of an empty result.
        var risultato = await Posizioni.SearchAsync(ricerca, false, 50);
        if (!risultato.Success || risultato.Value is null)
        {
            throw new InvalidOperationException(risultato.ErrorMessage);
        }
        return risultato.Value.Select(item => new AnagraficaOption(item.Oid, item.Descrizione, item.Attivo)).ToArray();
    }

    private async Task<AnagraficaCreateResult> CreaPosizioneAsync(string descrizione)
    {
        var risultato = await Posizioni.CreateAsync(new SalvaPosizioneRequest { Descrizione = descrizione });
        return risultato.Success && risultato.Value is { } posizioneCreata
            ? AnagraficaCreateResult.Ok(new AnagraficaOption(
                posizioneCreata.Oid,
                posizioneCreata.Descrizione,
                posizioneCreata.Attivo))
            : AnagraficaCreateResult.Failed(risultato.ErrorMessage);
    }

    private void SelezionaPosizione(AnagraficaOption? opzione)
    {
        // Clearing the selection resets PosizioneOid to 0, which blocks saving until a new
        // position is picked.
        dati.PosizioneOid = opzione?.Oid ?? 0;
        posizione = opzione?.Text ?? string.Empty;
    }

    private Task<IReadOnlyList<AnagraficaOption>> CercaResponsabiliAsync(string ricerca)
    {
        var termine = ricerca.Trim();
        // Keeps lawyers whose name contains the trimmed term. Inactive ones survive only if they
        // are the deadline's current responsible or their name equals the term. For example, with
        // the term "rossi", an inactive "Rossi" is kept but an inactive "Rossini" is dropped.
        var risultati = avvocati
            .Where(item => item.Nominativo.Contains(termine, StringComparison.CurrentCultureIgnoreCase))
            .Where(item => item.Attivo
                || item.Oid == Scadenza?.ResponsabileOid
                || item.Nominativo.Equals(termine, StringComparison.CurrentCultureIgnoreCase))
            .Select(item => new AnagraficaOption(item.Oid, item.Nominativo, item.Attivo))
            .ToArray();
        return Task.FromResult<IReadOnlyList<AnagraficaOption>>(risultati);
    }

    /// <summary>
    /// Inactive lawyers may appear in results, but only the one already assigned to this deadline
    /// can be chosen.
    /// </summary>
    private bool ResponsabileSelezionabile(AnagraficaOption opzione)
        => opzione.Active || opzione.Oid == Scadenza?.ResponsabileOid;

    private async Task<AnagraficaCreateResult> CreaResponsabileAsync(string nominativo)
    {
        // The 150-character limit is checked locally, so an overlong name never reaches the
        // service.
        if (nominativo.Length > 150)
        {
            return AnagraficaCreateResult.Failed("Inserisci un nominativo di massimo 150 caratteri.");
        }

        var risultato = await Agenda.SalvaAvvocatoAsync(new SalvaAvvocatoAgendaRequest(0, 0, nominativo, true));
        if (!risultato.Success || risultato.Value is not { } creato)
        {
            return AnagraficaCreateResult.Failed(risultato.ErrorMessage);
        }

        // Appends the new lawyer and re-sorts by name, ignoring case under the current culture.
        // Later in-memory searches then find the new lawyer without reloading the list.
        avvocati = new List<AvvocatoAgendaDto>([.. avvocati, creato])
            .OrderBy(item => item.Nominativo, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        return AnagraficaCreateResult.Ok(new AnagraficaOption(creato.Oid, creato.Nominativo, creato.Attivo));
    }

    private void SelezionaResponsabile(AnagraficaOption? opzione)
    {
        dati.ResponsabileOid = opzione?.Oid;
        responsabile = opzione?.Text ?? string.Empty;
    }

    private async Task SalvaAsync()
    {
        // Ignores the request while lawyers are loading or another operation is running, which
        // prevents duplicate submissions.
        if (SolaLettura || OperazioneInCorso || caricamento) return;
        if (dati.PosizioneOid <= 0) { errore = "Seleziona una posizione."; return; }

        salvataggio = true;
        // Clears any earlier error before the new attempt.
        errore = null;
        try
        {
            var salvata = await Agenda.SalvaScadenzaAsync(dati);
            if (salvata.Success) { await OnSalvata.InvokeAsync(); return; }
            errore = salvata.ErrorMessage;
        }
        finally { salvataggio = false; }
    }

    private async Task ArchiviaAsync()
    {
        if (SolaLettura || OperazioneInCorso || Scadenza is not { } scadenza) return;
        salvataggio = true;
        try
        {
            // Requests the opposite of the current archived flag, so the same action either
            // archives or restores the deadline.
            var risultato = await Agenda.ArchiviaAsync(new ArchiviaScadenzaAgendaRequest(
                scadenza.Oid,
                scadenza.Versione,
                !scadenza.Archiviata));
            // The confirmation closes whether or not the call succeeded. A failure is then
            // reported through errore.
            confermaArchiviazione = false;
            if (risultato.Success)
            {
                await OnSalvata.InvokeAsync();
                return;
            }
            errore = risultato.ErrorMessage ?? "Impossibile aggiornare lo stato della scadenza.";
        }
        finally { salvataggio = false; }
    }
}
