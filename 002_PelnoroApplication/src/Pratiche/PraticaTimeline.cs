/*
 * Holds a pratica's dates, suspension day count and procedure details as one immutable record
 * whose value equality compares every member.
 */
namespace Pelnoro.Application.Pratiche;

/// <summary>
/// Every date and the day count are nullable, so a step that has no value stays null instead of
/// holding a placeholder date.
/// </summary>
public sealed record PraticaTimeline(
    DateOnly? DataNotificaPrecetto,
    DateOnly? TerminePagamentoPrecetto,
    DateOnly? DataPerenzionePrecetto,
    DateOnly? DataPerenzioneProrogata,
    DateOnly? DataInvioIstanza492Bis,
    DateOnly? DataRestituzioneVerbale492Bis,
    int? GiorniSospensionePrecetto492Bis,
    DateOnly? TermineComunicazioneSceltaBeni,
    DateOnly? DataComunicazioneSceltaBeniUnep,
    DateOnly? DataInvioAttoPignoramentoUnep,
    DateOnly? TermineArt497Cpc,
    DateOnly? DataRestituzioneVerbalePignoramento,
    DateOnly? TermineIscrizioneRuolo,
    DateOnly? DataIscrizioneRuolo,
    DateOnly? DataUdienza,
    DateOnly? TermineNotificaAvvisoDecreto,
    DateOnly? DataNotificaAvvisoDecretoUdienza,
    DateOnly? TermineDepositoAvvisoDecreto,
    DateOnly? DataDepositoAvvisoDecretoNotificato,
    bool ProceduraDefinita,
    string TipoProcedura,
    DateOnly? DataInvioIstanzaPignoramentoMobiliare);
