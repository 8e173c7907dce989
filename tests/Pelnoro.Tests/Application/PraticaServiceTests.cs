/*
 * Unit tests for PraticaService.Calculate and GetNextDeadline that need no database. Every date is
 * built in 2030 through D, so the weekdays that decide calendar shifts are fixed. The tests check
 * the computed terms, the phase, the collected validation errors, and how the next deadline and
 * its status follow the reference date.
 */
using Pelnoro.Application.Pratiche;
using Pelnoro.Shared.Pratiche;

namespace Pelnoro.Tests.Application;

public sealed class PraticaServiceTests
{
    private readonly PraticaService service = new();
    private static DateOnly D(int mese, int giorno) => new(2030, mese, giorno);

    [Fact]
    public void Third_party_seizure_computes_the_terms_and_the_phase()
    {
        var risultato = service.Calculate(new SalvaPraticaRequest
        {
            DataNotificaPrecetto = D(1, 7), DataInvioIstanza492Bis = D(1, 10), DataRestituzioneVerbale492Bis = D(1, 22),
            DataComunicazioneSceltaBeniUnep = D(1, 25), DataRestituzioneVerbalePignoramento = D(2, 20),
            DataIscrizioneRuolo = D(3, 1), DataUdienza = D(6, 10)
        });

        Assert.True(risultato.IsValid, string.Join(" ", risultato.Errors));
        Assert.Equal("ISCRITTA_A_RUOLO", risultato.PhaseCode);
        var t = risultato.Timeline;
        // The payment term is notification plus 10 days (Jan 7 to Jan 17), and lapse is plus 90
        // days (Apr 7). The 492-bis instance ran from Jan 10 to Jan 22, a 12-day suspension, which
        // extends the lapse to Apr 19.
        Assert.Equal((D(1, 17), D(4, 7), D(4, 19), 12), (t.TerminePagamentoPrecetto!.Value, t.DataPerenzionePrecetto!.Value, t.DataPerenzioneProrogata!.Value, t.GiorniSospensionePrecetto492Bis!.Value));
        // The choice term is the 492-bis return plus 10 (Feb 1). Art. 497 is the UNEP choice date
        // plus 45 (Mar 11), and the roll-entry term is the report return plus 30 (Mar 22).
        Assert.Equal((D(2, 1), D(3, 11), D(3, 22)), (t.TermineComunicazioneSceltaBeni!.Value, t.TermineArt497Cpc!.Value, t.TermineIscrizioneRuolo!.Value));
        // 30 days before the hearing is a Saturday, moved back to Friday; 10 days before is a Friday.
        Assert.Equal((D(5, 10), D(5, 31)), (t.TermineNotificaAvvisoDecreto!.Value, t.TermineDepositoAvvisoDecreto!.Value));
        // May 3 is 7 days before the May 10 term, so that term is IMMINENTE.
        Assert.Equal(new PraticaDeadline(D(5, 10), "Notifica avviso-decreto", "IMMINENTE"), service.GetNextDeadline(t, D(5, 3)));
    }

    [Fact]
    public void Movable_seizure_has_its_own_terms_and_refuses_third_party_data()
    {
        var risultato = service.Calculate(new SalvaPraticaRequest
        {
            TipoProcedura = "PIGNORAMENTO_MOBILIARE", DataNotificaPrecetto = D(1, 7), DataInvioIstanzaPignoramentoMobiliare = D(1, 20),
            DataRestituzioneVerbalePignoramento = D(2, 1), DataIscrizioneRuolo = D(2, 20), DichiarazioniTerzi = "Banca X"
        });

        // The errors come back in this exact order: the third-party field filled in a mobiliare
        // pratica, then roll entry on Feb 20 after the 15-day term from the Feb 1 return (Feb 16).
        Assert.Equal(
            ["La pratica mobiliare contiene dati riservati al pignoramento presso terzi.", "La data di iscrizione a ruolo supera il relativo termine di 15 giorni."],
            risultato.Errors);
        // Validation errors do not prevent the phase from being computed.
        Assert.Equal("ISCRITTA_A_RUOLO", risultato.PhaseCode);
        // For mobiliare, art. 497 runs 45 days from the Jan 20 instance (Mar 6).
        Assert.Equal((D(3, 6), D(2, 16)), (risultato.Timeline.TermineArt497Cpc!.Value, risultato.Timeline.TermineIscrizioneRuolo!.Value));
        var istanza = service.Calculate(new SalvaPraticaRequest { TipoProcedura = "PIGNORAMENTO_MOBILIARE", DataNotificaPrecetto = D(1, 7), DataInvioIstanzaPignoramentoMobiliare = D(1, 20) });
        Assert.Equal("ISTANZA_PIGNORAMENTO_MOBILIARE_INVIATA", istanza.PhaseCode);
        // On Mar 7, one day past the Mar 6 term, the status is SCADUTA.
        Assert.Equal(new PraticaDeadline(D(3, 6), "ex art.497 CPC", "SCADUTA"), service.GetNextDeadline(istanza.Timeline, D(3, 7)));
    }

    [Fact]
    public void Date_errors_are_collected()
    {
        var errori = service.Calculate(new SalvaPraticaRequest
        {
            DataInvioIstanza492Bis = D(1, 10), DataComunicazioneSceltaBeniUnep = D(1, 25), DataInvioAttoPignoramentoUnep = D(1, 26),
            DataInvioIstanzaPignoramentoMobiliare = D(1, 1), DataRestituzioneVerbalePignoramento = D(3, 1), DataIscrizioneRuolo = D(2, 1)
        }).Errors;

        // A request with several faults reports all of them, not just the first.
        Assert.Contains("L'istanza di pignoramento mobiliare non è prevista per il pignoramento presso terzi.", errori);
        Assert.Contains(errori, e => e.StartsWith("Le alternative"));
        Assert.Contains("La data di invio dell'istanza 492-bis richiede la notifica del precetto.", errori);
        Assert.Contains("La data di iscrizione a ruolo non può precedere la data di restituzione del verbale di pignoramento.", errori);
    }

    [Fact]
    public void Next_deadline_follows_the_furthest_step_and_the_calendar()
    {
        var precetto = service.Calculate(new SalvaPraticaRequest { DataNotificaPrecetto = D(1, 7) }).Timeline;

        // On the due date itself the status is OGGI; from the next day the following term, the Apr
        // 7 lapse, becomes the next deadline.
        Assert.Equal(new PraticaDeadline(D(1, 17), "Termine pagamento precetto", "OGGI"), service.GetNextDeadline(precetto, D(1, 17)));
        Assert.Equal(new PraticaDeadline(D(4, 7), "Perenzione del precetto", "REGOLARE"), service.GetNextDeadline(precetto, D(1, 18)));
        // Mar 31 is 7 days before Apr 7 and counts as IMMINENTE; Mar 30 is 8 days before and
        // counts as REGOLARE.
        Assert.Equal("IMMINENTE", service.GetNextDeadline(precetto, D(3, 31)).Status);
        Assert.Equal("REGOLARE", service.GetNextDeadline(precetto, D(3, 30)).Status);
        // A concluded procedure has no next deadline, and neither does a request with no dates.
        Assert.Equal(PraticaDeadline.None, service.GetNextDeadline(precetto with { ProceduraDefinita = true }, D(1, 8)));
        Assert.Equal(PraticaDeadline.None, service.GetNextDeadline(service.Calculate(new SalvaPraticaRequest()).Timeline, D(1, 8)));
    }
}
