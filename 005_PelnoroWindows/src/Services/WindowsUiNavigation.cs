using Pelnoro.UI.Services;

namespace Pelnoro.Windows.Services;

/// <summary>
/// Navigation inside the web view without real URLs: it keeps the current destination, asks the
/// registered guards before leaving it, and raises NavigationRequested, which WindowsApp routes.
/// </summary>
public sealed class WindowsUiNavigation : IPelnoroUiNavigation
{
    private readonly List<Func<Task<bool>>> guards = [];
    private string currentDestination = "/";

    public event Func<string, Task>? NavigationRequested;

    public void NavigateTo(string destination, bool forceLoad = false, bool replace = false) =>
        _ = NavigateAsync(destination);

    /// <summary>
    /// Sets a query parameter of the current destination; a null value removes it.
    /// </summary>
    public void SetQueryParameter(string name, string? value)
    {
        var parts = currentDestination.Split('?', 2);
        var query = parts.Length == 2
            ? parts[1].Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Where(pair => !Uri.UnescapeDataString(pair.Split('=', 2)[0]).Equals(name, StringComparison.OrdinalIgnoreCase))
                .ToList()
            : [];
        if (value is not null)
            query.Add(Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value));
        NavigateTo(query.Count == 0 ? parts[0] : parts[0] + "?" + string.Join('&', query));
    }

    public void Reload() => _ = RaiseAsync(currentDestination);

    public IDisposable RegisterGuard(Func<Task<bool>> guard)
    {
        guards.Add(guard);
        return new GuardRegistration(() => guards.Remove(guard));
    }

    /// <summary>
    /// True when every registered guard lets the current page be left.
    /// </summary>
    public async Task<bool> CanLeaveAsync()
    {
        foreach (var guard in guards.ToArray())
        {
            if (!await guard())
                return false;
        }
        return true;
    }

    /// <summary>
    /// Records the destination WindowsApp has shown, which may be a rewritten form of the one asked.
    /// </summary>
    public void SynchronizeDestination(string destination) => currentDestination = destination;

    private async Task NavigateAsync(string destination)
    {
        if (await CanLeaveAsync())
            await RaiseAsync(destination);
    }

    private Task RaiseAsync(string destination)
    {
        currentDestination = destination;
        return NavigationRequested?.Invoke(destination) ?? Task.CompletedTask;
    }

    private sealed class GuardRegistration(Action remove) : IDisposable
    {
        public void Dispose() => remove();
    }
}
