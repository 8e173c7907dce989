/*
 * Carries the outcome of a desktop login or password change; the factories decide which fields are
 * set, so a success holds either a full user or only a user id.
 */
using Pelnoro.Shared.Auth;

namespace Pelnoro.Application.Auth;

public sealed record DesktopAuthenticationResult(
    bool Success,
    string? ErrorMessage,
    LoginNextStep NextStep,
    int? UserOid,
    UserInfo? User)
{
    /// <summary>
    /// A failure still reports Authenticated as its next step.
    /// </summary>
    public static DesktopAuthenticationResult Failed(string message) =>
        new(false, message, LoginNextStep.Authenticated, null, null);

    /// <summary>
    /// Success is true here while User stays null, so callers must check NextStep before reading
    /// User.
    /// </summary>
    public static DesktopAuthenticationResult PasswordChangeRequired(int userOid) =>
        new(true, null, LoginNextStep.PasswordChangeRequired, userOid, null);

    public static DesktopAuthenticationResult Authenticated(UserInfo user) =>
        new(true, null, LoginNextStep.Authenticated, user.Oid, user);
}
