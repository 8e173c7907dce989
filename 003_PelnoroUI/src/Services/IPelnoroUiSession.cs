/*
 * Exposes the signed-in user, permission flags and demo-mode state, plus demo-mode switching and
 * logout.
 */
using Pelnoro.Shared.Auth;

namespace Pelnoro.UI.Services;

public interface IPelnoroUiSession
{
    UserInfo? CurrentUser { get; }
    bool CanWriteData { get; }
    bool IsAdmin { get; }
    bool IsDemoMode { get; }
    void SetDemoMode(bool active);
    Task LogoutAsync();
}
