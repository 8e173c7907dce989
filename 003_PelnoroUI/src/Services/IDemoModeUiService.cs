/*
 * Lets the UI check whether demo mode can be toggled, then toggle it with a code.
 */
using Pelnoro.Shared.Amministrazione;

namespace Pelnoro.UI.Services;

public interface IDemoModeUiService
{
    bool CanToggle { get; }
    Task<UiOperationResult<DemoModeStatusDto>> ToggleAsync(string code);
}
