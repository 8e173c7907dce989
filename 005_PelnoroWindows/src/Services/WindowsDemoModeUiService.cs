using Pelnoro.Shared.Amministrazione;
using Pelnoro.UI.Services;

namespace Pelnoro.Windows.Services;

/// <summary>Adapter vuoto per Pelnoro Windows: la modalità demo non è disponibile.</summary>
public sealed class WindowsDemoModeUiService : IDemoModeUiService
{
    public bool CanToggle => false;

    /// <summary>
    /// Fails for every code, matching CanToggle being always false.
    /// </summary>
    public Task<UiOperationResult<DemoModeStatusDto>> ToggleAsync(string code) =>
        Task.FromResult(UiOperationResult<DemoModeStatusDto>.Failed(
            "La modalità demo non è disponibile in Pelnoro Windows."));
}
