/*
 * Payload for saving a pratica. It carries a FascicoloOid together with an optional NuovoFascicolo
 * creation request, the user-entered procedural dates, the notes, and the two version numbers that
 * PraticaDettaglioDto exposes. Unlike the detail DTO, it holds no derived terms or deadlines.
 */
using Pelnoro.Shared.Fascicoli;
using System;
using System.ComponentModel.DataAnnotations;

namespace Pelnoro.Shared.Pratiche;

public sealed class SalvaPraticaRequest
{
    public int FascicoloOid { get; set; }
    public CreaFascicoloRequest? NuovoFascicolo { get; set; }
    /// <summary>
    /// If the caller does not set a procedure type, it defaults to "PIGNORAMENTO_PRESSO_TERZI".
    /// </summary>
    public string TipoProcedura { get; set; } = "PIGNORAMENTO_PRESSO_TERZI";
    public DateOnly? DataNotificaPrecetto { get; set; }
    public DateOnly? DataInvioIstanza492Bis { get; set; }
    public DateOnly? DataRestituzioneVerbale492Bis { get; set; }
    public DateOnly? DataComunicazioneSceltaBeniUnep { get; set; }
    public DateOnly? DataInvioAttoPignoramentoUnep { get; set; }
    public DateOnly? DataInvioIstanzaPignoramentoMobiliare { get; set; }
    public DateOnly? DataRestituzioneVerbalePignoramento { get; set; }
    public DateOnly? DataIscrizioneRuolo { get; set; }
    public DateOnly? DataUdienza { get; set; }
    public DateOnly? DataNotificaAvvisoDecretoUdienza { get; set; }
    public DateOnly? DataDepositoAvvisoDecretoNotificato { get; set; }
    public string? DichiarazioniTerzi { get; set; }
    public bool ProceduraDefinita { get; set; }
    /// <summary>
    /// This limit is checked only when DataAnnotations validation runs on the request. A null Note
    /// passes the check, and the error message is in Italian.
    /// </summary>
    [StringLength(8000, ErrorMessage = "Le note non possono superare 8.000 caratteri.")]
    public string? Note { get; set; }
    public int Versione { get; set; }
    public int VersionePignoramento { get; set; }
}
