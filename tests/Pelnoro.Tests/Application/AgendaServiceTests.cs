/*
 * Runs AgendaService end to end on a Firebird database. xUnit builds a new instance of this class
 * for each test, so each test gets its own FirebirdDatabase, disposed in Dispose, plus a service
 * and a PosizioneRepository sharing one connection factory. Deadlines are dated as day offsets
 * from today's UTC date, so overdue and future cases hold on any run. The tests cover saving,
 * filtering, sorting and archiving with version checks, the colour settings, row selection, Excel
 * export, and a preview-then-confirm import of a spreadsheet built in memory with ClosedXML.
 */
using ClosedXML.Excel;
using Pelnoro.Application.Agenda;
using Pelnoro.Application.Anagrafiche;
using Pelnoro.Shared.Agenda;
using Pelnoro.Shared.Preferenze;

namespace Pelnoro.Tests.Application;

public sealed class AgendaServiceTests : IDisposable
{
    private readonly FirebirdDatabase database = new();
    private readonly AgendaService service;
    private readonly PosizioneRepository posizioni;
    /// <summary>
    /// Computed once per run. A negative offset in ScadenzaAsync gives a deadline the Superati
    /// filter finds, and a positive one gives a deadline the Regolari filter finds.
    /// </summary>
    private static readonly DateOnly Oggi = DateOnly.FromDateTime(DateTime.UtcNow);

    public AgendaServiceTests()
    {
        var factory = new TestConnectionFactory(database);
        service = new AgendaService(factory);
        posizioni = new PosizioneRepository(factory);
    }

    public void Dispose() => database.Dispose();

    private async Task<int> PosizioneAsync(string descrizione) =>
        (await posizioni.CreateAsync(descrizione, 1, CancellationToken.None)).Value!.Oid;

    /// <summary>
    /// Saves a new deadline whose TermineReale is giorni days from Oggi. The returned DTO carries
    /// the new Oid and Versione that later calls need.
    /// </summary>
    private Task<ScadenzaAgendaDto> ScadenzaAsync(int posizione, string oggetto, int giorni, int? responsabile = null) =>
        service.SalvaScadenzaAsync(new SalvaScadenzaAgendaRequest
        {
            PosizioneOid = posizione, Oggetto = oggetto, TermineReale = Oggi.AddDays(giorni), ResponsabileOid = responsabile
        }, 1, CancellationToken.None);

    [Fact]
    public async Task Deadlines_are_saved_searched_sorted_and_archived()
    {
        var alfa = await PosizioneAsync("Alfa");
        var beta = await PosizioneAsync("Beta");
        // A responsible record, attached to the first deadline so the search result can show its
        // name.
        var avvocato = await service.SalvaAvvocatoAsync(new SalvaAvvocatoAgendaRequest(0, 0, "Avv. Rossi", true), 1, CancellationToken.None);
        var scaduta = await ScadenzaAsync(alfa, "Deposito memoria", -10, avvocato.Oid);
        await ScadenzaAsync(beta, "Udienza", -5);
        var futura = await ScadenzaAsync(alfa, "Notifica", 30);
        // A freshly saved deadline is at version 1 and reports its responsible by name, not by
        // Oid.
        Assert.Equal(("Avv. Rossi", 1), (scaduta.Responsabile, scaduta.Versione));

        // Only the deadlines at -10 and -5 days are past their term. Sorting by Posizione
        // descending puts Beta's before Alfa's.
        var pagina = await service.CercaAsync(new AgendaRicercaRequest
        {
            Termine = AgendaFiltroTermine.Superati, Ordinamento = "Posizione:Descending"
        }, 1, CancellationToken.None);
        Assert.Equal(["Beta", "Alfa"], pagina.Scadenze.Select(s => s.Posizione));
        Assert.Equal(new AgendaRiepilogoGrigliaDto(3, 0, 2, 0), pagina.Riepilogo);
        // The option list of posizioni stays in ascending name order, even though the rows are
        // sorted descending.
        Assert.Equal(["Alfa", "Beta"], pagina.Opzioni.Posizioni.Select(p => p.Nome));
        // Regolari leaves out the two overdue deadlines, so with the responsible filter [-1] the
        // single row must be the one 30 days ahead, which has no responsible set.
        var regolari = await service.CercaAsync(new AgendaRicercaRequest { Termine = AgendaFiltroTermine.Regolari, ResponsabiliOid = [-1] }, 1, CancellationToken.None);
        Assert.Equal(futura.Oid, Assert.Single(regolari.Scadenze).Oid);

        // Archiving with the current version 1 succeeds and moves the version to 2.
        var archiviata = await service.ArchiviaAsync(new ArchiviaScadenzaAgendaRequest(futura.Oid, futura.Versione, true), 1, CancellationToken.None);
        Assert.Equal((true, 2), (archiviata.Archiviata, archiviata.Versione));
        // Sending the now stale version 1 again is refused with Conflitto set, and the archived
        // state is kept.
        var conflitto = await Assert.ThrowsAsync<AgendaException>(() =>
            service.ArchiviaAsync(new ArchiviaScadenzaAgendaRequest(futura.Oid, futura.Versione, false), 1, CancellationToken.None));
        Assert.True(conflitto.Conflitto);
        // The archived deadline drops out of the Regolari search, which now finds nothing.
        Assert.Empty((await service.CercaAsync(new AgendaRicercaRequest { Termine = AgendaFiltroTermine.Regolari }, 1, CancellationToken.None)).Scadenze);
        // The same object on the same position is refused; an inverted custom range too.
        Assert.True((await Assert.ThrowsAsync<AgendaException>(() => ScadenzaAsync(alfa, "Notifica", 3))).Conflitto);
        await Assert.ThrowsAsync<AgendaException>(() => service.CercaAsync(new AgendaRicercaRequest
        {
            Termine = AgendaFiltroTermine.Intervallo, TermineDa = Oggi, TermineA = Oggi.AddDays(-1)
        }, 1, CancellationToken.None));
    }

    [Fact]
    public async Task Colours_are_saved_and_read_back_with_the_version_check()
    {
        // Starts from the default colour set and changes the Rinviata colours, using a lowercase
        // hex value.
        var colori = AgendaColori.Predefiniti(1);
        colori.Stati[AgendaStati.Rinviata] = new("#123abc", "#FFFFFF");

        var salvati = await service.SalvaColoriAsync(colori, CancellationToken.None);

        // Saving moves the stored version to 2, and a later search returns that same version with
        // the colours.
        Assert.Equal(2, salvati.Versione);
        var letti = (await service.CercaAsync(new AgendaRicercaRequest(), 1, CancellationToken.None)).Colori;
        Assert.Equal(2, letti.Versione);
        // The background comes back as #123ABC, so hex digits are stored in upper case.
        Assert.Equal(new ColoriEtichettaAgenda("#123ABC", "#FFFFFF"), letti.Stati[AgendaStati.Rinviata]);
        // Rules are compared only by their Da and A bounds, in order.
        Assert.Equal(colori.Regole.Select(r => (r.Da, r.A)), letti.Regole.Select(r => (r.Da, r.A)));
        // colori still carries its old version, so saving it a second time is a version conflict.
        Assert.True((await Assert.ThrowsAsync<AgendaException>(() => service.SalvaColoriAsync(colori, CancellationToken.None))).Conflitto);
        // Two rules, 1 to 7 and 7 to 9, meet at 7. The service rejects the set with exactly the
        // message that invalidi.ErroreValidazione() returns.
        var invalidi = letti with { Regole = [new(1, 7, new("#000000", "#FFFFFF")), new(7, 9, new("#000000", "#FFFFFF"))] };
        var errore = await Assert.ThrowsAsync<AgendaException>(() => service.SalvaColoriAsync(invalidi, CancellationToken.None));
        Assert.Equal(invalidi.ErroreValidazione(), errore.Message);
    }

    [Fact]
    public async Task Selection_adds_one_row_the_filtered_rows_and_clears()
    {
        var alfa = await PosizioneAsync("Alfa");
        var beta = await PosizioneAsync("Beta");
        var uno = await ScadenzaAsync(alfa, "Uno", 1);
        await ScadenzaAsync(alfa, "Due", 2);
        await ScadenzaAsync(beta, "Tre", 3);
        // Returns the Oids of the selected deadlines. Every selection call and read in this test
        // passes the same int argument 5.
        async Task<int[]> Selezionate() => (await service.CercaAsync(new AgendaRicercaRequest { SoloSelezionate = true }, 5, CancellationToken.None))
            .Scadenze.Select(s => s.Oid).ToArray();

        // ImpostaRiga with an Oid selects that one row and returns true.
        Assert.True(await service.AggiornaSelezioneAsync(new(OperazioneSelezioneGriglia.ImpostaRiga) { Oid = uno.Oid, Selezionata = true }, 5, CancellationToken.None));
        Assert.Equal([uno.Oid], await Selezionate());
        // SelezionaRisultati selects every row the filter matches, here both Alfa deadlines. Uno
        // was already selected, so the total is 2, not 3.
        Assert.True(await service.AggiornaSelezioneAsync(new(OperazioneSelezioneGriglia.SelezionaRisultati) { Filtri = new AgendaRicercaRequest { PosizioniOid = [alfa] } }, 5, CancellationToken.None));
        Assert.Equal(2, (await Selezionate()).Length);
        // A plain search without SoloSelezionate still flags the selected row.
        Assert.True((await service.CercaAsync(new AgendaRicercaRequest(), 5, CancellationToken.None)).Scadenze.Single(s => s.Oid == uno.Oid).Selezionata);
        Assert.True(await service.AggiornaSelezioneAsync(new(OperazioneSelezioneGriglia.DeselezionaTutto), 5, CancellationToken.None));
        Assert.Empty(await Selezionate());
        // ImpostaRiga with no Oid set returns false instead of throwing.
        Assert.False(await service.AggiornaSelezioneAsync(new(OperazioneSelezioneGriglia.ImpostaRiga), 5, CancellationToken.None));
    }

    [Fact]
    public async Task Excel_export_holds_the_rows_and_the_dropdown_lists()
    {
        var alfa = await PosizioneAsync("Alfa");
        await ScadenzaAsync(alfa, "Deposito", 2);
        await ScadenzaAsync(alfa, "Udienza", 9);

        // Exports every deadline. Deposito at +2 days and Udienza at +9 land in that order in rows
        // 2 and 3 under the header, with Oggetto in column 4.
        var file = await service.EsportaExcelAsync(new AgendaRicercaRequest(), 1, CancellationToken.None);

        using var cartella = new XLWorkbook(new MemoryStream(file.Content));
        var foglio = cartella.Worksheet(1);
        Assert.Equal(["Deposito", "Udienza"], new[] { foglio.Cell(2, 4).GetString(), foglio.Cell(3, 4).GetString() });
        // The workbook also holds a defined name StatiAgenda and a sheet Elenchi whose cell B2 has
        // the state NonIniziata. The test name ties these to the dropdown lists.
        Assert.True(cartella.DefinedNames.Contains("StatiAgenda"));
        Assert.Equal(AgendaStati.NonIniziata, cartella.Worksheet("Elenchi").Cell(2, 2).GetString());
        Assert.StartsWith("AGENDA_", file.FileName);
    }

    [Fact]
    public async Task Kleos_import_previews_then_confirms_the_chosen_clients()
    {
        // Four rows for two clients. The row flagged for checking is sheet row 4, the third data
        // row with state Sconosciuto, because the header takes row 1.
        var file = Kleos(
            ["Cliente A", "POS-1", "Deposito atti termine reale 10/03/2031", "Non iniziata"],
            ["Cliente A", "POS-1", "Udienza 12/04/2031", "Non eseguita"],
            ["Cliente A", "POS-2", "Memoria 01/05/2031", "Sconosciuto"],
            ["Cliente B", "POS-3", "Altro 01/06/2031", "Completata"]);

        // LeggiClienti counts rows per client name: three for Cliente A and one for Cliente B.
        Assert.Equal([new AgendaClienteImportDto("Cliente A", 3), new AgendaClienteImportDto("Cliente B", 1)], service.LeggiClienti(file));
        // With no decisions given, the call only previews: nothing is imported, and the single row
        // to verify is returned.
        var anteprima = await service.ImportaAsync(new AgendaImportRequest(file, ["Cliente A"], []), true, 1, CancellationToken.None);
        Assert.False(anteprima.Importato);
        Assert.Equal(4, Assert.Single(anteprima.RigheDaVerificare).Riga);

        // The client is named in lower case and still matches, and a decision for row 4 is
        // supplied, so this call imports.
        var esito = await service.ImportaAsync(new AgendaImportRequest(file, ["cliente a"], [new AgendaDecisioneImportDto(4, true, null, null, null, null)]), true, 1, CancellationToken.None);

        Assert.True(esito.Importato);
        Assert.Equal(new AgendaRiepilogoImportDto(1, 2, 0, 0, 1), esito.Riepilogo);
        // Afterwards only two deadlines exist: the Cliente A rows with known states, dated from
        // the dd/MM/yyyy text inside Oggetto. The decided row 4 added none, and Cliente B was not
        // imported.
        var scadenze = (await service.CercaAsync(new AgendaRicercaRequest(), 1, CancellationToken.None)).Scadenze;
        Assert.Equal([(new DateOnly(2031, 3, 10), AgendaStati.NonIniziata), (new DateOnly(2031, 4, 12), AgendaStati.NonEseguita)],
            scadenze.Select(s => (s.TermineReale, s.Stato)));
        // A header without a Fascicolo column makes LeggiClienti throw, and the message names that
        // column.
        Assert.Contains("Fascicolo", Assert.Throws<AgendaException>(() => service.LeggiClienti(Kleos([["A", "Oggetto", "Completata"]], ["Cliente", "Oggetto", "Stato"]))).Message);
    }

    /// <summary>
    /// Builds an import file with the usual five header columns.
    /// </summary>
    private static byte[] Kleos(params string[][] righe) => Kleos(righe, ["Cliente", "Fascicolo", "Oggetto", "Stato", "Ultimo giorno"]);

    /// <summary>
    /// Writes the header in row 1 and each data row from row 2 on, on a single sheet named Export,
    /// then returns the saved workbook bytes.
    /// </summary>
    private static byte[] Kleos(string[][] righe, string[] header)
    {
        using var cartella = new XLWorkbook();
        var foglio = cartella.AddWorksheet("Export");
        for (var colonna = 0; colonna < header.Length; colonna++) foglio.Cell(1, colonna + 1).Value = header[colonna];
        for (var riga = 0; riga < righe.Length; riga++)
            for (var colonna = 0; colonna < righe[riga].Length; colonna++) foglio.Cell(riga + 2, colonna + 1).Value = righe[riga][colonna];
        using var stream = new MemoryStream();
        cartella.SaveAs(stream);
        return stream.ToArray();
    }
}
