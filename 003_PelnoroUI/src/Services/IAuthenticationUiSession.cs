/*
 * Exposes the sign-in flow to the UI. The flags RequiresPasswordChange, RequiresMfaSetup and
 * RequiresMfaVerification report which step is pending, and the methods move the flow forward.
 * LoginAsync and ChangeExpiredPasswordAsync return a nullable LoginNextStep. The MFA methods
 * report success as a bool or return recovery codes.
 */
using Pelnoro.Shared.Auth;

namespace Pelnoro.UI.Services;

public interface IAuthenticationUiSession
{
    UserInfo? CurrentUser { get; }
    bool RequiresPasswordChange { get; }
    bool RequiresMfaSetup { get; }
    bool RequiresMfaVerification { get; }
    bool SupportsRememberMe { get; }
    MfaSetupInfo? MfaSetup { get; }
    /// <summary>
    /// Null when there are no recovery codes to show.
    /// </summary>
    IReadOnlyList<string>? RecoveryCodes { get; }
    string? LastError { get; }

    Task<LoginNextStep?> LoginAsync(LoginRequest request, bool rememberMe);
    Task<LoginNextStep?> ChangeExpiredPasswordAsync(string newPassword, string confirmation);
    Task<bool> ChangePasswordAsync(string currentPassword, string newPassword, string confirmation);
    Task<bool> VerifyMfaAsync(string code);
    /// <summary>
    /// Returns a nullable list of recovery codes, the same shape as RecoveryCodes.
    /// </summary>
    Task<IReadOnlyList<string>?> ConfirmMfaSetupAsync(string code);
    Task<bool> BeginMfaRecoveryAsync(string recoveryCode);
    void CompleteMfaSetupAcknowledgement();
}
