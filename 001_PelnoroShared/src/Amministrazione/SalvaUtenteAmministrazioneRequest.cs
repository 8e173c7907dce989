/*
 * Mutable request holding a user's identity, contact, role and demo-mode fields plus a Versione
 * number.
 */
namespace Pelnoro.Shared.Amministrazione;

public sealed class SalvaUtenteAmministrazioneRequest
{
    /// <summary>
    /// Defaults to an empty string rather than null when the client omits it.
    /// </summary>
    public string NomeUtente { get; set; } = string.Empty;

    public string? Nome { get; set; }

    public string? Cognome { get; set; }

    public string? Alias { get; set; }

    public string? Email { get; set; }

    public string Ruolo { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to true, so a request that omits this field asks for demo mode on.
    /// </summary>
    public bool ModalitaDemo { get; set; } = true;

    public int Versione { get; set; }
}
