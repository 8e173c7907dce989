/*
 * Outcome of MFA sign-in verification; a failure reports user Oid 0 and a null name.
 */
namespace Pelnoro.Application.Auth;

public sealed record MfaVerificationResult(bool Success, int UserOid, string? UserName)
{
    public static MfaVerificationResult Succeeded(int userOid, string userName) =>
        new(true, userOid, userName);

    public static MfaVerificationResult Failed() => new(false, 0, null);
}
