/*
 * Positional record in which TermineReale is required and ResponsabileOid may be null.
 */
namespace Pelnoro.Shared.Agenda;
#nullable disable

public sealed record ScadenzaAgendaDto(
    int Oid,
    int PosizioneOid,
    string Posizione,
    string Oggetto,
    DateOnly TermineReale,
    int? ResponsabileOid,
    string Responsabile,
    string Stato,
    bool Archiviata,
    int Versione)
{
    /// <summary>
    /// Not a constructor parameter, so it starts false unless set in an object initializer.
    /// </summary>
    public bool Selezionata { get; init; } = false;
}
