/*
 * Integration tests for PraticaRepository covering the pratica lifecycle, search with paging,
 * sorting, filters and per-user selection, summary counts, phase and position lookups, and Excel
 * export. xUnit builds a new instance for each test, and each instance owns a new FirebirdDatabase
 * that Dispose releases, so counts and page contents cover only the rows that test creates.
 * Requests are first passed through PraticaService.Calculate and then handed to the repository
 * together with the result. Dates are offsets from today, which keeps deadline states such as
 * IMMINENTE or SCADUTA the same on any run day.
 */
using ClosedXML.Excel;
using FirebirdSql.Data.FirebirdClient;
using Pelnoro.Application.Anagrafiche;
using Pelnoro.Application.Pratiche;
using Pelnoro.Shared.Fascicoli;
using Pelnoro.Shared.Pratiche;
using Pelnoro.Shared.Preferenze;

namespace Pelnoro.Tests.Application;

public sealed class PraticaRepositoryTests : IDisposable
{
    private const string Ppt = TipiProcedura.PignoramentoPressoTerzi;
    private const string Pm = TipiProcedura.PignoramentoMobiliare;
    /// <summary>
    /// Read once per process from the local clock. A test spanning midnight would compute
    /// expectations against a date that differs from the repository's.
    /// </summary>
    private static readonly DateOnly Oggi = DateOnly.FromDateTime(DateTime.Today);
    private readonly FirebirdDatabase database = new();
    private readonly TestConnectionFactory factory;
    /// <summary>
    /// The same service instance computes the calculation passed in and is injected into the
    /// repository.
    /// </summary>
    private readonly PraticaService service = new();
    private readonly PraticaRepository repository;

    public PraticaRepositoryTests()
    {
        factory = new TestConnectionFactory(database);
        repository = new PraticaRepository(factory, service);
    }

    public void Dispose() => database.Dispose();

    /// <summary>
    /// Builds a new-fascicolo request whose posizione, debtor and creditor are created through the
    /// real repositories. The creditor is also created with DebitoreRepository and is named
    /// "Creditore " plus the archive number; the single affido is dated today.
    /// </summary>
    private async Task<CreaFascicoloRequest> FascicoloAsync(string numero, string debitore, string posizione) => new()
    {
        NumeroArchivio = numero,
        PosizioneOid = (await new PosizioneRepository(factory).CreateAsync(posizione, 1, CancellationToken.None)).Value!.Oid,
        DebitoriOid = [(await new DebitoreRepository(factory).CreateAsync(debitore, 1, CancellationToken.None)).Value!.Oid],
        CreditoriOid = [(await new DebitoreRepository(factory).CreateAsync("Creditore " + numero, 1, CancellationToken.None)).Value!.Oid],
        Affidi = [new SalvaAffidoRequest { IdAffido = "AF-" + numero, DataAffido = Oggi }]
    };

    private async Task<PraticaDettaglioDto> CreaAsync(SalvaPraticaRequest request)
    {
        // Each creation passes the request and its freshly computed calculation, and fails the
        // test at once on any status other than Success.
        var result = await repository.CreateAsync(request, service.Calculate(request), 1, CancellationToken.None);
        Assert.Equal(PraticaWriteStatus.Success, result.Status);
        return result.Value!;
    }

    [Fact]
    public async Task A_pratica_is_created_with_a_new_fascicolo_updated_archived_and_deleted()
    {
        // The note is padded so the test can check that it is stored trimmed.
        var richiesta = new SalvaPraticaRequest { NuovoFascicolo = await FascicoloAsync("A-1", "Rossi", "Banca"), DataNotificaPrecetto = Oggi.AddDays(-3), Note = " nota " };

        var pratica = await CreaAsync(richiesta);

        Assert.Equal(("A-1", "Banca", "Rossi", "Creditore A-1"), (pratica.NumeroArchivio, pratica.Posizione, pratica.Debitori.Single().Denominazione, pratica.Creditori.Single().Denominazione));
        Assert.Equal(("PRECETTO_NOTIFICATO", 1, 1, 1, "nota"), (pratica.CodiceFase, pratica.Versione, pratica.VersionePignoramento, pratica.NumeroPraticheFascicolo, pratica.Note));
        // The precetto was notified 3 days ago, and the payment term is notification plus 10 days,
        // so it falls at today plus 7 and counts as IMMINENTE.
        Assert.Equal((Oggi.AddDays(7), "Termine pagamento precetto", "IMMINENTE"), (pratica.ProssimaScadenza, pratica.DescrizioneProssimaScadenza, pratica.StatoScadenza));
        // Sending the same new-fascicolo request a second time is refused as Duplicate.
        Assert.Equal(PraticaWriteStatus.Duplicate, (await repository.CreateAsync(richiesta, service.Calculate(richiesta), 1, CancellationToken.None)).Status);
        // A second pratica on the existing fascicolo raises the per-fascicolo count to 2; with no
        // dates it stays DA_AVVIARE.
        var mobiliare = await CreaAsync(new SalvaPraticaRequest { FascicoloOid = pratica.FascicoloOid, TipoProcedura = Pm });
        Assert.Equal((2, "DA_AVVIARE"), (mobiliare.NumeroPraticheFascicolo, mobiliare.CodiceFase));

        // Both versions are the ones returned at creation. Note is left out, so the update clears
        // it.
        var modifica = new SalvaPraticaRequest
        {
            FascicoloOid = pratica.FascicoloOid, DataNotificaPrecetto = Oggi.AddDays(-3), DataInvioAttoPignoramentoUnep = Oggi.AddDays(-1),
            Versione = 1, VersionePignoramento = 1
        };
        var aggiornata = (await repository.UpdateAsync(pratica.Oid, modifica, service.Calculate(modifica), 1, CancellationToken.None)).Value!;
        // The pignoramento act was sent yesterday, and the art. 497 term is 45 days later, so it
        // falls at today minus 1 plus 45, which is today plus 44.
        Assert.Equal(("PIGNORAMENTO_TRASMESSO_UNEP", 2, 2, Oggi.AddDays(44), (string?)null), (aggiornata.CodiceFase, aggiornata.Versione, aggiornata.VersionePignoramento, aggiornata.TermineArt497Cpc, aggiornata.Note));
        // The same request carries versions that are now stale, so it conflicts.
        Assert.Equal(PraticaWriteStatus.ConcurrencyConflict, (await repository.UpdateAsync(pratica.Oid, modifica, service.Calculate(modifica), 1, CancellationToken.None)).Status);
        Assert.Equal(PraticaWriteStatus.NotFound, (await repository.SetArchivedAsync(99999, true, 1, 1, CancellationToken.None)).Status);

        // Version 2 is current after the update; archiving raises it to 3 and stamps the archive
        // date.
        var archiviata = (await repository.SetArchivedAsync(pratica.Oid, true, 2, 1, CancellationToken.None)).Value!;
        Assert.Equal((true, 3), (archiviata.Archiviata, archiviata.Versione));
        Assert.NotNull(archiviata.DataArchiviazione);
        var eliminata = (await repository.SetDeletedAsync(pratica.Oid, true, 3, 1, CancellationToken.None)).Value!;
        // The count drops back to 1 because the deleted pratica no longer counts and only the
        // mobiliare one remains.
        Assert.Equal((true, 4, 1), (eliminata.Eliminata, eliminata.Versione, eliminata.NumeroPraticheFascicolo));
        // A deleted pratica can still be read, and GetAsync returns the same data the delete call
        // returned.
        Assert.Equivalent(eliminata, await repository.GetAsync(pratica.Oid, CancellationToken.None));
        Assert.Equal(PraticaWriteStatus.ConcurrencyConflict, (await repository.SetDeletedAsync(pratica.Oid, false, 3, 1, CancellationToken.None)).Status);
    }

    [Fact]
    public async Task Search_pages_sorts_filters_selects_and_counts_pratiche_and_ricorsi()
    {
        // Notified 200 days ago, so the precetto has lapsed and alfa is the only SCADUTA row.
        var alfa = await CreaAsync(new SalvaPraticaRequest { NuovoFascicolo = await FascicoloAsync("P-1", "Alfa", "Pos 1"), DataNotificaPrecetto = Oggi.AddDays(-200) });
        // Notified 3 days ago, so its payment term falls within 7 days.
        var beta = await CreaAsync(new SalvaPraticaRequest { NuovoFascicolo = await FascicoloAsync("P-2", "Beta", "Pos 2"), DataNotificaPrecetto = Oggi.AddDays(-3) });
        // A mobiliare pratica that is then archived, so it shows only when ARCHIVIATA is among the
        // requested states.
        var gamma = await CreaAsync(new SalvaPraticaRequest { NuovoFascicolo = await FascicoloAsync("P-3", "Gamma", "Pos 3"), TipoProcedura = Pm });
        await repository.SetArchivedAsync(gamma.Oid, true, 1, 1, CancellationToken.None);
        // The ricorso is inserted with raw SQL on beta's fascicolo, so it joins the search as a
        // third procedure type and shares beta's debtor.
        var ricorso = Ricorso(beta.FascicoloOid);
        // Selections are kept per user. The helper searches as user 1 unless a test passes
        // another, such as 9 below.
        async Task<PratichePageDto> Cerca(PraticheSearchOptions options, int utente = 1) => await repository.SearchAsync(options, utente, CancellationToken.None);

        // Sorted by debtor descending, the four rows are Gamma, Beta, the ricorso (also Beta) and
        // Alfa, so a page of 2 holds gamma and beta and reports more rows.
        var prima = await Cerca(new() { Sort = "Debtor:Descending", PageSize = 2, Stati = "ATTIVA,ARCHIVIATA" });
        Assert.Equal([(gamma.Oid, Pm), (beta.Oid, Ppt)], prima.Items.Select(i => (i.Oid, i.TipoProcedura)));
        Assert.True(prima.HasMore);
        var seconda = await Cerca(new() { Sort = "Debtor:Descending", PageSize = 2, Offset = 2, Stati = "ATTIVA,ARCHIVIATA" });
        Assert.Equal([(ricorso, TipiProcedura.RicorsoDecretoIngiuntivo), (alfa.Oid, Ppt)], seconda.Items.Select(i => (i.Oid, i.TipoProcedura)));
        Assert.False(seconda.HasMore);
        // The ricorso counts itself and beta in the per-fascicolo total of 2.
        Assert.Equal(2, seconda.Items[0].NumeroPraticheFascicolo);
        Assert.Equal([alfa.Oid], (await Cerca(new() { StatoScadenza = "SCADUTA" })).Items.Select(i => i.Oid));
        Assert.Equal([beta.Oid], (await Cerca(new() { TipoProcedura = Ppt, StatoScadenza = "ENTRO_7_GIORNI", Search = "beta" })).Items.Select(i => i.Oid));
        Assert.Equal([gamma.Oid], (await Cerca(new() { Stati = "ARCHIVIATA", PosizioniOid = [gamma.PosizioneOid] })).Items.Select(i => i.Oid));
        Assert.Equal([ricorso], (await Cerca(new() { TipoProcedura = TipiProcedura.RicorsoDecretoIngiuntivo })).Items.Select(i => i.Oid));
        // null! passes no procedure type; adding the Ppt filter lowers the first and last counts.
        Assert.Equal(new PraticheRiepilogoDto(3, 1, 1, 1), await repository.GetSummaryAsync(null!, CancellationToken.None));
        Assert.Equal(new PraticheRiepilogoDto(2, 1, 1, 0), await repository.GetSummaryAsync(Ppt, CancellationToken.None));

        Assert.True(await repository.AggiornaSelezioneAsync(new(OperazioneSelezioneGriglia.ImpostaRiga) { Oid = ricorso, TipoProcedura = TipiProcedura.RicorsoDecretoIngiuntivo, Selezionata = true }, 9, CancellationToken.None));
        // SelezionaRisultati selects every row that matches the given filters, here only alfa.
        Assert.True(await repository.AggiornaSelezioneAsync(new(OperazioneSelezioneGriglia.SelezionaRisultati) { Filtri = new() { TipoProcedura = Ppt, Search = "Alfa" } }, 9, CancellationToken.None));
        // With SoloSelezionate and an empty Stati, both rows selected by user 9 come back.
        Assert.Equal([alfa.Oid, ricorso], (await Cerca(new() { SoloSelezionate = true, Stati = "" }, 9)).Items.Select(i => i.Oid));
        Assert.True((await Cerca(new() { Search = "Alfa" }, 9)).Items.Single().Selezionata);
        Assert.True(await repository.AggiornaSelezioneAsync(new(OperazioneSelezioneGriglia.DeselezionaTutto), 9, CancellationToken.None));
        Assert.Empty((await Cerca(new() { SoloSelezionate = true }, 9)).Items);

        // Pos 3 is missing because its only pratica is mobiliare.
        Assert.Equal(["Pos 1", "Pos 2"], (await repository.GetPositionsAsync(Ppt, CancellationToken.None)).Select(p => p.Descrizione));
        // The mobiliare phase list has no 492-bis codes.
        Assert.DoesNotContain((await repository.GetPhasesAsync(Pm, CancellationToken.None)), f => f.Codice.Contains("492"));
        Assert.Equal("PROCEDURA_DEFINITA", Assert.Single(await repository.GetPhasesAsync(proceduraDefinita: true, CancellationToken.None)).Codice);
    }

    [Fact]
    public async Task Excel_export_lists_the_active_pratiche_with_a_sheet_each()
    {
        // This pratica reaches iscrizione a ruolo; the archived one below must not be exported.
        var attiva = await CreaAsync(new SalvaPraticaRequest
        {
            NuovoFascicolo = await FascicoloAsync("E/1", "Esposito", "Banca"), DataNotificaPrecetto = Oggi.AddDays(-60),
            DataInvioAttoPignoramentoUnep = Oggi.AddDays(-50), DataRestituzioneVerbalePignoramento = Oggi.AddDays(-40), DataIscrizioneRuolo = Oggi.AddDays(-30)
        });
        var archiviata = await CreaAsync(new SalvaPraticaRequest { NuovoFascicolo = await FascicoloAsync("E-2", "Ferri", "Banca 2") });
        await repository.SetArchivedAsync(archiviata.Oid, true, 1, 1, CancellationToken.None);

        var file = await new PraticheExcelExportService(repository).CreateAsync(CancellationToken.None);

        using var cartella = new XLWorkbook(new MemoryStream(file.Content));
        // Only the active pratica gets a detail sheet. It is named "E-1" for archive number "E/1",
        // since Excel sheet names cannot hold "/".
        Assert.Equal(["scadenze attive", "E-1", "menù", "Anagrafica"], cartella.Worksheets.Select(w => w.Name));
        var riepilogo = cartella.Worksheet("scadenze attive");
        // Row 1 is the header. Row 2 holds the single active pratica, and row 3 is empty because
        // the archived pratica is left out.
        Assert.Equal(("E/1", "Esposito", "Iscritta a ruolo"), (riepilogo.Cell(2, 2).GetString(), riepilogo.Cell(2, 4).GetString(), riepilogo.Cell(2, 6).GetString()));
        Assert.True(riepilogo.Cell(3, 2).IsEmpty());
        var dettaglio = cartella.Worksheet("E-1");
        // B19 holds the iscrizione date as a real date value, not text.
        Assert.Equal(attiva.DataIscrizioneRuolo!.Value.ToDateTime(TimeOnly.MinValue), dettaglio.Cell("B19").GetDateTime());
        Assert.True(dettaglio.Cell("E20").IsEmpty());
        Assert.True(cartella.DefinedNames.Contains("FasiPratiche"));
    }

    /// <summary>
    /// Inserts a bare ricorso on the given fascicolo; its OID comes from the SQ_RICORSO sequence
    /// and is read back through RETURNING.
    /// </summary>
    private int Ricorso(int fascicolo)
    {
        using var connection = database.Open();
        using var command = new FbCommand(
            "INSERT INTO RICORSO (OID, FASCICOLO_OID, CREATO_IL) VALUES (NEXT VALUE FOR SQ_RICORSO, @F, CURRENT_TIMESTAMP) RETURNING OID", connection);
        command.Parameters.AddWithValue("F", fascicolo);
        return Convert.ToInt32(command.ExecuteScalar());
    }
}
