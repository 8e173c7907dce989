using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelnoro.UI.Components.Pratiche;

/// <summary>
/// Campo data compatto per schermi desktop.
/// </summary>
public class DateField : ComponentBase
{
    /// <summary>
    /// Etichetta visibile.
    /// </summary>
    [Parameter, EditorRequired] public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Valore corrente.
    /// </summary>
    [Parameter] public DateOnly? Value { get; set; }

    /// <summary>
    /// Aggiornamento del valore.
    /// </summary>
    [Parameter] public EventCallback<DateOnly?> ValueChanged { get; set; }

    /// <summary>
    /// Espressione di binding per validazione.
    /// </summary>
    [Parameter] public Expression<Func<DateOnly?>>? ValueExpression { get; set; }

    /// <summary>
    /// Indica se il campo è disattivato.
    /// </summary>
    [Parameter] public bool Disabled { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // InputDate requires a ValueExpression. Without a parent binding, this fallback points at
        // this component's own property, so validation messages do not attach to any form field.
        Expression<Func<DateOnly?>> ownValueExpression = () => Value;

        // Wrapping the input in the label associates them without needing an id.
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "field");
        builder.OpenElement(2, "span");
        builder.AddContent(3, Label);
        builder.CloseElement();
        builder.AddMarkupContent(4, "\r\n    ");
        builder.OpenComponent<InputDate<DateOnly?>>(5);
        builder.AddComponentParameter(6, "Value", Value);
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<DateOnly?>(this, ValueChanged));
        builder.AddComponentParameter(8, "ValueExpression", ValueExpression ?? ownValueExpression);
        // InputDate has no Disabled parameter, so this goes through as an HTML attribute on the
        // input.
        builder.AddComponentParameter(9, "disabled", Disabled);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
