/*
 * Holds the current UI theme code, applies it in the browser through a JavaScript call, raises
 * Changed, and reads or saves the choice through the user-preferences service. SynchronizeAsync
 * loads the stored preference and applies it. ChangeAsync checks the code, applies it locally and
 * then saves it, so the new theme shows even when saving fails.
 */
using Microsoft.JSInterop;
using Pelnoro.Shared.Preferenze;

namespace Pelnoro.UI.Services;

public sealed class ThemeService
{
  private readonly IJSRuntime jsRuntime;
  private readonly IPreferenzeUiService preferenzeUiService;

  public ThemeService( IJSRuntime jsRuntime, IPreferenzeUiService preferenzeUiService )
  {
    this.jsRuntime = jsRuntime;
    this.preferenzeUiService = preferenzeUiService;
    // This default stays until a stored or chosen code is applied.
    CurrentTheme = "blu-istituzionale";
  }

  public string CurrentTheme { get; private set; }
  public event Action? Changed;

  public async Task<UiOperationResult<PreferenzeUtenteDto>> SynchronizeAsync()
  {
    var result = await preferenzeUiService.GetAsync();
    if ( !result.Success || result.Value is null )
      return result;

    await ApplyLocalAsync( result.Value.CodiceTema );
    return result;
  }

  public async Task<UiOperationResult<PreferenzeUtenteDto>> ChangeAsync( string codiceTema )
  {
    if ( !TemiPelnoro.Codici.Contains( codiceTema ) )
      return UiOperationResult<PreferenzeUtenteDto>.Failed( "Tema non valido." );

    await ApplyLocalAsync( codiceTema );
    var result = await preferenzeUiService.UpdateAsync(
      new AggiornaPreferenzeUtenteRequest { CodiceTema = codiceTema } );
    return result.Success
      ? result
      : UiOperationResult<PreferenzeUtenteDto>.Failed( result.ErrorMessage ?? "Impossibile salvare il tema." );
  }

  private async Task ApplyLocalAsync( string codiceTema )
  {
    // An unknown stored code falls back to the default instead of reaching the browser.
    CurrentTheme = TemiPelnoro.Codici.Contains( codiceTema ) ? codiceTema : "blu-istituzionale";
    await jsRuntime.InvokeVoidAsync( "pelnoroTheme.apply", CurrentTheme );
    Changed?.Invoke();
  }
}
