/*
 * Renders a table header cell for a row-selection column. The cell holds a switch that asks the
 * parent, through CambiaFiltro, to toggle "only selected" mode. Right-clicking the cell, or
 * pressing ContextMenu or Shift+F10 on the switch, opens a menu with select-all and deselect-all
 * actions. A full-page backdrop closes the menu. Keyboard focus moves to the first item once the
 * menu has rendered and returns to the switch when the menu closes by key or action. While
 * Disabled is set, the menu cannot open and an open one is closed on the next parameter update.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelnoro.UI.Components.Shared;

public class GridSelectionHeader : ComponentBase
{
    [Parameter] public bool SoloSelezionate { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public EventCallback CambiaFiltro { get; set; }
    [Parameter] public EventCallback SelezionaTutti { get; set; }
    [Parameter] public EventCallback DeselezionaTutti { get; set; }

    private bool menuAperto;
    /// <summary>
    /// One-shot flag so focus moves into the menu once per opening, not on every later re-render
    /// while it stays open.
    /// </summary>
    private bool focusMenu;
    private string? PosizioneMenu;
    /// <summary>
    /// Captured during rendering; seleziona and deseleziona refer to live elements only while the
    /// menu is rendered.
    /// </summary>
    private ElementReference interruttore;
    private ElementReference seleziona;
    private ElementReference deseleziona;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "th");
        builder.AddAttribute(1, "scope", "col");
        builder.AddAttribute(2, "class", "grid-selection-column");
        builder.AddAttribute(3, "aria-label", "Selezione righe");
        builder.AddAttribute(4, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, ApriMenu));
        // Suppresses the browser's own context menu over the header cell.
        builder.AddEventPreventDefaultAttribute(5, "oncontextmenu", true);

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "grid-selection-switch");
        builder.AddAttribute(9, "role", "switch");
        builder.AddAttribute(10, "aria-checked", SoloSelezionate ? "true" : "false");
        builder.AddAttribute(11, "aria-label", "Solo selezionate");
        builder.AddAttribute(12, "aria-haspopup", "menu");
        builder.AddAttribute(13, "aria-expanded", menuAperto ? "true" : "false");
        builder.AddAttribute(14, "title", "Solo selezionate");
        builder.AddAttribute(15, "disabled", Disabled);
        // The switch does not flip SoloSelezionate itself; aria-checked changes only when the
        // parent passes a new value back.
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CambiaFiltro));
        builder.AddAttribute(17, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, TastieraIntestazione));
        builder.AddElementReferenceCapture(18, riferimento => interruttore = riferimento);
        builder.CloseElement();

        if (menuAperto)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "grid-selection-backdrop");
            builder.AddAttribute(21, "aria-hidden", "true");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChiudiMenu));
            builder.AddAttribute(23, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, ChiudiMenu));
            builder.AddEventPreventDefaultAttribute(24, "oncontextmenu", true);
            // The backdrop sits inside the cell, so without stopping propagation a right-click
            // meant to close the menu would bubble to the cell and reopen it.
            builder.AddEventStopPropagationAttribute(25, "oncontextmenu", true);
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n        ");

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "grid-selection-menu");
            builder.AddAttribute(29, "role", "menu");
            builder.AddAttribute(30, "aria-label", "Selezione righe");
            builder.AddAttribute(31, "style", PosizioneMenu);
            builder.AddAttribute(32, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, TastieraMenu));
            builder.AddEventPreventDefaultAttribute(33, "oncontextmenu", true);
            builder.AddEventStopPropagationAttribute(34, "oncontextmenu", true);

            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "type", "button");
            builder.AddAttribute(37, "role", "menuitem");
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelezionaAsync));
            builder.AddElementReferenceCapture(39, riferimento => seleziona = riferimento);
            builder.AddContent(40, "Seleziona tutti");
            builder.CloseElement();
            builder.AddMarkupContent(41, "\r\n            ");

            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "type", "button");
            builder.AddAttribute(44, "role", "menuitem");
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeselezionaAsync));
            builder.AddElementReferenceCapture(46, riferimento => deseleziona = riferimento);
            builder.AddContent(47, "Deseleziona tutti");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    public void ApriMenu(MouseEventArgs args)
    {
        // A right-click at (0, 0), as some keyboard-triggered context menu events report, yields
        // no inline position. Invariant formatting keeps decimals with a dot, e.g. ClientX 120.5
        // gives "--menu-x: 120.5px".
        var posizione = args.ClientX == 0 && args.ClientY == 0
            ? null
            : FormattableString.Invariant($"--menu-x: {args.ClientX}px; --menu-y: {args.ClientY}px");
        ApriMenu(posizione);
    }

    private void ApriMenu(string? posizione)
    {
        if (Disabled)
            return;
        PosizioneMenu = posizione;
        menuAperto = true;
        focusMenu = true;
        // Re-renders explicitly because the public overload may be called by code outside a Blazor
        // event handler, which would not re-render on its own.
        StateHasChanged();
    }

    protected override void OnParametersSet()
    {
        // Closing here means that disabling the header while the menu is open removes the menu on
        // the next render.
        if (Disabled)
            menuAperto = false;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (menuAperto && focusMenu)
        {
            focusMenu = false;
            // Runs after the render that created the menu, so the seleziona reference is
            // populated; true prevents the page from scrolling to the element.
            await seleziona.FocusAsync(true);
        }
    }

    private void TastieraIntestazione(KeyboardEventArgs args)
    {
        // && binds tighter than ||, so either ContextMenu alone or Shift+F10 opens the menu; the
        // cast is needed because a bare null would be ambiguous between the two overloads.
        if (args.Key == "ContextMenu" || args.ShiftKey && args.Key == "F10")
            ApriMenu((string?)null);
    }

    private async Task TastieraMenu(KeyboardEventArgs args)
    {
        switch (args.Key)
        {
            // Tab also closes the menu and returns focus to the switch, so focus is not left on
            // buttons about to be removed.
            case "Escape" or "Tab":
                ChiudiMenu();
                await interruttore.FocusAsync(true);
                break;
            // With only two items, Up and Home both go to the first and Down and End to the last,
            // so no wrapping logic is needed.
            case "ArrowUp" or "Home":
                await seleziona.FocusAsync(true);
                break;
            case "ArrowDown" or "End":
                await deseleziona.FocusAsync(true);
                break;
        }
    }

    private void ChiudiMenu()
    {
        menuAperto = false;
    }

    private Task SelezionaAsync() => EseguiAsync(SelezionaTutti);

    private Task DeselezionaAsync() => EseguiAsync(DeselezionaTutti);

    /// <summary>
    /// Closes the menu before awaiting the parent's action. Focus returns to the switch only if the
    /// action did not disable the header, because a disabled button cannot take focus.
    /// </summary>
    private async Task EseguiAsync(EventCallback operazione)
    {
        ChiudiMenu();
        await operazione.InvokeAsync();
        if (!Disabled)
            await interruttore.FocusAsync(true);
    }
}
