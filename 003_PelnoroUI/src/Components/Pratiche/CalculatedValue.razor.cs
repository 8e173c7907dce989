using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelnoro.UI.Components.Pratiche;

/// <summary>
/// Valore calcolato e fisso, visibile ma non editabile.
/// </summary>
public class CalculatedValue : ComponentBase
{
    /// <summary>
    /// Etichetta del campo.
    /// </summary>
    [Parameter, EditorRequired] public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Valore da mostrare.
    /// </summary>
    [Parameter] public string Value { get; set; } = "—";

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
        // The dash default applies only when the parent omits Value. A passed empty string renders
        // an empty output.
        builder.AddContent(6, Value);
        builder.CloseElement();
        builder.CloseElement();
    }
}
