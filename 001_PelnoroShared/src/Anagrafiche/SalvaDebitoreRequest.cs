/*
 * Request for saving a debtor, validating Denominazione through data annotations with Italian
 * error messages.
 */
using System.ComponentModel.DataAnnotations;

namespace Pelnoro.Shared.Anagrafiche;

public sealed class SalvaDebitoreRequest
{
    /// <summary>
    /// Required rejects null, empty and whitespace-only values; StringLength allows up to 250
    /// characters, so 251 fails.
    /// </summary>
    [Required(ErrorMessage = "La denominazione è obbligatoria.")]
    [StringLength(250, ErrorMessage = "La denominazione non può superare 250 caratteri.")]
    public string Denominazione { get; set; } = string.Empty;
    public int Versione { get; set; }
}
