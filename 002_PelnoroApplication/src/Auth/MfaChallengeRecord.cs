namespace Pelnoro.Application.Auth;

/// <summary>
/// Record letto dal repository per i challenge MFA.
/// </summary>
public sealed record MfaChallengeRecord(
    int Oid,
    int OidUtente,
    string Tipo,
    string? SegretoCifrato,
    int TentativiFalliti,
    DateTime ScadeAl,
    DateTime? UsatoAl,
    string NomeUtente,
    string? SegretoMfaCifrato,
    bool MfaAttiva,
    long? UltimoStepMfa,
    bool UtenteAttivo,
    DateTime PasswordScadeAl);
