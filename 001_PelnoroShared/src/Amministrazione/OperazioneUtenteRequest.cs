/*
 * Request whose only payload is a Versione number for a user operation.
 */
namespace Pelnoro.Shared.Amministrazione;

public sealed class OperazioneUtenteRequest
{
    public int Versione { get; set; }
}
