/*
 * Checks the dates of an enforcement file, then derives its legal terms, its phase code and the
 * next deadline. Calculate branches on TipoProcedura. The mobiliare value goes to
 * CalculateMobiliare, and every other value, null included, takes the presso-terzi path. Both
 * paths collect messages with RequirePrevious, which checks that the prior step is present, and
 * ValidateOrder, which checks chronology. They add calendar days to get terms and build a
 * PraticaTimeline, which DeterminePhaseCode maps to a phase. GetNextDeadline reads only such a
 * timeline and grades the deadline of the first unfinished step against a reference day.
 */
using Pelnoro.Shared.Pratiche;

namespace Pelnoro.Application.Pratiche;

/// <summary>
/// Recomputes the procedural timeline and phase from the submitted dates.
/// </summary>
public sealed class PraticaService
{
    /// <summary>
    /// A deadline 1 to 7 days ahead is graded IMMINENTE, and 8 or more days ahead is REGOLARE.
    /// </summary>
    private const int GiorniImminenza = 7;

    /// <summary>
    /// Never throws for bad dates. Every problem becomes a message in Errors, and the timeline and
    /// phase are built anyway.
    /// </summary>
    public PraticaCalculationResult Calculate(SalvaPraticaRequest request)
    {
        // Exact, case-sensitive string match. Any other value, including null or a different
        // casing, is handled as a presso-terzi procedure.
        if (request.TipoProcedura == "PIGNORAMENTO_MOBILIARE")
        {
            return CalculateMobiliare(request);
        }

        // Problems are collected, not thrown. The timeline and phase are still built from whatever
        // dates are present, so callers must check Errors.
        var errors = new List<string>();

        // A mobiliare-only date is reported here, and the timeline later forces it to null
        // whatever the request held.
        if (request.DataInvioIstanzaPignoramentoMobiliare is not null)
        {
            errors.Add("L'istanza di pignoramento mobiliare non è prevista per il pignoramento presso terzi.");
        }

        if (request.DataComunicazioneSceltaBeniUnep is not null
            && request.DataInvioAttoPignoramentoUnep is not null)
        {
            errors.Add("Le alternative “comunicazione della scelta dei beni” e “invio dell'atto di pignoramento” sono mutuamente esclusive.");
        }

        // RequirePrevious only checks that the earlier date exists. The matching ValidateOrder
        // calls further down check that the dates are in order.
        RequirePrevious(
            request.DataInvioIstanza492Bis,
            "La data di invio dell'istanza 492-bis",
            request.DataNotificaPrecetto,
            "la notifica del precetto",
            errors);

        RequirePrevious(
            request.DataRestituzioneVerbale492Bis,
            "La restituzione del verbale 492-bis",
            request.DataInvioIstanza492Bis,
            "l'invio dell'istanza 492-bis",
            errors);

        // When both alternatives are set, which is already reported above, the communication of
        // the chosen goods wins over the act sent to UNEP.
        var dataPignoramento = request.DataComunicazioneSceltaBeniUnep
                               ?? request.DataInvioAttoPignoramentoUnep;

        // For example, a transmission on day 0 gives day 45. This value is stored as
        // TermineArt497Cpc and stays null until a transmission date exists.
        var scadenzaBeniVigenteDal2026 = dataPignoramento?.AddDays(45);

        RequirePrevious(
            dataPignoramento,
            "La trasmissione del pignoramento all'UNEP",
            request.DataNotificaPrecetto,
            "la notifica del precetto",
            errors);

        // Once a 492-bis request has been sent, transmission to UNEP also needs the 492-bis report
        // to be returned. Without a request this extra rule is skipped.
        if (request.DataInvioIstanza492Bis is not null && dataPignoramento is not null)
        {
            RequirePrevious(
                dataPignoramento,
                "La trasmissione del pignoramento all'UNEP",
                request.DataRestituzioneVerbale492Bis,
                "la restituzione del verbale 492-bis",
                errors);
        }

        RequirePrevious(
            request.DataRestituzioneVerbalePignoramento,
            "La restituzione del verbale di pignoramento",
            dataPignoramento,
            "la trasmissione del pignoramento all'UNEP",
            errors);

        RequirePrevious(
            request.DataIscrizioneRuolo,
            "L'iscrizione a ruolo",
            request.DataRestituzioneVerbalePignoramento,
            "la restituzione del verbale di pignoramento",
            errors);

        RequirePrevious(
            request.DataUdienza,
            "La data dell'udienza",
            request.DataIscrizioneRuolo,
            "l'iscrizione a ruolo",
            errors);

        RequirePrevious(
            request.DataNotificaAvvisoDecretoUdienza,
            "La notifica dell'avviso o del decreto",
            request.DataUdienza,
            "la data dell'udienza",
            errors);

        RequirePrevious(
            request.DataDepositoAvvisoDecretoNotificato,
            "Il deposito dell'avviso o del decreto notificato",
            request.DataNotificaAvvisoDecretoUdienza,
            "la notifica dell'avviso o del decreto",
            errors);

        ValidateOrder(
            request.DataNotificaPrecetto,
            "notifica del precetto",
            request.DataInvioIstanza492Bis,
            "invio dell'istanza 492-bis",
            errors);

        ValidateOrder(
            request.DataInvioIstanza492Bis,
            "invio dell'istanza 492-bis",
            request.DataRestituzioneVerbale492Bis,
            "restituzione del verbale 492-bis",
            errors);

        ValidateOrder(
            request.DataNotificaPrecetto,
            "notifica del precetto",
            dataPignoramento,
            "trasmissione del pignoramento all'UNEP",
            errors);

        ValidateOrder(
            request.DataRestituzioneVerbale492Bis,
            "restituzione del verbale 492-bis",
            dataPignoramento,
            "trasmissione del pignoramento all'UNEP",
            errors);

        ValidateOrder(
            dataPignoramento,
            "trasmissione del pignoramento all'UNEP",
            request.DataRestituzioneVerbalePignoramento,
            "restituzione del verbale di pignoramento",
            errors);

        ValidateOrder(
            request.DataRestituzioneVerbalePignoramento,
            "restituzione del verbale di pignoramento",
            request.DataIscrizioneRuolo,
            "iscrizione a ruolo",
            errors);

        ValidateOrder(
            request.DataIscrizioneRuolo,
            "iscrizione a ruolo",
            request.DataUdienza,
            "udienza",
            errors);

        // Written out by hand rather than through ValidateOrder. Equal dates pass, and
        // notification after the hearing is rejected.
        if (request.DataNotificaAvvisoDecretoUdienza is not null
            && request.DataUdienza is not null
            && request.DataNotificaAvvisoDecretoUdienza.Value > request.DataUdienza.Value)
        {
            errors.Add("La data di notifica dell'avviso o del decreto non può essere successiva alla data di udienza.");
        }

        ValidateOrder(
            request.DataNotificaAvvisoDecretoUdienza,
            "notifica dell'avviso o del decreto",
            request.DataDepositoAvvisoDecretoNotificato,
            "deposito dell'avviso o del decreto notificato",
            errors);

        // Both terms count calendar days from notification of the precetto. With notification on
        // day 0, payment is due on day 10 and the precetto lapses on day 90.
        var terminePagamento = request.DataNotificaPrecetto?.AddDays(10);
        var perenzionePrecetto = request.DataNotificaPrecetto?.AddDays(90);

        int? differenzaGiorni492Bis = null;
        DateOnly? termineVisto492 = null;
        DateOnly? perenzioneProrogata = null;

        // The suspension and the extended lapse are computed only when both 492-bis dates are
        // present. Otherwise all three values stay null.
        if (request.DataInvioIstanza492Bis is not null
            && request.DataRestituzioneVerbale492Bis is not null)
        {
            // For example, sent on day 20 and returned on day 32 gives 12 days. The goods-choice
            // term is then day 42, and the lapse moves from day 90 to day 102.
            differenzaGiorni492Bis = request.DataRestituzioneVerbale492Bis.Value.DayNumber
                                     - request.DataInvioIstanza492Bis.Value.DayNumber;

            termineVisto492 = request.DataRestituzioneVerbale492Bis.Value.AddDays(10);
            perenzioneProrogata = perenzionePrecetto?.AddDays(differenzaGiorni492Bis.Value);
        }

        // Checked only when the 492-bis term exists. Without the returned report, a late goods
        // choice is not flagged.
        if (request.DataComunicazioneSceltaBeniUnep is not null
            && termineVisto492 is not null
            && request.DataComunicazioneSceltaBeniUnep.Value > termineVisto492.Value)
        {
            errors.Add("La comunicazione della scelta dei beni all'UNEP supera il relativo termine di 10 giorni.");
        }

        // Thirty calendar days from the returned report, where the mobiliare path uses 15. A
        // registration on the last day, for example report on day 0 and registration on day 30,
        // passes.
        var termineIscrizioneRuolo = request.DataRestituzioneVerbalePignoramento?.AddDays(30);

        if (request.DataIscrizioneRuolo is not null
            && termineIscrizioneRuolo is not null
            && request.DataIscrizioneRuolo.Value > termineIscrizioneRuolo.Value)
        {
            errors.Add("La data di iscrizione a ruolo supera il relativo termine di 30 giorni.");
        }

        // Both hearing terms count back from the hearing and then avoid weekends. For a Monday
        // hearing, 30 days back is a Saturday, moved to Friday. Ten days back is a Friday and
        // stays.
        var scadenzaNotificaUdienza = request.DataUdienza is null
            ? (DateOnly?)null
            : SubtractCalendarDaysAndMoveToFriday(request.DataUdienza.Value, 30);

        var scadenzaDepositoUdienza = request.DataUdienza is null
            ? (DateOnly?)null
            : SubtractCalendarDaysAndMoveToFriday(request.DataUdienza.Value, 10);

        // Only the filing is compared with its term. Equal to the term passes, one day later is an
        // error.
        if (request.DataDepositoAvvisoDecretoNotificato is not null
            && scadenzaDepositoUdienza is not null
            && request.DataDepositoAvvisoDecretoNotificato.Value > scadenzaDepositoUdienza.Value)
        {
            errors.Add("Il deposito dell'avviso-decreto notificato supera il termine di 10 giorni prima dell'udienza.");
        }

        // Echoes the request dates alongside the derived terms. The mobiliare request date is
        // always null on this path.
        var timeline = new PraticaTimeline(
            DataNotificaPrecetto: request.DataNotificaPrecetto,
            TerminePagamentoPrecetto: terminePagamento,
            DataPerenzionePrecetto: perenzionePrecetto,

            DataInvioIstanza492Bis: request.DataInvioIstanza492Bis,
            DataRestituzioneVerbale492Bis: request.DataRestituzioneVerbale492Bis,
            GiorniSospensionePrecetto492Bis: differenzaGiorni492Bis,
            TermineComunicazioneSceltaBeni: termineVisto492,
            DataPerenzioneProrogata: perenzioneProrogata,

            DataComunicazioneSceltaBeniUnep: request.DataComunicazioneSceltaBeniUnep,
            DataInvioAttoPignoramentoUnep: request.DataInvioAttoPignoramentoUnep,

            DataRestituzioneVerbalePignoramento: request.DataRestituzioneVerbalePignoramento,
            TermineArt497Cpc: scadenzaBeniVigenteDal2026,

            DataIscrizioneRuolo: request.DataIscrizioneRuolo,
            TermineIscrizioneRuolo: termineIscrizioneRuolo,

            DataUdienza: request.DataUdienza,
            TermineNotificaAvvisoDecreto: scadenzaNotificaUdienza,

            DataNotificaAvvisoDecretoUdienza: request.DataNotificaAvvisoDecretoUdienza,
            DataDepositoAvvisoDecretoNotificato: request.DataDepositoAvvisoDecretoNotificato,
            TermineDepositoAvvisoDecreto: scadenzaDepositoUdienza,

            ProceduraDefinita: request.ProceduraDefinita,
            TipoProcedura: request.TipoProcedura,
            DataInvioIstanzaPignoramentoMobiliare: null);

        // Errors is handed over as the live list. The phase is computed from the timeline even
        // when errors were found.
        return new PraticaCalculationResult(
            Errors: errors,
            PhaseCode: DeterminePhaseCode(timeline),
            Timeline: timeline);
    }

    /// <summary>
    /// Applies the shorter mobiliare chain: precetto, request, returned report, registration,
    /// hearing. It also refuses any presso-terzi data.
    /// </summary>
    private static PraticaCalculationResult CalculateMobiliare(SalvaPraticaRequest request)
    {
        var errors = new List<string>();

        // A single message covers every presso-terzi field present. A DichiarazioniTerzi made only
        // of whitespace counts as absent.
        if (request.DataInvioIstanza492Bis is not null
            || request.DataRestituzioneVerbale492Bis is not null
            || request.DataComunicazioneSceltaBeniUnep is not null
            || request.DataInvioAttoPignoramentoUnep is not null
            || request.DataNotificaAvvisoDecretoUdienza is not null
            || request.DataDepositoAvvisoDecretoNotificato is not null
            || !string.IsNullOrWhiteSpace(request.DichiarazioniTerzi))
        {
            errors.Add("La pratica mobiliare contiene dati riservati al pignoramento presso terzi.");
        }

        RequirePrevious(
            request.DataInvioIstanzaPignoramentoMobiliare,
            "L'invio dell'istanza di pignoramento mobiliare",
            request.DataNotificaPrecetto,
            "la notifica del precetto",
            errors);

        RequirePrevious(
            request.DataRestituzioneVerbalePignoramento,
            "La restituzione del verbale di pignoramento",
            request.DataInvioIstanzaPignoramentoMobiliare,
            "l'invio dell'istanza di pignoramento mobiliare",
            errors);

        RequirePrevious(
            request.DataIscrizioneRuolo,
            "L'iscrizione a ruolo",
            request.DataRestituzioneVerbalePignoramento,
            "la restituzione del verbale di pignoramento",
            errors);

        RequirePrevious(
            request.DataUdienza,
            "La data dell'udienza",
            request.DataIscrizioneRuolo,
            "l'iscrizione a ruolo",
            errors);

        ValidateOrder(
            request.DataNotificaPrecetto,
            "notifica del precetto",
            request.DataInvioIstanzaPignoramentoMobiliare,
            "invio dell'istanza di pignoramento mobiliare",
            errors);

        ValidateOrder(
            request.DataInvioIstanzaPignoramentoMobiliare,
            "invio dell'istanza di pignoramento mobiliare",
            request.DataRestituzioneVerbalePignoramento,
            "restituzione del verbale di pignoramento",
            errors);

        ValidateOrder(
            request.DataRestituzioneVerbalePignoramento,
            "restituzione del verbale di pignoramento",
            request.DataIscrizioneRuolo,
            "iscrizione a ruolo",
            errors);

        ValidateOrder(
            request.DataIscrizioneRuolo,
            "iscrizione a ruolo",
            request.DataUdienza,
            "udienza",
            errors);

        // Fifteen calendar days here against thirty on the presso-terzi path. For example, report
        // on day 0 allows registration up to day 15, and day 16 is an error.
        var scadenzaIscrizioneRuolo = request.DataRestituzioneVerbalePignoramento?.AddDays(15);
        if (request.DataIscrizioneRuolo is not null
            && scadenzaIscrizioneRuolo is not null
            && request.DataIscrizioneRuolo.Value > scadenzaIscrizioneRuolo.Value)
        {
            errors.Add("La data di iscrizione a ruolo supera il relativo termine di 15 giorni.");
        }

        var terminePagamento = request.DataNotificaPrecetto?.AddDays(10);
        var perenzionePrecetto = request.DataNotificaPrecetto?.AddDays(90);
        // Forty-five days from the mobiliare request. It fills the same TermineArt497Cpc slot that
        // the other path fills from the UNEP transmission, so GetNextDeadline can read one field
        // for both.
        var scadenzaIstanzaPignoramento = request.DataInvioIstanzaPignoramentoMobiliare?.AddDays(45);

        // Presso-terzi fields are set to null even when the request carried them. They are
        // reported above but never reach the timeline.
        var timeline = new PraticaTimeline(
            DataNotificaPrecetto: request.DataNotificaPrecetto,
            TerminePagamentoPrecetto: terminePagamento,
            DataPerenzionePrecetto: perenzionePrecetto,
            DataInvioIstanza492Bis: null,
            DataRestituzioneVerbale492Bis: null,
            GiorniSospensionePrecetto492Bis: null,
            TermineComunicazioneSceltaBeni: null,
            DataPerenzioneProrogata: null,
            DataComunicazioneSceltaBeniUnep: null,
            DataInvioAttoPignoramentoUnep: null,
            DataRestituzioneVerbalePignoramento: request.DataRestituzioneVerbalePignoramento,
            TermineArt497Cpc: scadenzaIstanzaPignoramento,
            DataIscrizioneRuolo: request.DataIscrizioneRuolo,
            TermineIscrizioneRuolo: scadenzaIscrizioneRuolo,
            DataUdienza: request.DataUdienza,
            TermineNotificaAvvisoDecreto: null,
            DataNotificaAvvisoDecretoUdienza: null,
            DataDepositoAvvisoDecretoNotificato: null,
            TermineDepositoAvvisoDecreto: null,
            ProceduraDefinita: request.ProceduraDefinita,
            TipoProcedura: request.TipoProcedura,
            DataInvioIstanzaPignoramentoMobiliare: request.DataInvioIstanzaPignoramentoMobiliare);

        return new PraticaCalculationResult(
            Errors: errors,
            PhaseCode: DeterminePhaseCode(timeline),
            Timeline: timeline);
    }

    /// <summary>
    /// Returns None for a closed procedure or one without a precetto notification. Otherwise it
    /// picks one deadline from the first step in the chain that has no date yet. Omitting today
    /// uses the local machine date.
    /// </summary>
    public PraticaDeadline GetNextDeadline(
        PraticaTimeline timeline,
        DateOnly? today = null)
    {
        if (timeline.ProceduraDefinita || timeline.DataNotificaPrecetto is null)
        {
            return PraticaDeadline.None;
        }

        DateOnly? candidateDate = null;
        string? candidateLabel = null;

        var referenceDate = today ?? DateOnly.FromDateTime(DateTime.Today);

        // The step that starts the pignoramento depends on the type. It is the mobiliare request,
        // or the goods choice or else the act sent to UNEP.
        var dataTrasmissionePignoramento = timeline.TipoProcedura == "PIGNORAMENTO_MOBILIARE"
            ? timeline.DataInvioIstanzaPignoramentoMobiliare
            : timeline.DataComunicazioneSceltaBeniUnep
              ?? timeline.DataInvioAttoPignoramentoUnep;

        // Before transmission, three deadlines compete. The payment term applies while it has not
        // passed and no 492-bis was sent. Then comes the goods-choice term if it was computed, and
        // finally the lapse, extended when available.
        if (dataTrasmissionePignoramento is null)
        {
            if (timeline.TerminePagamentoPrecetto is not null
                && referenceDate <= timeline.TerminePagamentoPrecetto.Value
                && timeline.DataInvioIstanza492Bis is null)
            {
                candidateDate = timeline.TerminePagamentoPrecetto;
                candidateLabel = "Termine pagamento precetto";
            }
            else if (timeline.TermineComunicazioneSceltaBeni is not null)
            {
                candidateDate = timeline.TermineComunicazioneSceltaBeni;
                candidateLabel = "Termine comunicazione scelta beni";
            }
            else
            {
                candidateDate = timeline.DataPerenzioneProrogata ?? timeline.DataPerenzionePrecetto;
                candidateLabel = "Perenzione del precetto";
            }
        }
        else if (timeline.DataRestituzioneVerbalePignoramento is null)
        {
            candidateDate = timeline.TermineArt497Cpc;
            candidateLabel = "ex art.497 CPC";
        }
        else if (timeline.DataRestituzioneVerbalePignoramento is not null
                 && timeline.DataIscrizioneRuolo is null)
        {
            candidateDate = timeline.TermineIscrizioneRuolo;
            candidateLabel = "Termine iscrizione a ruolo";
        }
        else if (timeline.DataIscrizioneRuolo is not null)
        {
            if (timeline.TipoProcedura == "PIGNORAMENTO_MOBILIARE")
            {
                candidateDate = timeline.DataUdienza;
                candidateLabel = "Udienza";
            }
            else if (timeline.DataNotificaAvvisoDecretoUdienza is null)
            {
                candidateDate = timeline.TermineNotificaAvvisoDecreto;
                candidateLabel = "Notifica avviso-decreto";
            }
            else if (timeline.DataDepositoAvvisoDecretoNotificato is null)
            {
                candidateDate = timeline.TermineDepositoAvvisoDecreto;
                candidateLabel = "Deposito avviso-decreto";
            }
            else
            {
                candidateDate = timeline.DataUdienza;
                candidateLabel = "Udienza";
            }
        }

        // A chosen step whose term could not be derived, such as a null hearing date, yields None
        // rather than a dateless deadline.
        if (candidateDate is null)
        {
            return PraticaDeadline.None;
        }

        return new PraticaDeadline(
            Date: candidateDate,
            Description: candidateLabel,
            Status: GetDeadlineStatus(candidateDate.Value, referenceDate));
    }

    /// <summary>
    /// Checks steps from latest to earliest, so the latest date present decides the phase even if
    /// earlier dates are missing. A closed procedure overrides everything.
    /// </summary>
    private static string DeterminePhaseCode(PraticaTimeline timeline)
    {
        if (timeline.ProceduraDefinita)
        {
            return "PROCEDURA_DEFINITA";
        }

        if (timeline.TipoProcedura == "PIGNORAMENTO_MOBILIARE")
        {
            if (timeline.DataUdienza is not null)
            {
                return "UDIENZA";
            }

            if (timeline.DataIscrizioneRuolo is not null)
            {
                return "ISCRITTA_A_RUOLO";
            }

            if (timeline.DataRestituzioneVerbalePignoramento is not null)
            {
                return "PIGNORAMENTO_RESTITUITO_UNEP";
            }

            if (timeline.DataInvioIstanzaPignoramentoMobiliare is not null)
            {
                return "ISTANZA_PIGNORAMENTO_MOBILIARE_INVIATA";
            }

            return timeline.DataNotificaPrecetto is null ? "DA_AVVIARE" : "PRECETTO_NOTIFICATO";
        }

        // On the presso-terzi path, UDIENZA depends on the filed notice or decree, not on
        // DataUdienza. A timeline with only a hearing date falls through to ISCRITTA_A_RUOLO or
        // earlier.
        if (timeline.DataDepositoAvvisoDecretoNotificato is not null)
        {
            return "UDIENZA";
        }

        if (timeline.DataNotificaAvvisoDecretoUdienza is not null)
        {
            return "AVVISO_DECRETO_NOTIFICATO";
        }

        if (timeline.DataIscrizioneRuolo is not null)
        {
            return "ISCRITTA_A_RUOLO";
        }

        if (timeline.DataRestituzioneVerbalePignoramento is not null)
        {
            return "PIGNORAMENTO_RESTITUITO_UNEP";
        }

        if (timeline.DataComunicazioneSceltaBeniUnep is not null
            || timeline.DataInvioAttoPignoramentoUnep is not null)
        {
            return "PIGNORAMENTO_TRASMESSO_UNEP";
        }

        if (timeline.DataRestituzioneVerbale492Bis is not null)
        {
            return "VERBALE_492BIS_RESTITUITO";
        }

        if (timeline.DataInvioIstanza492Bis is not null)
        {
            return "ISTANZA_492BIS_INVIATA";
        }

        return timeline.DataNotificaPrecetto is null ? "DA_AVVIARE" : "PRECETTO_NOTIFICATO";
    }

    /// <summary>
    /// Both arguments are compared with no time component. For example, today plus 7 days gives
    /// IMMINENTE, and plus 8 gives REGOLARE.
    /// </summary>
    private static string GetDeadlineStatus(DateOnly date, DateOnly today)
    {
        if (date < today)
        {
            return "SCADUTA";
        }

        if (date == today)
        {
            return "OGGI";
        }

        var distance = date.DayNumber - today.DayNumber;

        return distance <= GiorniImminenza
            ? "IMMINENTE"
            : "REGOLARE";
    }

    /// <summary>
    /// Counts calendar days back, then moves a weekend result back to the preceding Friday. For
    /// example, Tuesday minus 10 days is a Saturday, which becomes the Friday before.
    /// </summary>
    public static DateOnly SubtractCalendarDaysAndMoveToFriday(DateOnly date, int days)
    {
        var sottratta = date.AddDays(-days);

        return sottratta.DayOfWeek switch
        {
            DayOfWeek.Sunday => sottratta.AddDays(-2),
            DayOfWeek.Saturday => sottratta.AddDays(-1),
            _ => sottratta
        };
    }

    /// <summary>
    /// Adds a message only when current is set and previous is missing. Order and the opposite case
    /// are not checked.
    /// </summary>
    private static void RequirePrevious(
        DateOnly? current,
        string currentDescription,
        DateOnly? previous,
        string previousDescription,
        ICollection<string> errors)
    {
        if (current is not null && previous is null)
        {
            errors.Add($"{currentDescription} richiede {previousDescription}.");
        }
    }

    /// <summary>
    /// Silent when either date is missing, so a partial file produces no order errors. Equal dates
    /// are accepted.
    /// </summary>
    private static void ValidateOrder(
        DateOnly? previous,
        string previousDescription,
        DateOnly? current,
        string currentDescription,
        ICollection<string> errors)
    {
        if (previous is null || current is null)
        {
            return;
        }

        if (current.Value < previous.Value)
        {
            errors.Add(
                $"La data di {currentDescription} non può precedere la data di {previousDescription}.");
        }
    }
}
