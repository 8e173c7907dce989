/*
 * Specialises FiltroMultiplo for AnagraficaOption lists, using Oid as the selection key and Text
 * as the label, with the fixed label "Posizione" and the wide menu. Value, ValueChanged and
 * Disabled are passed straight through, so binding to this component behaves like binding to the
 * inner filter.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Pelnoro.UI.Components.Pratiche;

namespace Pelnoro.UI.Components.Shared;

public class FiltroPosizione : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<AnagraficaOption> Posizioni { get; set; } = [];
    [Parameter] public int[] Value { get; set; } = [];
    [Parameter] public EventCallback<int[]> ValueChanged { get; set; }
    [Parameter] public string TestoTutte { get; set; } = "Tutte";
    [Parameter] public bool Disabled { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FiltroMultiplo<AnagraficaOption, int>>(0);
        builder.AddComponentParameter(1, "Label", "Posizione");
        builder.AddComponentParameter(2, "Opzioni", Posizioni);
        builder.AddComponentParameter(3, "Chiave", new Func<AnagraficaOption, int>(p => p.Oid));
        builder.AddComponentParameter(4, "Testo", new Func<AnagraficaOption, string>(p => p.Text));
        builder.AddComponentParameter(5, "TestoTutti", TestoTutte);
        builder.AddComponentParameter(6, "Largo", true);
        builder.AddComponentParameter(7, "Value", Value);
        // Wrapping the parent's callback with this component as receiver lets the inner filter
        // report a new array straight to whoever bound Value here.
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<int[]>(this, ValueChanged));
        builder.AddComponentParameter(9, "Disabled", Disabled);
        builder.CloseComponent();
    }
}
