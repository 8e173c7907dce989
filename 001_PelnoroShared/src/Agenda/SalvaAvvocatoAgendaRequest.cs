/*
 * Save request whose property: target puts StringLength(150) on the generated Nominativo property.
 */
namespace Pelnoro.Shared.Agenda;
#nullable disable

using System.ComponentModel.DataAnnotations;

public sealed record SalvaAvvocatoAgendaRequest(
    int Oid, int Versione,
    [property: StringLength(150)] string Nominativo,
    bool Attivo);
