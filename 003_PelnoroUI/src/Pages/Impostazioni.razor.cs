/*
 * Renders a settings page where the signed-in user picks one of four fixed visual themes, shown as
 * clickable cards with a miniature preview and colour swatches. Clicking a card hands its code to
 * ThemeService.ChangeAsync, and the outcome is shown as a success or error banner above the grid.
 * The card marked as active always comes from ThemeService.CurrentTheme, not from local state. The
 * component subscribes to ThemeService.Changed when initialized and unsubscribes on Dispose, so a
 * theme switch made elsewhere also re-renders this page.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelnoro.UI.Services;


namespace Pelnoro.UI.Pages;

[Authorize]
[Route("/impostazioni")]
public class Impostazioni : ComponentBase, IDisposable
{
    /// <summary>
    /// Banner text from the last save attempt; null or whitespace hides the banner entirely.
    /// </summary>
    private string? message;
    /// <summary>
    /// Chooses the banner's "error" or "success" class; only meaningful while message is non-blank.
    /// </summary>
    private bool saveFailed;
    /// <summary>
    /// True while ChangeAsync is awaited; it disables every theme button so a second choice cannot
    /// start mid-save.
    /// </summary>
    private bool saving;

    [Inject] private ThemeService ThemeService { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Impostazioni - Pelnoro")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, " ");

        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "class", "content-panel settings-page");
        builder.AddMarkupContent(6,
            "<header class=\"page-heading\"><div><span class=\"eyebrow\">Preferenze</span> "
            + "<h1>Impostazioni</h1> "
            + "<p class=\"muted\">Scegli l'aspetto di Pelnoro. La preferenza viene applicata a tutte le pagine.</p></div></header>");

        if (!string.IsNullOrWhiteSpace(message))
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "settings-message " + (saveFailed ? "error" : "success"));
            builder.AddContent(9, message);
            builder.CloseElement();
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "theme-grid");
        // The sequence numbers 12 to 40 repeat on every iteration; Blazor's diffing matches
        // repeated frames by position within the loop.
        foreach (var theme in Themes)
        {
            // Selection is recomputed from the service on each render, so it follows the service
            // even when another component changes the theme.
            var selected = ThemeService.CurrentTheme == theme.Code;

            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            // When not selected the class is just "theme-card " with a trailing space, since
            // concatenating null adds nothing.
            builder.AddAttribute(14, "class", "theme-card " + (selected ? "selected" : null));
            builder.AddAttribute(15, "aria-pressed", selected ? "true" : "false");
            // Blazor omits a boolean attribute when the value is false, so the button is enabled
            // outside a save.
            builder.AddAttribute(16, "disabled", saving);
            // The foreach variable is scoped per iteration, so each button's lambda captures its
            // own theme code.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectThemeAsync(theme.Code)));

            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "theme-preview");
            // PreviewStyle sets CSS custom properties on the preview span, which the preview's
            // child elements are expected to read.
            builder.AddAttribute(20, "style", theme.PreviewStyle);
            builder.AddMarkupContent(21,
                "<span class=\"theme-preview-header\"><span class=\"theme-preview-brand\">P</span> "
                + "<span class=\"theme-preview-menu\">☰</span></span> ");
            builder.AddMarkupContent(22,
                "<span class=\"theme-preview-body\"><span class=\"theme-preview-line wide\"></span> "
                + "<span class=\"theme-preview-line\"></span> "
                + "<span class=\"theme-preview-panels\"><span></span> <span></span></span></span>");
            builder.CloseElement();
            builder.AddMarkupContent(23, " ");

            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "theme-card-copy");
            builder.OpenElement(26, "strong");
            builder.AddContent(27, theme.Name);
            builder.CloseElement();
            builder.AddMarkupContent(28, " ");
            builder.OpenElement(29, "small");
            builder.AddContent(30, theme.Description);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(31, " ");

            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "theme-swatches");
            builder.AddAttribute(34, "aria-hidden", "true");
            // One empty span per entry in Colors, each painted through an inline background style.
            foreach (var color in theme.Colors)
            {
                builder.OpenElement(35, "span");
                builder.AddAttribute(36, "style", "background:" + color);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(37, " ");

            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "theme-selection");
            builder.AddContent(40, selected ? "Tema attivo" : "Usa questo tema");
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        ThemeService.Changed += ThemeChanged;
    }

    /// <summary>
    /// Blazor re-renders once when this handler first yields at the await, showing disabled buttons
    /// and no banner, and again when it completes, showing the result banner.
    /// </summary>
    private async Task SelectThemeAsync(string code)
    {
        saving = true;
        message = null;
        saveFailed = false;
        try
        {
            var result = await ThemeService.ChangeAsync(code);
            // On failure the banner shows result.ErrorMessage; if that is null or blank, no banner
            // is rendered even though saveFailed is true.
            saveFailed = !result.Success;
            message = result.Success
                ? "Tema applicato e salvato."
                : result.ErrorMessage;
        }
        finally
        {
            // Reset in finally so the buttons re-enable even if ChangeAsync throws; the exception
            // still propagates to the event pipeline.
            saving = false;
        }
    }

    /// <summary>
    /// The Changed event may be raised outside the renderer's synchronization context, so the
    /// re-render is marshalled through InvokeAsync.
    /// </summary>
    private void ThemeChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removing the handler stops the service from holding a reference to this component and
    /// calling StateHasChanged after disposal.
    /// </summary>
    public void Dispose() => ThemeService.Changed -= ThemeChanged;

    /// <summary>
    /// Static and shared across instances; Code must match the values ThemeService.CurrentTheme
    /// reports for the active-card check to work.
    /// </summary>
    private static readonly ThemeOption[] Themes =
    {
        new(
            "blu-istituzionale",
            "Blu istituzionale",
            "Pulito, autorevole e adatto al lavoro quotidiano.",
            new[] { "#173e67", "#3c83bf", "#e6f2fc" },
            "--preview-header:#173e67;--preview-accent:#3c83bf;--preview-bg:#f1f5f9;--preview-surface:#ffffff;--preview-soft:#e7f3fb"),
        new(
            "petrolio-sabbia",
            "Petrolio e sabbia",
            "Caldo e professionale, con contrasti più morbidi.",
            new[] { "#155252", "#c3823c", "#efe5d3" },
            "--preview-header:#155252;--preview-accent:#c3823c;--preview-bg:#f4f1e9;--preview-surface:#fffdfa;--preview-soft:#f1e7d7"),
        new(
            "grafite-ametista",
            "Grafite e ametista",
            "Sobrio e contemporaneo, con accenti viola.",
            new[] { "#34313f", "#7358a5", "#eee9f7" },
            "--preview-header:#34313f;--preview-accent:#7358a5;--preview-bg:#f3f1f6;--preview-surface:#ffffff;--preview-soft:#eee8f7"),
        new(
            "terracotta-albicocca",
            "Terracotta e albicocca",
            "La variante arancione tenue, accogliente e luminosa.",
            new[] { "#ad5b35", "#cf7b4d", "#f9dcc7" },
            "--preview-header:#ad5b35;--preview-accent:#cf7b4d;--preview-bg:#f8f1ea;--preview-surface:#fffdfb;--preview-soft:#f9dcc7")
    };

    private sealed record ThemeOption(
        string Code,
        string Name,
        string Description,
        string[] Colors,
        string PreviewStyle);
}
