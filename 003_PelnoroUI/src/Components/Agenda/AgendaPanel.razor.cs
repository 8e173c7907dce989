/*
 * Code-behind for a Blazor panel that lists agenda deadlines page by page from the agenda service.
 * It supports search, filters, multi-column sorting, a server-side row selection, Excel export and
 * a full print load. On first render it restores the saved filters from browser localStorage under
 * a per-user key, then loads the first page. Every filter or sort change goes through
 * ApplicaVistaAsync, which saves the preferences and reloads from offset zero. A generation
 * counter discards responses that arrive after a newer load has started. While the "only selected"
 * view is on or a selection save is running, the filters are frozen.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Pelnoro.Shared.Agenda;
using Pelnoro.Shared.Preferenze;
using Pelnoro.UI.Components.Navigation;
using Pelnoro.UI.Components.Pratiche;
using Pelnoro.UI.Components.Shared;
using Pelnoro.UI.Services;

namespace Pelnoro.UI.Components.Agenda;

public partial class AgendaPanel : IDisposable
{
  /// <summary>
  /// Sentinel option with Oid -1. It is kept as the first entry of the responsible list both
  /// initially and after every options refresh.
  /// </summary>
  private static readonly AgendaOpzioneFiltroDto DaAssegnare = new(-1, "Da assegnare");

  [Inject] private IPelnoroUiNavigation Navigation { get; set; } = null!;
  [Inject] private IJSRuntime Js { get; set; } = null!;
  [Inject] private IPelnoroUiSession Session { get; set; } = null!;
  [Inject] private IAgendaUiService Agenda { get; set; } = null!;
  [Parameter] public bool VistaStampa { get; set; }

  /// <summary>
  /// The three values are a key, a header and a number; the numbers add up to 100.
  /// </summary>
  private static readonly ColonnaStampa[] ColonneStampa =
  [
    new("numero", "#", 5),
    new("termine", "Termine reale", 15),
    new("posizione", "Posizione", 19),
    new("oggetto", "Oggetto", 30),
    new("responsabile", "Responsabile", 16),
    new("stato", "Stato", 15)
  ];

  /// <summary>
  /// Captures the filters, colours and reference date once, so every page of the print uses the
  /// same state even if the fields change during paging.
  /// </summary>
  private Task<List<RigaStampa>> CaricaStampaAsync(CancellationToken token)
  {
    // In stampa non si applica la paginazione della vista:
    // si scaricano le pagine dello stesso filtro e ordinamento fino a Altre=false.
    var filtri = PreparaRichiesta();
    var coloriStampa = colori;
    var dataStampa = oggi;
    return StampaGriglia.CaricaAsync(
      async offset =>
      {
        // Each page reuses the same request; only the offset changes.
        var result = await Agenda.CercaAsync(filtri with { Offset = offset });
        var pagina = result.Success ? result.Value : null;
        // A failed page throws rather than yielding a partial print.
        if (pagina is null) throw new InvalidOperationException(result.ErrorMessage ?? "Impossibile caricare le scadenze.");
        return (pagina.Scadenze, pagina.Altre);
      },
      item => item.Oid,
      (item, indice) =>
      {
        var colore = coloriStampa.ColoriTermine(item, dataStampa);
        // A state with no configured colour gives null, so the badge gets no custom colours.
        var colorStato = coloriStampa.Stati.GetValueOrDefault(item.Stato);
        var classe = ClasseRiga(item, dataStampa);
        return new RigaStampa(classe,
        [
          new CellaStampa(indice.ToString(), null, null, null, indice),
          new CellaStampa(item.TermineReale.ToString("dd/MM/yyyy"), "deadline-badge agenda-termine-neutro", null, null, item.TermineReale.DayNumber, colore?.Sfondo, colore?.Testo),
          new CellaStampa(item.Posizione, "gp-bold"),
          new CellaStampa(item.Oggetto),
          new CellaStampa(item.Responsabile),
          new CellaStampa(item.Stato, "status-badge", item.Archiviata ? "Archiviata" : null, "status-badge inactive", null, colorStato?.Sfondo, colorStato?.Testo)
        ]);
      },
      token);
  }

  /// <summary>
  /// Defaults to ascending by deadline. Column clicks with modifier keys are passed to Change to
  /// build multi-column orderings.
  /// </summary>
  private readonly GridOrdering<AgendaOrdinamento> ordinamento = new(AgendaOrdinamento.Termine);
  private static readonly (AgendaOrdinamento Colonna, string Titolo)[] Colonne =
  [
    (AgendaOrdinamento.Termine, "Termine reale"),
    (AgendaOrdinamento.Posizione, "Posizione"),
    (AgendaOrdinamento.Oggetto, "Oggetto"),
    (AgendaOrdinamento.Responsabile, "Responsabile"),
    (AgendaOrdinamento.Stato, "Stato")
  ];
  private static readonly (AgendaFiltroTermine Valore, string Titolo)[] FiltriTermineRapidi =
  [
    (AgendaFiltroTermine.Tutti, "Tutti"),
    (AgendaFiltroTermine.EntroSetteGiorni, "Entro 7 giorni"),
    (AgendaFiltroTermine.Superati, "Superati"),
    (AgendaFiltroTermine.Oggi, "Oggi"),
    (AgendaFiltroTermine.Imminenti, "Imminenti"),
    (AgendaFiltroTermine.Regolari, "Regolari")
  ];
  /// <summary>
  /// Rows accumulate across "load more" pages and are kept unique by Oid.
  /// </summary>
  private readonly List<ScadenzaAgendaDto> scadenze = [];
  private IReadOnlyList<AnagraficaOption> posizioni = [];
  private IReadOnlyList<AgendaOpzioneFiltroDto> responsabili =
    [DaAssegnare];
  private AgendaRiepilogoGrigliaDto? riepilogo;
  private DateOnly oggi;
  private AgendaColori colori = AgendaColori.Predefiniti();
  private bool coloriAperti;
  private bool ripristinaFocusColori;
  private ElementReference pulsanteColori;
  private string ricerca = string.Empty;
  private int[] posizioniOid = [], responsabiliOid = [];
  private string[] stati = [];
  private AgendaFiltroTermine termine = AgendaFiltroTermine.Tutti;
  private DateOnly? termineDa;
  private DateOnly? termineA;
  /// <summary>
  /// Draft dates edited in the deadline popup. They are only copied to termineDa/termineA by
  /// ApplicaIntervalloTermineAsync.
  /// </summary>
  private DateOnly? bozzaTermineDa;
  private DateOnly? bozzaTermineA;
  private bool termineAperto;
  private ElementReference pulsanteTermine;
  private bool mostraAttive = true;
  private bool mostraArchiviate;
  private string? chiavePreferenze;
  private bool caricamento = true;
  private string? errore;
  /// <summary>
  /// Non-null while a debounced search is pending, which also makes SelezioneOccupata true.
  /// </summary>
  private CancellationTokenSource? attesaRicerca;
  private GridSelectionHeader? intestazioneSelezione;
  private bool soloSelezionate;
  private bool salvataggioSelezione;
  /// <summary>
  /// generazione is bumped by every load to spot stale responses. offset counts the rows already
  /// requested and is the start of the next page.
  /// </summary>
  private int generazione, offset;
  private bool inizializzata, caricamentoAltre, altre, agendaDisponibile, esportazione;
  private bool editorAperto, importAperto, rilasciato;
  private ScadenzaAgendaDto? scadenzaAperta;

  /// <summary>Con spunte attive non sono modificabili né i filtri né la visibilità: ogni uscita dal sottoinsieme ricalcolerebbe la griglia e i contatori.</summary>
  private bool FiltriDisabilitati => !inizializzata || soloSelezionate || salvataggioSelezione;

  /// <summary>
  /// Nullable comparison is false when either date is null, so a half-open interval is never
  /// treated as inverted.
  /// </summary>
  private bool DateTermineInvertite => bozzaTermineDa > bozzaTermineA;

  private string EtichettaTermine => termine == AgendaFiltroTermine.Intervallo
    ? "Da – A"
    : FiltriTermineRapidi.First(opzione => opzione.Valore == termine).Titolo;

  /// <summary>
  /// The mobile sort selector can only show a single criterion. With two or more criteria it gets
  /// an empty value.
  /// </summary>
  private string OrdinamentoMobile => ordinamento.Criteria.Count == 1 ? ordinamento.Serialize() : string.Empty;

  private bool SelezioneOccupata => !inizializzata || caricamento || caricamentoAltre || salvataggioSelezione || attesaRicerca is not null;

  /// <summary>
  /// Focus restore must run here because the colour button exists in the DOM only after the dialog
  /// closes and the panel re-renders.
  /// </summary>
  protected override async Task OnAfterRenderAsync(bool firstRender)
  {
    if (ripristinaFocusColori)
    {
      ripristinaFocusColori = false;
      await pulsanteColori.FocusAsync(preventScroll: true);
    }

    if (!firstRender) return;
    if (Session.CurrentUser is { } user)
    {
      // The key combines user Oid, user name and demo flag, so each user and the demo mode keep
      // separate saved filters.
      chiavePreferenze = $"pelnoro.agenda.griglia.v1.{user.Oid}.{user.NomeUtente}.{Session.IsDemoMode}";
      await RipristinaPreferenzeAsync();
    }

    // The component may have been disposed while localStorage was being read.
    if (rilasciato) return;
    inizializzata = true;
    await CaricaAsync();
    // Changes made in OnAfterRenderAsync do not trigger a render by themselves.
    if (!rilasciato) StateHasChanged();
  }

  private AgendaRicercaRequest PreparaRichiesta(int da = 0) => new()
  {
    Cerca = ricerca,
    PosizioniOid = posizioniOid,
    ResponsabiliOid = responsabiliOid,
    Stati = stati,
    Termine = termine,
    TermineDa = termineDa,
    TermineA = termineA,
    Attive = mostraAttive,
    Archiviate = mostraArchiviate,
    Ordinamento = ordinamento.Serialize(),
    Offset = da,
    SoloSelezionate = soloSelezionate
  };

  /// <summary>
  /// With continua false it clears the list and loads from offset 0. With continua true it appends
  /// the next page, but only when more rows exist and nothing else is pending.
  /// </summary>
  private async Task CaricaAsync(bool continua = false)
  {
    if (rilasciato || continua && (SelezioneOccupata || !altre)) return;
    // A newer call increments generazione. After the await, this call sees the mismatch and drops
    // its result.
    var versione = ++generazione;
    caricamento = !continua;
    caricamentoAltre = continua;
    errore = null;
    if (!continua)
    {
      offset = 0;
      altre = false;
      scadenze.Clear();
    }

    try
    {
      var richiesta = PreparaRichiesta(offset);
      // An inverted range is reported locally without calling the server. The finally block still
      // clears the loading flags.
      if (!richiesta.SoloSelezionate && richiesta.IntervalloTermineInvertito())
      {
        errore = "La data «Da» deve essere precedente o uguale alla data «A».";
        return;
      }

      var result = await Agenda.CercaAsync(richiesta);
      if (versione != generazione || rilasciato) return;
      if (!result.Success || result.Value is not { } pagina)
      {
        // A failed "load more" leaves agendaDisponibile true, since the rows already shown are
        // still valid.
        if (!continua) agendaDisponibile = false;
        errore = result.ErrorMessage ?? "Impossibile caricare l’Agenda.";
        return;
      }

      agendaDisponibile = true;
      // Server colours replace the local ones only if their version is not older, so colours just
      // saved in the dialog are not overwritten by an older page.
      if (pagina.Colori is { } coloriServer && coloriServer.Versione >= colori.Versione) colori = coloriServer;
      oggi = pagina.Oggi;
      // A page without a summary keeps the previous one.
      riepilogo = pagina.Riepilogo ?? riepilogo;
      // Selected positions and responsibles no longer offered are pruned. If any were dropped,
      // this page was filtered with stale ids, so it is discarded and the view reloads. Example:
      // posizioniOid [3,7] with options containing only 3 becomes [3], then ApplicaVistaAsync
      // runs. The inner load bumps generazione, so this call's finally leaves the flags to it.
      if (pagina.Opzioni is { } opzioni)
      {
        posizioni = opzioni.Posizioni.Select(item => new AnagraficaOption(item.Oid, item.Nome, true)).ToArray();
        responsabili = new ReadOnlyCollection<AgendaOpzioneFiltroDto>(
          [DaAssegnare, .. opzioni.Responsabili]);
        var posizioniValide = posizioniOid.Intersect(posizioni.Select(p => p.Oid)).ToArray();
        var responsabiliValidi = responsabiliOid.Intersect(responsabili.Select(r => r.Oid)).ToArray();
        if (!soloSelezionate && (posizioniValide.Length != posizioniOid.Length || responsabiliValidi.Length != responsabiliOid.Length))
        {
          posizioniOid = posizioniValide;
          responsabiliOid = responsabiliValidi;
          await ApplicaVistaAsync();
          return;
        }
      }

      // HashSet.Add returns false for an Oid already shown, so rows that shift between pages
      // appear once. The offset still advances by the full page size to match the server.
      var presenti = scadenze.Select(item => item.Oid).ToHashSet();
      scadenze.AddRange(pagina.Scadenze.Where(item => presenti.Add(item.Oid)));
      offset += pagina.Scadenze.Count;
      altre = pagina.Altre;
    }
    finally
    {
      // Only the latest load clears the flags; a superseded call leaves them to the newer one.
      if (versione == generazione) { caricamento = false; caricamentoAltre = false; }
    }
  }

  private Task RicaricaAsync() => CaricaAsync();
  private Task CaricaAltreAsync() => CaricaAsync(true);

  private async Task EsportaExcelAsync()
  {
    // Export needs at least one loaded row and an idle grid. It sends the current filters with
    // offset 0.
    if (esportazione || SelezioneOccupata || !agendaDisponibile || scadenze.Count == 0) return;
    esportazione = true;
    errore = null;
    try
    {
      var result = await Agenda.EsportaExcelAsync(PreparaRichiesta());
      // Errors are not written after disposal.
      if (!result.Success && !rilasciato) errore = result.ErrorMessage ?? "Impossibile preparare l’esportazione Excel.";
    }
    finally { esportazione = false; }
  }

  private void ApriMenuSelezione(MouseEventArgs args) => intestazioneSelezione?.ApriMenu(args);

  private Task CambiaFiltroSelezioneAsync() => SelezioneOccupata ? Task.CompletedTask : ImpostaFiltroSelezioneAsync(!soloSelezionate);

  /// <summary>
  /// Switching views closes the deadline popup and reloads from the start.
  /// </summary>
  private Task ImpostaFiltroSelezioneAsync(bool valore)
  {
    ChiudiFiltroTermine();
    soloSelezionate = valore;
    return CaricaAsync();
  }

  private Task ImpostaSelezioneAsync(int oid, bool selezionata) => AggiornaSelezioneAsync(
    new AggiornaSelezioneGrigliaRequest<AgendaRicercaRequest>(OperazioneSelezioneGriglia.ImpostaRiga)
    {
      Oid = oid,
      Selezionata = selezionata
    });

  /// <summary>
  /// Does nothing in the selected-only view. Otherwise it sends the current filters, so the
  /// selection covers every matching result, not only the loaded rows.
  /// </summary>
  private Task SelezionaTutteAsync() => soloSelezionate
    ? Task.CompletedTask
    : AggiornaSelezioneAsync(new AggiornaSelezioneGrigliaRequest<AgendaRicercaRequest>(OperazioneSelezioneGriglia.SelezionaRisultati)
      {
        Filtri = PreparaRichiesta()
      });

  private Task DeselezionaTutteAsync() => AggiornaSelezioneAsync(
    new AggiornaSelezioneGrigliaRequest<AgendaRicercaRequest>(OperazioneSelezioneGriglia.DeselezionaTutto));

  /// <summary>
  /// Persists the selection on the server, then patches the loaded rows instead of reloading.
  /// </summary>
  private async Task AggiornaSelezioneAsync(AggiornaSelezioneGrigliaRequest<AgendaRicercaRequest> richiesta)
  {
    if (SelezioneOccupata) return;
    ChiudiFiltroTermine();
    salvataggioSelezione = true;
    try
    {
      var result = await Agenda.AggiornaSelezioneAsync(richiesta);
      if (rilasciato) return;
      // A successful call whose value is false is treated as a failure.
      if (!result.Success || !result.Value)
      {
        errore = result.ErrorMessage ?? "Impossibile salvare la selezione delle scadenze.";
        return;
      }

      errore = null;
      if (richiesta.Operazione == OperazioneSelezioneGriglia.ImpostaRiga)
      {
        var indice = scadenze.FindIndex(item => item.Oid == richiesta.Oid);
        if (indice >= 0)
        {
          // In the selected-only view an unchecked row leaves the server list. Removing it and
          // decrementing offset keeps the next page aligned: with 50 rows loaded and offset 50,
          // unchecking one gives 49 rows and offset 49.
          if (soloSelezionate && !richiesta.Selezionata)
          {
            scadenze.RemoveAt(indice);
            offset--;
          }
          else scadenze[indice] = scadenze[indice] with { Selezionata = richiesta.Selezionata };
        }
      }
      else if (soloSelezionate && richiesta.Operazione == OperazioneSelezioneGriglia.DeselezionaTutto)
        await ImpostaFiltroSelezioneAsync(false);
      else
      {
        // Any other operation sets the flag on every loaded row: true for selecting the results,
        // false for deselecting all.
        var selezionata = richiesta.Operazione == OperazioneSelezioneGriglia.SelezionaRisultati;
        for (var indice = 0; indice < scadenze.Count; indice++)
          scadenze[indice] = scadenze[indice] with { Selezionata = selezionata };
      }
    }
    finally { salvataggioSelezione = false; }
  }

  /// <summary>
  /// Debounces typing by 250 ms. Each keystroke cancels the previous wait, so only the last value
  /// reloads the grid.
  /// </summary>
  private async Task CercaAsync(ChangeEventArgs args)
  {
    if (soloSelezionate || salvataggioSelezione) return;
    ricerca = args.Value?.ToString() ?? string.Empty;
    AnnullaAttesaRicerca();
    attesaRicerca = new CancellationTokenSource();
    try { await Task.Delay(TimeSpan.FromMilliseconds(250), attesaRicerca.Token); await FiltriCambiatiAsync(); }
    catch (OperationCanceledException) { }
  }

  private void AlternaFiltroTermine()
  {
    if (termineAperto) { ChiudiFiltroTermine(); return; }
    // The drafts are prefilled only when an interval is active, so opening the popup from a quick
    // filter shows empty dates.
    bozzaTermineDa = termine == AgendaFiltroTermine.Intervallo ? termineDa : null;
    bozzaTermineA = termine == AgendaFiltroTermine.Intervallo ? termineA : null;
    termineAperto = true;
  }
  private void ChiudiFiltroTermine() => termineAperto = false;

  private async Task TastieraFiltroTermineAsync(KeyboardEventArgs args)
  {
    // Escape closes the popup and returns focus to its button.
    if (args.Key != "Escape" || !termineAperto) return;
    ChiudiFiltroTermine();
    await pulsanteTermine.FocusAsync(preventScroll: true);
  }

  private async Task SelezionaTermineRapidoAsync(AgendaFiltroTermine valore)
  {
    ChiudiFiltroTermine();
    await pulsanteTermine.FocusAsync(preventScroll: true);
    // Picking the active option only closes the popup. Otherwise the custom dates are cleared.
    if (termine == valore) return;
    termine = valore;
    termineDa = null;
    termineA = null;
    await FiltriCambiatiAsync();
  }

  private Task TastieraDataTermineAsync(KeyboardEventArgs args) =>
    args.Key == "Enter" ? ApplicaIntervalloTermineAsync() : Task.CompletedTask;

  private Task ApplicaIntervalloTermineAsync()
  {
    // Cases traced below: if both drafts are empty and no interval is active, nothing happens. If
    // the drafts equal the active interval, nothing happens. If both are empty while an interval
    // is active, it resets to Tutti. Otherwise the interval becomes active with the draft dates.
    if (!termineAperto || FiltriDisabilitati || DateTermineInvertite)
      return Task.CompletedTask;

    // Un intervallo svuotato riporta al filtro rapido «Tutti».
    var vuoto = !bozzaTermineDa.HasValue && !bozzaTermineA.HasValue;
    if (vuoto && termine != AgendaFiltroTermine.Intervallo)
      return Task.CompletedTask;

    if (termine == AgendaFiltroTermine.Intervallo &&
        termineDa == bozzaTermineDa && termineA == bozzaTermineA)
      return Task.CompletedTask;

    termine = vuoto ? AgendaFiltroTermine.Tutti : AgendaFiltroTermine.Intervallo;
    termineDa = bozzaTermineDa;
    termineA = bozzaTermineA;
    return FiltriCambiatiAsync();
  }

  /// <summary>
  /// Filter changes are ignored in the selected-only view and while a selection is being saved.
  /// </summary>
  private Task FiltriCambiatiAsync() => soloSelezionate || salvataggioSelezione ? Task.CompletedTask : ApplicaVistaAsync();

  /// <summary>
  /// Cancels a pending debounce so it cannot fire a second reload. The preferences save runs
  /// alongside the load and is awaited after it.
  /// </summary>
  private async Task ApplicaVistaAsync()
  {
    AnnullaAttesaRicerca();
    var salvataggio = SalvaPreferenzeAsync();
    await CaricaAsync();
    await salvataggio;
  }

  private Task CambiaOrdinamentoAsync(AgendaOrdinamento colonna, MouseEventArgs args)
  {
    if (salvataggioSelezione) return Task.CompletedTask;
    ordinamento.Change(colonna, args.ShiftKey, args.CtrlKey || args.MetaKey);
    return ApplicaVistaAsync();
  }

  private Task CambiaOrdinamentoMobileAsync(ChangeEventArgs args)
  {
    if (salvataggioSelezione) return Task.CompletedTask;

    ordinamento.Restore(args.Value?.ToString());
    return ApplicaVistaAsync();
  }

  /// <summary>
  /// A missing key, failed interop or malformed JSON leaves the current defaults.
  /// </summary>
  private async Task RipristinaPreferenzeAsync()
  {
    try
    {
      var valore = await Js.InvokeAsync<string?>("localStorage.getItem", chiavePreferenze);
      var preferenze = valore is null ? null : JsonSerializer.Deserialize<AgendaRicercaRequest>(valore);
      if (preferenze is null) return;
      ricerca = preferenze.Cerca ?? string.Empty;
      posizioniOid = preferenze.LeggiPosizioni();
      responsabiliOid = preferenze.LeggiResponsabili();
      stati = preferenze.LeggiStati();
      // An unknown enum value or an inverted saved interval falls back to Tutti. The dates are
      // still restored.
      termine = Enum.IsDefined(preferenze.Termine) && !preferenze.IntervalloTermineInvertito()
        ? preferenze.Termine
        : AgendaFiltroTermine.Tutti;
      termineDa = preferenze.TermineDa;
      termineA = preferenze.TermineA;
      mostraAttive = preferenze.Attive;
      mostraArchiviate = preferenze.Archiviate;
      ordinamento.Restore(preferenze.Ordinamento);
    }
    catch (JSException) { }
    catch (JsonException) { }
  }

  private async Task SalvaPreferenzeAsync()
  {
    if (chiavePreferenze is null) return;
    try
    {
      // The selected-only view is never saved, so a restored session always starts on the full
      // list.
      var preferenze = PreparaRichiesta() with { SoloSelezionate = false };
      await Js.InvokeVoidAsync("localStorage.setItem", chiavePreferenze, JsonSerializer.Serialize(preferenze));
    }
    catch (JSException) { }
  }

  /// <summary>
  /// Archived takes precedence over overdue. Overdue means the deadline still needs following and
  /// falls before the reference date.
  /// </summary>
  private static string ClasseRiga(ScadenzaAgendaDto scadenza, DateOnly data) => scadenza switch
  {
    { Archiviata: true } => "inactive-row",
    _ when AgendaColori.TermineDaSeguire(scadenza) && scadenza.TermineReale < data => "overdue-row",
    _ => ""
  };
  private void ColoriSalvati(AgendaColori salvati) { colori = salvati; ChiudiColori(); }
  /// <summary>
  /// The flag is consumed by the next OnAfterRenderAsync, once the button is rendered again.
  /// </summary>
  private void ChiudiColori() { coloriAperti = false; ripristinaFocusColori = true; }
  /// <summary>
  /// A null scadenzaAperta opens the editor for a new deadline.
  /// </summary>
  private void NuovaScadenza() { scadenzaAperta = null; editorAperto = true; }
  private void ApriScadenza(ScadenzaAgendaDto item) { scadenzaAperta = item; editorAperto = true; }
  private void ApriDaTastiera(ScadenzaAgendaDto item, KeyboardEventArgs args) { if (args.Key == "Enter") ApriScadenza(item); }
  /// <summary>
  /// After a save the grid reloads from the start.
  /// </summary>
  private async Task ScadenzaSalvataAsync() { editorAperto = false; await RicaricaAsync(); }
  private void AnnullaAttesaRicerca() { attesaRicerca?.Cancel(); attesaRicerca?.Dispose(); attesaRicerca = null; }
  /// <summary>
  /// rilasciato stops pending awaits from updating state. The debounce is cancelled so it cannot
  /// reload after disposal.
  /// </summary>
  public void Dispose() { rilasciato = true; AnnullaAttesaRicerca(); }
}
