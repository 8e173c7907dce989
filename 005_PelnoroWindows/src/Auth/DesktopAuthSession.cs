/*
 * Holds the desktop sign-in state and publishes it both as an ASP.NET Core authentication state
 * and through the Changed event. A login either signs the user in directly or parks the user's oid
 * until the expired password is changed. After that change, the same sign-in path runs with the
 * remember choice saved at login. A remembered session pairs a token from the authentication
 * service with a local copy in the per-user store: both are renewed after a password change and
 * revoked and deleted at logout. The MFA members return fixed answers, because this session never
 * asks for MFA.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Components.Authorization;
using Pelnoro.Application.Auth;
using Pelnoro.Shared.Auth;
using Pelnoro.UI.Services;

namespace Pelnoro.Windows.Auth;

/// <summary>
/// The signed-in user of the desktop app: direct sign-in without MFA, password changes, and the
/// remembered session of the current Windows user.
/// </summary>
public sealed class DesktopAuthSession(
    DesktopAuthenticationService authentication,
    WindowsRememberedSessionStore rememberedSessions)
    : AuthenticationStateProvider, IPelnoroUiSession, IAuthenticationUiSession
{
    /// <summary>
    /// Set while a login waits for an expired password to be changed; RequiresPasswordChange is
    /// derived from it, and a successful change or a logout clears it.
    /// </summary>
    private int? passwordChangeUserOid;
    /// <summary>
    /// The remember-me choice from that login, applied only once the new password is accepted.
    /// </summary>
    private bool rememberAfterPasswordChange;
    /// <summary>
    /// The token saved for this session, if it is remembered; revoked at sign-out.
    /// </summary>
    private string? rememberedToken;

    public event Action? Changed;

    public UserInfo? CurrentUser { get; private set; }
    public bool IsAdmin => HasRole(AppRoles.Admin);
    /// <summary>
    /// Admin or operational role grants writing; role names are compared without regard to case
    /// through HasRole.
    /// </summary>
    public bool CanWriteData => HasRole(AppRoles.Admin) || HasRole(AppRoles.Operativo);
    public bool IsDemoMode { get; private set; }
    public bool RequiresPasswordChange => passwordChangeUserOid is not null;
    public bool RequiresMfaSetup => false;
    public bool RequiresMfaVerification => false;
    public bool SupportsRememberMe => true;
    public MfaSetupInfo? MfaSetup => null;
    public IReadOnlyList<string> RecoveryCodes => [];
    public string? LastError { get; private set; }

    public void SetDemoMode(bool active) => IsDemoMode = active;

    public async Task<LoginNextStep?> LoginAsync(LoginRequest request, bool rememberMe)
    {
        LastError = null;
        var result = await authentication.LoginAsync(request);
        if (!result.Success)
        {
            LastError = result.ErrorMessage;
            return null;
        }

        // The user is not signed in yet: only the oid and the remember choice are kept, and
        // Changed lets the UI show the password-change step.
        if (result.NextStep == LoginNextStep.PasswordChangeRequired)
        {
            passwordChangeUserOid = result.UserOid;
            rememberAfterPasswordChange = rememberMe;
            Changed?.Invoke();
            return LoginNextStep.PasswordChangeRequired;
        }

        await SignInAsync(result.User!, rememberMe);
        return LoginNextStep.Authenticated;
    }

    public async Task<LoginNextStep?> ChangeExpiredPasswordAsync(string newPassword, string confirmation)
    {
        LastError = null;
        // With no pending login, for example after logout or after a completed change, the request
        // is refused.
        if (passwordChangeUserOid is not int userOid)
        {
            LastError = "La richiesta di cambio password non è valida.";
            return null;
        }

        var result = await authentication.ChangeExpiredPasswordAsync(userOid, newPassword, confirmation);
        if (!result.Success)
        {
            LastError = result.ErrorMessage;
            return null;
        }

        passwordChangeUserOid = null;
        await SignInAsync(result.User!, rememberAfterPasswordChange);
        return LoginNextStep.Authenticated;
    }

    public async Task<bool> ChangePasswordAsync(string currentPassword, string newPassword, string confirmation)
    {
        LastError = null;
        // With no signed-in user this returns false and leaves LastError empty.
        if (CurrentUser is null)
            return false;

        var result = await authentication.ChangePasswordAsync(CurrentUser.Oid, currentPassword, newPassword, confirmation);
        if (!result.Success)
        {
            LastError = result.ErrorMessage;
            return false;
        }

        // The change revokes every token of the user, so a remembered session gets a new one.
        if (rememberedToken is not null)
            await RememberAsync(CurrentUser.Oid);
        return true;
    }

    public Task<bool> VerifyMfaAsync(string code) => Task.FromResult(false);

    public Task<IReadOnlyList<string>?> ConfirmMfaSetupAsync(string code) => Task.FromResult<IReadOnlyList<string>?>(null);

    public Task<bool> BeginMfaRecoveryAsync(string recoveryCode) => Task.FromResult(false);

    public void CompleteMfaSetupAcknowledgement()
    {
    }

    /// <summary>
    /// Signs in the user of the token saved on this PC, if it is still valid; a token that is
    /// invalid, or stored so that it cannot be read back, is deleted.
    /// </summary>
    public async Task TryRestoreRememberedSessionAsync()
    {
        RememberedSessionData? remembered;
        try
        {
            remembered = await rememberedSessions.LoadAsync();
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            rememberedSessions.Delete();
            return;
        }

        if (remembered is null)
            return;

        // An expired token is never sent to the service; both expired and rejected tokens end with
        // the local copy deleted.
        var user = remembered.ExpiresAtUtc > DateTime.UtcNow
            ? await authentication.RestoreRememberedSessionAsync(remembered.Token)
            : null;
        if (user is null)
        {
            rememberedSessions.Delete();
            return;
        }

        // Kept so that logout can revoke it and a password change can replace it.
        rememberedToken = remembered.Token;
        SetUser(user);
    }

    public async Task LogoutAsync()
    {
        if (rememberedToken is not null)
        {
            // If the revoke throws, the saved copy and the token are kept and the user stays
            // signed in.
            await authentication.RevokeRememberedSessionAsync(rememberedToken);
            rememberedSessions.Delete();
            rememberedToken = null;
        }

        passwordChangeUserOid = null;
        SetUser(null);
    }

    public override Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        var user = CurrentUser;
        // Signed out: an identity with no authentication type, which counts as unauthenticated.
        if (user is null)
            return Task.FromResult(new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity())));

        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.Oid.ToString()),
            new(ClaimTypes.Name, user.NomeUtente)
        };
        claims.AddRange(user.Ruoli.Select(role => new Claim(ClaimTypes.Role, role)));
        // Giving an authentication type is what makes the identity authenticated; each of the
        // user's roles becomes a Role claim.
        return Task.FromResult(new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity(claims, "Pelnoro.Windows"))));
    }

    private async Task SignInAsync(UserInfo user, bool rememberMe)
    {
        // The token is created and saved before the user is set, so a failure there leaves the
        // session signed out.
        if (rememberMe)
            await RememberAsync(user.Oid);
        SetUser(user);
    }

    private async Task RememberAsync(int userOid)
    {
        var (token, expiresAt) = await authentication.CreateRememberedSessionAsync(userOid, Environment.MachineName);
        await rememberedSessions.SaveAsync(token, expiresAt);
        rememberedToken = token;
    }

    private void SetUser(UserInfo? user)
    {
        CurrentUser = user;
        Changed?.Invoke();
        // Both the UI event and the authentication-state notification fire on every change of
        // user, sign-out included.
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }

    private bool HasRole(string role) =>
        CurrentUser?.Ruoli.Contains(role, StringComparer.OrdinalIgnoreCase) ?? false;
}
