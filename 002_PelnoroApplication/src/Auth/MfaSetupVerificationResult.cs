/*
 * Result records for completing MFA setup and for recovery. Failed carries zero, null and an empty
 * code list rather than a null list, and a successful recovery carries the setup info that must be
 * confirmed next.
 */
using Pelnoro.Shared.Auth;

namespace Pelnoro.Application.Auth;

public sealed record MfaSetupVerificationResult(
    bool Success,
    int UserOid,
    string? UserName,
    IReadOnlyList<string> RecoveryCodes)
{
    public static MfaSetupVerificationResult Succeeded(
        int userOid,
        string userName,
        IReadOnlyList<string> recoveryCodes) =>
        new(true, userOid, userName, recoveryCodes);

    public static MfaSetupVerificationResult Failed() => new(false, 0, null, Array.Empty<string>());
}

public sealed record MfaRecoveryResult(bool Success, MfaSetupInfo? Setup)
{
    public static MfaRecoveryResult Succeeded(MfaSetupInfo setup) => new(true, setup);
    public static MfaRecoveryResult Failed() => new(false, null);
}
