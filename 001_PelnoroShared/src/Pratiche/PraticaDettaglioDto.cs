/*
 * Carries the full read-side state of one pratica: its identity and fascicolo, the debtor and
 * creditor parties, position and phase, archive and deletion flags, the procedural dates and
 * terms, and the next deadline. Most properties are init-only, so a built instance stays fixed;
 * Debitori and Creditori are the exceptions and can be replaced later.
 */
using Pelnoro.Shared.Fascicoli;
using System;
using System.Collections.Generic;

namespace Pelnoro.Shared.Pratiche;

public sealed class PraticaDettaglioDto
{
    public int Oid { get; init; }
    public int FascicoloOid { get; init; }
    public int NumeroPraticheFascicolo { get; init; }
    public string TipoProcedura { get; init; } = string.Empty;
    public string NumeroArchivio { get; init; } = string.Empty;
    /// <summary>
    /// Settable so the party lists can be attached after the rest of the object is initialised, and
    /// both default to an empty list rather than null.
    /// </summary>
    public IReadOnlyList<SoggettoProceduraDto> Debitori { get; set; } = [];
    public IReadOnlyList<SoggettoProceduraDto> Creditori { get; set; } = [];
    public int PosizioneOid { get; init; }
    public string Posizione { get; init; } = string.Empty;
    public int FaseOid { get; init; }
    public string CodiceFase { get; init; } = string.Empty;
    public string Fase { get; init; } = string.Empty;
    public bool Archiviata { get; init; }
    public DateTime? DataArchiviazione { get; init; }
    public bool Eliminata { get; init; }
    public DateTime? DataEliminazione { get; init; }
    /// <summary>
    /// These two values match the same-named fields of SalvaPraticaRequest, which sends them back
    /// on save.
    /// </summary>
    public int Versione { get; init; }
    public int VersionePignoramento { get; init; }

    public DateOnly? DataNotificaPrecetto { get; init; }
    /// <summary>
    /// This term, the perenzione dates, GiorniSospensionePrecetto492Bis and the other Termine
    /// properties have no counterpart in SalvaPraticaRequest, so they are read here but not
    /// submitted through it.
    /// </summary>
    public DateOnly? TerminePagamentoPrecetto { get; init; }
    public DateOnly? DataPerenzionePrecetto { get; init; }
    public DateOnly? DataPerenzioneProrogata { get; init; }
    public DateOnly? DataInvioIstanza492Bis { get; init; }
    public DateOnly? DataRestituzioneVerbale492Bis { get; init; }
    public int? GiorniSospensionePrecetto492Bis { get; init; }
    public DateOnly? TermineComunicazioneSceltaBeni { get; init; }
    public DateOnly? DataComunicazioneSceltaBeniUnep { get; init; }
    public DateOnly? DataInvioAttoPignoramentoUnep { get; init; }
    public DateOnly? DataInvioIstanzaPignoramentoMobiliare { get; init; }
    public DateOnly? TermineArt497Cpc { get; init; }
    public DateOnly? DataRestituzioneVerbalePignoramento { get; init; }
    public DateOnly? TermineIscrizioneRuolo { get; init; }
    public DateOnly? DataIscrizioneRuolo { get; init; }
    public DateOnly? DataUdienza { get; init; }
    public DateOnly? TermineNotificaAvvisoDecreto { get; init; }
    public DateOnly? DataNotificaAvvisoDecretoUdienza { get; init; }
    public DateOnly? TermineDepositoAvvisoDecreto { get; init; }
    public DateOnly? DataDepositoAvvisoDecretoNotificato { get; init; }
    public string? DichiarazioniTerzi { get; init; }
    public bool ProceduraDefinita { get; init; }
    public string? Note { get; init; }
    public DateOnly? ProssimaScadenza { get; init; }
    public string? DescrizioneProssimaScadenza { get; init; }
    /// <summary>
    /// Defaults to the literal "NESSUNA" rather than null or empty.
    /// </summary>
    public string StatoScadenza { get; init; } = "NESSUNA";
}
