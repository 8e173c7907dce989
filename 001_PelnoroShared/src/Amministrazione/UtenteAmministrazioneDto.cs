/*
 * Immutable record with a user's identity, role, access-lock counters, password and MFA flags, and
 * Versione.
 */
namespace Pelnoro.Shared.Amministrazione;

public sealed record UtenteAmministrazioneDto(
    int Oid,
    string NomeUtente,
    string? Nome,
    string? Cognome,
    string? Alias,
    string? Email,
    string Ruolo,
    bool Attivo,
    int TentativiFalliti,
    DateTime BloccatoFinoAl,
    DateTime? UltimoAccessoIl,
    bool CambioPasswordRichiesto,
    int Versione,
    bool ModalitaDemo,
    bool MfaConfigurata);
