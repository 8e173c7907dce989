/*
 * Request body that sets a record's active flag alongside a version number.
 */
namespace Pelnoro.Shared.Anagrafiche;

public sealed class AggiornaStatoAnagraficaRequest
{
    public bool Attiva { get; set; }

    public int Versione { get; set; }
}
