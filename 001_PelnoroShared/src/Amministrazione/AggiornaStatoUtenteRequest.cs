/*
 * Request body for changing a user's Attivo flag, carrying a Versione number alongside the new
 * value.
 */
namespace Pelnoro.Shared.Amministrazione;

public sealed class AggiornaStatoUtenteRequest
{
    public bool Attivo { get; set; }
    public int Versione { get; set; }
}
