namespace Pelnoro.UI.Services;

public interface IPelnoroUiNavigation
{
    void NavigateTo(string destination, bool forceLoad = false, bool replace = false);
    /// <summary>
    /// A null value removes the parameter from the current address.
    /// </summary>
    void SetQueryParameter(string name, string? value);
    void Reload();
    /// <summary>
    /// Dispose the returned handle to unregister the guard.
    /// </summary>
    IDisposable RegisterGuard(Func<Task<bool>> guard);
}
