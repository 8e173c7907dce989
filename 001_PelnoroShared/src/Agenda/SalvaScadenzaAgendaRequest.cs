/*
 * Request for saving an item, with Oid and Versione fixed at creation and the other fields left
 * settable.
 */
namespace Pelnoro.Shared.Agenda;
#nullable disable

using System.ComponentModel.DataAnnotations;

public sealed class SalvaScadenzaAgendaRequest
{
    public int    Oid              { get; init; }
    public int    Versione         { get; init; }
    public int    PosizioneOid     { get; set; }
    public DateOnly? TermineReale  { get; set; }
    public int?   ResponsabileOid  { get; set; }

    [StringLength(2000)]
    public string Oggetto          { get; set; } = string.Empty;

    /// <summary>
    /// New requests default to the "Non iniziata" state unless overwritten.
    /// </summary>
    public string Stato            { get; set; } = "Non iniziata";
}
