/*
 * Immutable record with Oid, Nominativo, Attivo and Versione, compared by value.
 */
namespace Pelnoro.Shared.Agenda;
#nullable disable

public sealed record AvvocatoAgendaDto(int Oid, string Nominativo, bool Attivo, int Versione);
