using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelnoro.UI.Components.Pratiche;

/// <summary>
/// Data calcolata e fissa, visibile ma non editabile.
/// </summary>
public class CalculatedDate : ComponentBase
{
    /// <summary>
    /// Etichetta del campo.
    /// </summary>
    [Parameter, EditorRequired] public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Data da mostrare.
    /// </summary>
    [Parameter] public DateOnly? Value { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "field calculated-field");
        builder.OpenElement(2, "span");
        builder.AddContent(3, Label);
        builder.CloseElement();
        builder.AddMarkupContent(4, "\r\n    ");
        builder.OpenElement(5, "output");
        // "/" is the culture's date separator, so the separator follows the current culture. A
        // null date shows an em dash.
        builder.AddContent(6, Value?.ToString("dd/MM/yyyy") ?? "—");
        builder.CloseElement();
        builder.CloseElement();
    }
}
