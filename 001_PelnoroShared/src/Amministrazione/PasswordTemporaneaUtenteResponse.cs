/*
 * Response pairing a user's administration record with a temporary password string.
 */
namespace Pelnoro.Shared.Amministrazione;

public sealed record PasswordTemporaneaUtenteResponse(
    UtenteAmministrazioneDto Utente,
    string PasswordTemporanea);
