/*
 * Renders a labelled multi-select dropdown. It has a trigger button that sums up the current
 * selection and, unless disabled, a popover menu of toggle buttons: one per option, plus an
 * optional "all" button that clears the selection. OnParametersSet rebuilds the rows, the selected
 * set, the summary text and the abbreviated names, and BuildRenderTree only reads them. Clicks
 * never change Value locally; they raise ValueChanged with a new array, so the display changes
 * only when the parent passes the new array back. A companion JavaScript module is imported after
 * the first render.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Pelnoro.UI.Components.Shared;

/// <summary>
/// TOpzione is the caller's option item, mapped through Chiave and Testo; TValore is the key that
/// selection, hashing and equality use, with the default equality comparer.
/// </summary>
public class FiltroMultiplo<TOpzione, TValore> : ComponentBase
{
    [Parameter, EditorRequired] public string Label { get; set; } = "";
    [Parameter, EditorRequired] public IReadOnlyList<TOpzione> Opzioni { get; set; } = [];
    [Parameter, EditorRequired] public Func<TOpzione, TValore> Chiave { get; set; } = default!;
    [Parameter, EditorRequired] public Func<TOpzione, string> Testo { get; set; } = default!;
    [Parameter] public TValore[] Value { get; set; } = [];
    [Parameter] public EventCallback<TValore[]> ValueChanged { get; set; }
    [Parameter] public string TestoTutti { get; set; } = "Tutti";
    [Parameter] public bool MostraTutti { get; set; } = true;
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool Largo { get; set; }
    [Inject] private IJSRuntime Js { get; set; } = default!;

    /// <summary>
    /// Generated once per instance, so the trigger's popovertarget always matches the menu's id
    /// even with several filters on one page; format N gives 32 hex digits with no hyphens.
    /// </summary>
    private readonly string menuId = $"filtro-{Guid.NewGuid():N}";
    private List<(TValore Valore, string Testo)> righe = [];
    private HashSet<TValore> selezionati = [];
    private string[] nomiBrevi = [];
    /// <summary>
    /// True only when the "all" button is hidden and the selected count equals the number of
    /// options, e.g. MostraTutti false, 3 options, 3 selected, so the trigger shows TestoTutti
    /// instead of listing names.
    /// </summary>
    private bool TutteSelezionate => !MostraTutti && selezionati.Count > 0 &&
        selezionati.Count == Opzioni.Count;
    private string dettaglio = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "state-filter state-checklist-combo");

        builder.OpenElement(2, "span");
        builder.AddContent(3, Label);
        builder.CloseElement();
        builder.AddMarkupContent(4, "\r\n    ");

        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "class", "state-checklist-trigger state-multiselect-trigger");
        builder.AddAttribute(8, "popovertarget", menuId);
        builder.AddAttribute(9, "disabled", Disabled);
        builder.AddAttribute(10, "title", dettaglio);
        builder.AddAttribute(11, "aria-label", $"{Label}: {dettaglio}");
        // Exactly two short names exist only when at least two options are selected and
        // TutteSelezionate is false; the ellipsis signals that further selected names are hidden.
        if (nomiBrevi.Length == 2)
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "filter-summary-multiple");
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "filter-summary-name");
            builder.AddContent(16, nomiBrevi[0]);
            builder.CloseElement();
            builder.AddMarkupContent(17, "<span>,&nbsp;</span>\r\n                ");
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "filter-summary-name");
            builder.AddContent(20, nomiBrevi[1]);
            builder.CloseElement();
            if (selezionati.Count > 2)
                builder.AddMarkupContent(21, "<span>, …</span>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(22, "span");
            // The zero-name, one-name and all-selected cases land here: the full dettaglio text,
            // or TestoTutti when every option is selected.
            builder.AddContent(23, TutteSelezionate ? TestoTutti : dettaglio);
            builder.CloseElement();
        }
        builder.AddMarkupContent(24, "<span class=\"dropdown-chevron\" aria-hidden=\"true\"></span>");
        builder.CloseElement();

        // While disabled the menu is not rendered at all, and the trigger also carries the
        // disabled attribute.
        if (!Disabled)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "id", menuId);
            builder.AddAttribute(27, "popover", "auto");
            builder.AddAttribute(28, "class", "state-checklist-menu " + (Largo ? "wide" : null));
            builder.AddAttribute(29, "role", "group");
            builder.AddAttribute(30, "aria-label", Label);
            if (MostraTutti)
            {
                // The "all" button shows as pressed only when Value is empty, because an empty
                // selection is how this component represents "no filter".
                var nessuno = Value.Length == 0;
                builder.OpenElement(31, "button");
                builder.AddAttribute(32, "type", "button");
                builder.AddAttribute(33, "aria-pressed", nessuno ? "true" : "false");
                builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AzzeraAsync));
                builder.AddContent(35, TestoTutti);
                builder.AddContent(36, " ");
                builder.OpenElement(37, "span");
                builder.AddAttribute(38, "aria-hidden", "true");
                builder.AddContent(39, nessuno ? "✓" : null);
                builder.CloseElement();
                builder.CloseElement();
            }
            foreach (var (valore, testo) in righe)
            {
                var selezionato = selezionati.Contains(valore);
                builder.OpenElement(40, "button");
                builder.AddAttribute(41, "type", "button");
                builder.AddAttribute(42, "aria-pressed", selezionato ? "true" : "false");
                // The deconstructed foreach variable is new on each iteration, so each lambda
                // toggles its own row's value.
                builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AlternaAsync(valore)));
                // Keying by value lets the diff keep each button tied to its value when options
                // are added, removed or reordered.
                builder.SetKey(valore);
                builder.AddContent(44, testo);
                builder.AddContent(45, " ");
                builder.OpenElement(46, "span");
                builder.AddAttribute(47, "aria-hidden", "true");
                builder.AddContent(48, selezionato ? "✓" : null);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Duplicates in Value collapse here; the counts and checkmarks therefore reflect distinct
        // values.
        selezionati = Value.ToHashSet();
        righe = Opzioni
            .Select(o => (Chiave(o), Testo(o)))
            .ToList();
        // Selected values that match no option are appended as rows labelled "#" plus the value.
        // For example, Value [7] with option keys 1 and 2 adds (7, "#7"), so the entry stays
        // visible and can be deselected.
        foreach (var residuo in selezionati.Except(righe.Select(r => r.Item1)).ToArray())
            righe.Add((residuo, $"#{residuo}"));
        // Names follow row order (options first, then leftovers), not the order of Value.
        var nomi = righe.Where(r => selezionati.Contains(r.Valore)).Select(r => r.Testo).ToArray();
        // For example, nothing selected gives TestoTutti, or "Nessuno" when the "all" button is
        // hidden, and keys 1 and 3 named "Roma" and "Milano" give "Roma, Milano".
        dettaglio = nomi.Length == 0 ? (MostraTutti ? TestoTutti : "Nessuno") : string.Join(", ", nomi);
        nomiBrevi = nomi.Length > 1 && !TutteSelezionate
            ? [.. nomi.Take(2).Select(Abbrevia)]
            : [];
    }

    /// <summary>
    /// Shortens each whitespace-separated word: the first to 5 text elements, later words to 4,
    /// each followed by a dot. Words containing a digit, or already short, stay whole, so
    /// "Amministrazione centrale" becomes "Ammin. cent.". StringInfo counts text elements, so
    /// surrogate pairs and combining marks are never split.
    /// </summary>
    private static string Abbrevia(string nome)
    {
        var parole = nome.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < parole.Length; i++)
        {
            var massimo = i == 0 ? 5 : 4;
            var info = new StringInfo(parole[i]);
            if (info.LengthInTextElements > massimo && !parole[i].Any(char.IsDigit))
                parole[i] = info.SubstringByTextElements(0, massimo) + ".";
        }
        return string.Join(" ", parole);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Imported only on the first render, so the module loads once per component instance.
        if (firstRender)
            await Js.InvokeVoidAsync("import",
                "./_content/Pelnoro.UI/Components/Shared/FiltroMultiplo.razor.js");
    }

    /// <summary>
    /// Clicking "all" with nothing selected raises no event; otherwise the parent receives an empty
    /// array.
    /// </summary>
    private Task AzzeraAsync() => Value.Length == 0 ? Task.CompletedTask : ValueChanged.InvokeAsync([]);

    private Task AlternaAsync(TValore valore)
    {
        // Membership is checked against the deduplicated set, but the new array is built from
        // Value. Deselecting removes every equal entry and keeps the others in order; selecting
        // appends to the end.
        TValore[] aggiornati = selezionati.Contains(valore)
            ? Value.Where(v => !EqualityComparer<TValore>.Default.Equals(v, valore)).ToArray()
            : [.. Value, valore];
        return ValueChanged.InvokeAsync(aggiornati);
    }
}
