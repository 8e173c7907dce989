/*
 * Authenticates desktop users by name and password, counting failed attempts and applying a timed
 * lockout, and issues, restores and revokes 30-day remembered sessions stored as hashed refresh
 * tokens. LoginAsync and the password-change methods both end in GetUserInfoAsync, which rereads
 * the user and loads roles, and in WriteAccessLogAsync, which records each outcome under a fixed
 * desktop user agent. Remembered-session records are accepted only when their stored source begins
 * with the desktop prefix. A login with an expired password returns just the user id, and
 * ChangeExpiredPasswordAsync must follow before a full user is returned.
 */
using System.Security.Cryptography;
using Pelnoro.Shared.Auth;

namespace Pelnoro.Application.Auth;

/// <summary>
/// Servizio di autenticazione per il client desktop Windows (WinForms).
/// Gestisce il login diretto (senza MFA) e le sessioni memorizzate,
/// registrando gli accessi nel log.
/// </summary>
public sealed class DesktopAuthenticationService
{
    private readonly AuthRepository repository;
    private readonly Pelnoro.Shared.Auth.PasswordHasher passwordHasher;
    private readonly TokenHasher tokenHasher;
    /// <summary>
    /// Once failures reach MaxFailedAttempts, the lock lasts this long, and logins are refused
    /// while BloccatoFinoAl lies in the future.
    /// </summary>
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan RememberedSessionDuration = TimeSpan.FromDays(30);
    private const int MaxFailedAttempts = 5;
    private const string DesktopUserAgent = "Pelnoro.Windows";
    /// <summary>
    /// Prefixed to the device name and stored in the refresh token's source column, so restore and
    /// revoke can reject records without it.
    /// </summary>
    private const string DesktopTokenSourcePrefix = "WINDOWS:";

    public DesktopAuthenticationService(
        AuthRepository repository,
        Pelnoro.Shared.Auth.PasswordHasher passwordHasher,
        TokenHasher tokenHasher)
    {
        this.repository = repository;
        this.passwordHasher = passwordHasher;
        this.tokenHasher = tokenHasher;
    }

    /// <summary>
    /// Only an active user whose password hasn't expired gets a session. Only the token's hash is
    /// stored, so the caller must keep the returned raw token to restore or revoke the session
    /// later.
    /// </summary>
    public async Task<(string Token, DateTime ExpiresAt)> CreateRememberedSessionAsync(
        int userOid,
        string deviceName,
        CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        var user = await repository.GetUtenteByOidAsync(userOid, cancellationToken);
        if (user is null || !user.Attivo || user.PasswordScadeAl <= now)
        {
            throw new InvalidOperationException("La sessione non può essere memorizzata per questo utente.");
        }

        // 64 random bytes become an 88-character Base64 string.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
        var expiresAt = now.Add(RememberedSessionDuration);
        var refreshTokenOid = await repository.GetNextOidAsync("SQ_TOKEN_REFRESH", cancellationToken);
        var sourceIp = DesktopTokenSourcePrefix + deviceName.Trim();
        // The stored source is capped at 80 characters. For example, a 100-character device name
        // gives 8 + 100 = 108 characters, which are cut to the prefix plus the first 72 characters
        // of the name.
        if (sourceIp.Length > 80)
        {
            sourceIp = sourceIp[..80];
        }

        await repository.InsertRefreshTokenAsync(
            refreshTokenOid,
            userOid,
            tokenHasher.Hash(token),
            expiresAt,
            now,
            sourceIp,
            cancellationToken);

        return (token, expiresAt);
    }

    /// <summary>
    /// Returns null for blank, unknown, revoked, expired or non-desktop tokens, and returns the
    /// user's info otherwise.
    /// </summary>
    public async Task<UserInfo?> RestoreRememberedSessionAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        var record = await repository.GetRefreshTokenAsync(tokenHasher.Hash(token), cancellationToken);
        var now = DateTime.UtcNow;
        // A RevocatoAl of DateTime.MinValue means the token has not been revoked.
        if (record is null
            || record.RevocatoAl != DateTime.MinValue
            || record.ScadeAl <= now
            || record.CreatoDaIp?.StartsWith(DesktopTokenSourcePrefix, StringComparison.Ordinal) != true)
        {
            return null;
        }

        var user = await repository.GetUtenteByOidAsync(record.OidUtente, cancellationToken);
        if (user is null || !user.Attivo || user.PasswordScadeAl <= now)
        {
            // The token is revoked when its user is missing, inactive or has an expired password,
            // so later attempts stop at the revoked check.
            await repository.TryRevokeRefreshTokenAsync(record.Oid, now, cancellationToken);
            return null;
        }

        // If this reread returns null, the token stays unrevoked and no access is logged.
        var userInfo = await GetUserInfoAsync(record.OidUtente, cancellationToken);
        if (userInfo is null)
        {
            return null;
        }

        await WriteAccessLogAsync(user.Oid, user.NomeUtente, true, "Sessione Windows ripristinata", now, cancellationToken);
        return userInfo;
    }

    /// <summary>
    /// Revokes only a desktop token that isn't already revoked, while blank or unknown tokens
    /// return without effect.
    /// </summary>
    public async Task RevokeRememberedSessionAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        var record = await repository.GetRefreshTokenAsync(tokenHasher.Hash(token), cancellationToken);
        if (record is not null
            && record.CreatoDaIp?.StartsWith(DesktopTokenSourcePrefix, StringComparison.Ordinal) == true
            && record.RevocatoAl == DateTime.MinValue)
        {
            await repository.TryRevokeRefreshTokenAsync(record.Oid, DateTime.UtcNow, cancellationToken);
        }
    }

    /// <summary>
    /// Login principale per desktop Windows.
    /// </summary>
    public async Task<DesktopAuthenticationResult> LoginAsync(
        LoginRequest request,
        CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        var userName = request.NomeUtente.Trim();

        // Trova utente
        var user = await repository.GetUtenteByNomeAsync(userName, cancellationToken);
        // An unknown name is logged with user id 0, and every refusal returns the same message, so
        // the caller can't tell which check failed.
        if (user is null)
        {
            await WriteAccessLogAsync(0, userName, false, "Credenziali non valide", now, cancellationToken);
            return DesktopAuthenticationResult.Failed("Credenziali non valide.");
        }

        if (!user.Attivo)
        {
            await WriteAccessLogAsync(user.Oid, user.NomeUtente, false, "Utente non attivo", now, cancellationToken);
            return DesktopAuthenticationResult.Failed("Credenziali non valide.");
        }

        // A BloccatoFinoAl of DateTime.MinValue, as written by failures below the limit, never
        // blocks.
        if (user.BloccatoFinoAl > now)
        {
            await WriteAccessLogAsync(user.Oid, user.NomeUtente, false, "Utente bloccato", now, cancellationToken);
            return DesktopAuthenticationResult.Failed("Credenziali non valide.");
        }

        // Verifica password
        if (!passwordHasher.Verify(request.Password, user.HashPassword))
        {
            // Example: with 4 earlier failures this makes 5, which reaches MaxFailedAttempts, so
            // the lock runs until now plus 15 minutes. With 1 to 4 failures the lock stays
            // MinValue, and any count of 5 or more sets a fresh lock.
            var failed = user.TentativiFalliti + 1;
            var block = failed >= MaxFailedAttempts
                ? now.Add(LockoutDuration)
                : DateTime.MinValue;

            await repository.UpdateLoginFailureAsync(user.Oid, failed, block, cancellationToken);
            await WriteAccessLogAsync(user.Oid, user.NomeUtente, false, "Credenziali non valide", now, cancellationToken);
            return DesktopAuthenticationResult.Failed("Credenziali non valide.");
        }

        // A correct password clears the failure count and records the access, so earlier
        // failures don't make a later single failure lock the account.
        await repository.UpdateLoginSuccessAsync(user.Oid, now, cancellationToken);

        // This is checked after the success update, so an expired password still resets the
        // failure count. The result carries only the id for ChangeExpiredPasswordAsync.
        if (user.PasswordScadeAl <= now)
        {
            await WriteAccessLogAsync(user.Oid, user.NomeUtente, true, "Cambio password richiesto", now, cancellationToken);
            return DesktopAuthenticationResult.PasswordChangeRequired(user.Oid);
        }

        return await CompleteAuthenticationAsync(user.Oid, user.NomeUtente, now, cancellationToken);
    }

    /// <summary>
    /// Cambia password quando richiesto al login.
    /// </summary>
    public async Task<DesktopAuthenticationResult> ChangeExpiredPasswordAsync(
        int userOid,
        string newPassword,
        string confirmation,
        CancellationToken cancellationToken = default)
    {
        var user = await repository.GetUtenteByOidAsync(userOid, cancellationToken);
        // Accepts only an active user whose password has expired, so this path, which skips the
        // current-password check, is limited to expired accounts.
        if (user is null || !user.Attivo || user.PasswordScadeAl > DateTime.UtcNow)
        {
            return DesktopAuthenticationResult.Failed("La richiesta di cambio password non è valida.");
        }

        return await ChangePasswordCoreAsync(user, newPassword, confirmation, cancellationToken);
    }

    /// <summary>
    /// Cambia password su richiesta esplicita, verificando prima la password attuale.
    /// </summary>
    public async Task<DesktopAuthenticationResult> ChangePasswordAsync(
        int userOid,
        string currentPassword,
        string newPassword,
        string confirmation,
        CancellationToken cancellationToken = default)
    {
        var user = await repository.GetUtenteByOidAsync(userOid, cancellationToken);
        // A missing user, an inactive user and a wrong current password all get the same message.
        if (user is null || !user.Attivo || !passwordHasher.Verify(currentPassword, user.HashPassword))
        {
            return DesktopAuthenticationResult.Failed("La password attuale non è corretta.");
        }

        return await ChangePasswordCoreAsync(user, newPassword, confirmation, cancellationToken);
    }

    /// <summary>
    /// Checks run in order: the confirmation must match, PasswordPolicy errors are joined into one
    /// message, and the new password must not verify against the current hash. The first failing
    /// check is returned.
    /// </summary>
    private async Task<DesktopAuthenticationResult> ChangePasswordCoreAsync(
        UtenteRecord user,
        string newPassword,
        string confirmation,
        CancellationToken cancellationToken)
    {
        if (newPassword != confirmation)
        {
            return DesktopAuthenticationResult.Failed("Le nuove password non coincidono.");
        }

        var errors = Pelnoro.Shared.Auth.PasswordPolicy.Validate(newPassword);
        if (errors.Count > 0)
        {
            return DesktopAuthenticationResult.Failed(string.Join(" ", errors));
        }

        if (passwordHasher.Verify(newPassword, user.HashPassword))
        {
            return DesktopAuthenticationResult.Failed(
                "La nuova password deve essere diversa da quella precedente.");
        }

        var now = DateTime.UtcNow;
        // The new hash is stored with an expiry two years from now, which makes
        // ChangeExpiredPasswordAsync refuse this user afterwards.
        await repository.UpdatePasswordAndRevokeTokensAsync(
            user.Oid, passwordHasher.Hash(newPassword), now.AddYears(2), now, cancellationToken);
        await WriteAccessLogAsync(user.Oid, user.NomeUtente, true, "Password cambiata", now, cancellationToken);

        // The result comes from a fresh read rather than the record passed in.
        var userInfo = await GetUserInfoAsync(user.Oid, cancellationToken);
        return userInfo is null
            ? DesktopAuthenticationResult.Failed("Sessione utente non valida.")
            : DesktopAuthenticationResult.Authenticated(userInfo);
    }

    /// <summary>
    /// A success is logged, with no error text, only after the user info loads.
    /// </summary>
    private async Task<DesktopAuthenticationResult> CompleteAuthenticationAsync(
        int userOid,
        string userName,
        DateTime now,
        CancellationToken cancellationToken)
    {
        var userInfo = await GetUserInfoAsync(userOid, cancellationToken);
        if (userInfo is null)
        {
            return DesktopAuthenticationResult.Failed("Sessione utente non valida.");
        }

        await WriteAccessLogAsync(userOid, userName, true, null, now, cancellationToken);

        return DesktopAuthenticationResult.Authenticated(userInfo);
    }

    /// <summary>
    /// Returns null for a missing or inactive user. Otherwise it combines the record with its
    /// roles, and the last UserInfo argument is always false.
    /// </summary>
    private async Task<UserInfo?> GetUserInfoAsync(int userOid, CancellationToken cancellationToken)
    {
        var user = await repository.GetUtenteByOidAsync(userOid, cancellationToken);
        if (user is null || !user.Attivo)
        {
            return null;
        }

        var roles = await repository.GetRuoliUtenteAsync(userOid, cancellationToken);
        return new UserInfo(
            user.Oid,
            user.NomeUtente,
            user.Nome,
            user.Cognome,
            user.Alias,
            roles,
            false);
    }

    /// <summary>
    /// Every entry gets a null fifth argument and the fixed desktop user agent, and is timestamped
    /// with the caller's now.
    /// </summary>
    private Task WriteAccessLogAsync(
        int userOid,
        string userName,
        bool success,
        string? error,
        DateTime now,
        CancellationToken cancellationToken)
    {
        return repository.InsertAccessoLogAsync(
            userOid,
            userName,
            success,
            error,
            null,
            DesktopUserAgent,
            now,
            cancellationToken);
    }
}
