/*
 * One row of the pratiche list, flattened so that a single Debitore string stands in for the
 * detail view's party lists.
 */
using System;

namespace Pelnoro.Shared.Pratiche;

public sealed record PraticaElencoDto(
    int Oid,
    string NumeroArchivio,
    string Debitore,
    int PosizioneOid,
    string Posizione,
    int FaseOid,
    string CodiceFase,
    string Fase,
    bool Archiviata,
    bool Eliminata,
    DateOnly? ProssimaScadenza,
    string? DescrizioneProssimaScadenza,
    string StatoScadenza,
    int Versione,
    string TipoProcedura,
    int NumeroPraticheFascicolo)
{
    /// <summary>
    /// Declared outside the positional parameters, so it defaults to false and is set only through
    /// an initialiser or a with expression.
    /// </summary>
    public bool Selezionata { get; init; }
}
