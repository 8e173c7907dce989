/*
 * Carries an Oid, a Versione and the Archiviata flag to set.
 */
namespace Pelnoro.Shared.Agenda;
#nullable disable

public sealed record ArchiviaScadenzaAgendaRequest(int Oid, int Versione, bool Archiviata);
