/*
 * Request for saving a position, validating Descrizione through data annotations with Italian
 * error messages.
 */
using System.ComponentModel.DataAnnotations;

namespace Pelnoro.Shared.Anagrafiche;

public sealed class SalvaPosizioneRequest
{
    /// <summary>
    /// Required rejects null, empty and whitespace-only values; StringLength allows up to 250
    /// characters, so 251 fails.
    /// </summary>
    [Required(ErrorMessage = "La descrizione è obbligatoria.")]
    [StringLength(250, ErrorMessage = "La descrizione non può superare 250 caratteri.")]
    public string Descrizione { get; set; } = string.Empty;
    public int Versione { get; set; }
}
