/*
 * Carries an edit to a Fascicolo's identification data. It applies the same checks as creation,
 * adds the Fascicolo version the caller expects, and has no Affidi.
 */
using System.ComponentModel.DataAnnotations;

namespace Pelnoro.Shared.Fascicoli;

/// <summary>
/// Aggiornamento della scheda identificazione del Fascicolo.
/// </summary>
public sealed class SalvaIdentificazioneFascicoloRequest
{
    [Range(1, int.MaxValue, ErrorMessage = "Seleziona una posizione.")]
    public int PosizioneOid { get; set; }

    [Required(ErrorMessage = "Il numero archivio è obbligatorio.")]
    [StringLength(80, ErrorMessage = "Il numero archivio non può superare 80 caratteri.")]
    public string NumeroArchivio { get; set; } = string.Empty;

    [MinLength(1, ErrorMessage = "Seleziona almeno un debitore.")]
    public List<int> DebitoriOid { get; set; } = new();

    [MinLength(1, ErrorMessage = "Seleziona almeno un creditore.")]
    public List<int> CreditoriOid { get; set; } = new();

    /// <summary>
    /// The minimum of 1 rejects the default 0, so a request whose version was never set cannot
    /// pass.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Versione del Fascicolo non valida.")]
    public int Versione { get; set; }
}
