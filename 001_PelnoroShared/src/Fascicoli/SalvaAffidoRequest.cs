using System.ComponentModel.DataAnnotations;

namespace Pelnoro.Shared.Fascicoli;

/// <summary>Dati di creazione o modifica di un Affido gestito inline nel Fascicolo.</summary>
public sealed class SalvaAffidoRequest
{
    [Required(ErrorMessage = "L'ID Affido è obbligatorio.")]
    [StringLength(80, ErrorMessage = "L'ID Affido non può superare 80 caratteri.")]
    public string IdAffido { get; set; } = string.Empty;

    /// <summary>
    /// Nullable so Required can detect a missing date; a plain DateOnly would keep its default
    /// value and pass.
    /// </summary>
    [Required(ErrorMessage = "La data dell'Affido è obbligatoria.")]
    public DateOnly? DataAffido { get; set; }

    /// <summary>Versione letta prima dell'apertura della modifica.</summary>
    public int Versione { get; set; }
}
