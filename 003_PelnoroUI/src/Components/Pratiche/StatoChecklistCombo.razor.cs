/*
 * Presents three boolean status filters (active, archived, deleted) as one multi-select
 * FiltroMultiplo over fixed string options. MostraEliminate decides whether "Eliminate" is offered
 * at all. The flags are turned into the selected array for display. A new selection is split back
 * into per-flag change callbacks, followed by SelectionChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Pelnoro.UI.Components.Shared;

namespace Pelnoro.UI.Components.Pratiche;

public class StatoChecklistCombo : ComponentBase
{
    [Parameter] public string Label { get; set; } = "Stato";
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool MostraEliminate { get; set; } = true;
    [Parameter] public bool Attive { get; set; }
    [Parameter] public bool Archiviate { get; set; }
    [Parameter] public bool Eliminate { get; set; }
    [Parameter] public EventCallback<bool> AttiveChanged { get; set; }
    [Parameter] public EventCallback<bool> ArchiviateChanged { get; set; }
    [Parameter] public EventCallback<bool> EliminateChanged { get; set; }
    [Parameter] public EventCallback SelectionChanged { get; set; }

    /// <summary>
    /// The option strings double as keys and labels, so StatiSelezionati and CambiaStatiAsync must
    /// use the same spelling.
    /// </summary>
    private static readonly string[] StatiAgenda = ["Attive", "Archiviate"];
    private static readonly string[] StatiPratiche = ["Attive", "Archiviate", "Eliminate"];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FiltroMultiplo<string, string>>(0);
        builder.AddComponentParameter(1, "Label", Label);
        builder.AddComponentParameter(2, "Opzioni", MostraEliminate ? StatiPratiche : StatiAgenda);
        // Each option is its own key and display text.
        builder.AddComponentParameter(3, "Chiave", (Func<string, string>)(s => s));
        builder.AddComponentParameter(4, "Testo", (Func<string, string>)(s => s));
        builder.AddComponentParameter(5, "TestoTutti", "Tutto");
        builder.AddComponentParameter(6, "MostraTutti", false);
        builder.AddComponentParameter(7, "Disabled", Disabled);
        builder.AddComponentParameter(8, "Value", StatiSelezionati());
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string[]>(this, CambiaStatiAsync));
        builder.CloseComponent();
    }

    private string[] StatiSelezionati()
    {
        var selezionati = new List<string>(3);
        if (Attive) selezionati.Add("Attive");
        if (Archiviate) selezionati.Add("Archiviate");
        // While "Eliminate" is hidden, its flag is never shown as selected.
        if (MostraEliminate && Eliminate) selezionati.Add("Eliminate");
        return [.. selezionati];
    }

    /// <summary>
    /// Raises a change callback only for flags that differ, and always raises SelectionChanged
    /// afterwards. Going from Attive alone to Attive plus Archiviate raises ArchiviateChanged(true)
    /// and then SelectionChanged.
    /// </summary>
    private async Task CambiaStatiAsync(string[] valori)
    {
        var attive = valori.Contains("Attive");
        var archiviate = valori.Contains("Archiviate");
        var eliminate = valori.Contains("Eliminate");
        if (Attive != attive) await AttiveChanged.InvokeAsync(attive);
        if (Archiviate != archiviate) await ArchiviateChanged.InvokeAsync(archiviate);
        if (MostraEliminate && Eliminate != eliminate) await EliminateChanged.InvokeAsync(eliminate);
        await SelectionChanged.InvokeAsync();
    }
}
