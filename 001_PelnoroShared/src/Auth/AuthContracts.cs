/*
 * Request and response contracts for login, MFA verification and setup, and password changes, plus
 * the password rules they share. The request fields carry data-annotation checks, and
 * PasswordPolicy.MaxLength sets the length cap on every password field. A login answer names the
 * next step, a flow token, and optional MFA setup data or completed authentication.
 */
namespace Pelnoro.Shared.Auth;

using System.ComponentModel.DataAnnotations;

public sealed record ApiValidationError(string Messaggio, IReadOnlyList<string> Campi);

public sealed class AuthenticatedPasswordChangeRequest
{
    [Required]
    [StringLength(PasswordPolicy.MaxLength)]
    public string PasswordAttuale { get; set; } = string.Empty;

    [Required]
    [StringLength(PasswordPolicy.MaxLength)]
    public string NuovaPassword { get; set; } = string.Empty;

    [Required]
    [StringLength(PasswordPolicy.MaxLength)]
    public string ConfermaPassword { get; set; } = string.Empty;
}

public sealed record AuthResponse(
    string AccessToken,
    DateTime AccessTokenScadeAl,
    UserInfo Utente);

public sealed class ExpiredPasswordChangeRequest
{
    [Required]
    public string TokenCambioPassword { get; set; } = string.Empty;

    [Required]
    [StringLength(PasswordPolicy.MaxLength)]
    public string NuovaPassword { get; set; } = string.Empty;

    [Required]
    [StringLength(PasswordPolicy.MaxLength)]
    public string ConfermaPassword { get; set; } = string.Empty;
}

public sealed class LoginRequest
{
    [Required]
    [StringLength(80)]
    public string NomeUtente { get; set; } = string.Empty;

    [Required]
    [StringLength(PasswordPolicy.MaxLength)]
    public string Password { get; set; } = string.Empty;
}

public sealed record LoginResponse(
    LoginNextStep ProssimoPassaggio,
    string TokenFlusso,
    MfaSetupInfo? ConfigurazioneMfa,
    AuthResponse? Autenticazione);

public sealed class MfaCodeRequest
{
    [Required]
    [StringLength(256)]
    public string TokenFlusso { get; set; } = string.Empty;

    [Required]
    [StringLength(32)]
    public string Codice { get; set; } = string.Empty;
}

public sealed record MfaSetupCompletionResponse(
    AuthResponse Autenticazione,
    IReadOnlyList<string> CodiciRecupero);

public sealed record MfaSetupInfo(
    string TokenFlusso,
    string QrCodeDataUri,
    string ChiaveManuale);

public static class PasswordPolicy
{
    public const int MinLength = 8;
    public const int MaxLength = 128;

    /// <summary>
    /// Checks every rule and collects all failures rather than stopping at the first, so an empty
    /// list means the password passes. For example, "abc" fails the length, uppercase and
    /// special-character checks, giving three messages.
    /// </summary>
    public static IReadOnlyList<string> Validate(string? password)
    {
        var errors = new List<string>();
        if (string.IsNullOrEmpty(password) || password.Length < MinLength)
            errors.Add($"La password deve contenere almeno {MinLength} caratteri.");
        // On null, password?.Any yields null, and comparing with "!= true" counts it as a failure.
        // A null password therefore gets the length, uppercase, lowercase and special-character
        // messages.
        if (password?.Any(char.IsUpper) != true)
            errors.Add("Inserisci almeno una lettera maiuscola.");
        if (password?.Any(char.IsLower) != true)
            errors.Add("Inserisci almeno una lettera minuscola.");
        // Any character that is neither letter nor digit counts as special, including a space or
        // underscore; digits themselves are never required.
        if (password?.Any(character => !char.IsLetterOrDigit(character)) != true)
            errors.Add("Inserisci almeno un carattere speciale.");
        // A null password gives a null length, so the comparison is false and no maximum-length
        // message is added.
        if (password?.Length > MaxLength)
            errors.Add($"La password non puo superare {MaxLength} caratteri.");
        return errors;
    }
}

public sealed record UserInfo(
    int Oid,
    string NomeUtente,
    string Nome,
    string Cognome,
    string Alias,
    IReadOnlyList<string> Ruoli,
    bool ModalitaDemo);
