/*
 * Carries the operator's input for a new Fascicolo. The attributes reject a request with no chosen
 * Posizione, with a blank or overlong archive number, or with an empty list of debtors, creditors
 * or Affidi.
 */
using System.ComponentModel.DataAnnotations;

namespace Pelnoro.Shared.Fascicoli;

/// <summary>Dati inseriti dall'operatore per creare un Fascicolo nella Posizione selezionata.</summary>
public sealed class CreaFascicoloRequest
{
    /// <summary>
    /// The default 0 falls below the range, so a request with no Posizione chosen fails validation.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Seleziona una posizione.")]
    public int PosizioneOid { get; set; }

    [Required(ErrorMessage = "Il numero archivio è obbligatorio.")]
    [StringLength(80, ErrorMessage = "Il numero archivio non può superare 80 caratteri.")]
    public string NumeroArchivio { get; set; } = string.Empty;

    [MinLength(1, ErrorMessage = "Seleziona almeno un debitore.")]
    public List<int> DebitoriOid { get; set; } = new();

    [MinLength(1, ErrorMessage = "Seleziona almeno un creditore.")]
    public List<int> CreditoriOid { get; set; } = new();

    [MinLength(1, ErrorMessage = "Inserisci almeno un Affido.")]
    public List<SalvaAffidoRequest> Affidi { get; set; } = new();
}
