namespace Pelnoro.Application.Auth;

/// <summary>
/// Record di autorizzazioni per la sessione utente.
/// Contiene i ruoli dell'utente e la modalità demo per lo scope applicativo.
/// </summary>
public sealed record SessionAuthorizationRecord(
    IReadOnlyList<string> Ruoli,
    bool ModalitaDemo);

/// <summary>
/// Record di autenticazione per utente.
/// Rappresenta la struttura dell'oggetto utente con i campi di sicurezza auth.
/// </summary>
public sealed record UtenteRecord(
    int Oid,
    string NomeUtente,
    string HashPassword,
    string Nome,
    string Cognome,
    string Alias,
    string Email,
    bool Attivo,
    int TentativiFalliti,
    DateTime BloccatoFinoAl,
    DateTime PasswordScadeAl,
    string SegretoMfaCifrato,
    bool MfaAttiva,
    long? UltimoStepMfa);

/// <summary>
/// Record di refresh token.
/// </summary>
public sealed record RefreshTokenRecord(
    int Oid,
    int OidUtente,
    DateTime ScadeAl,
    DateTime RevocatoAl,
    string CreatoDaIp);
