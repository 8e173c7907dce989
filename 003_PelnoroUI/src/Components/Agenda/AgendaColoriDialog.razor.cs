/*
 * Code-behind for a Blazor dialog that edits the agenda colour configuration through a draft,
 * bozza, taken from Configurazione with CopiaPerModifica. After the first render it imports a JS
 * module to open the dialog element. Saving validates the draft, sends it to the agenda service,
 * and passes the saved result to OnSalvati or shows an error message.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Pelnoro.Shared.Agenda;
using Pelnoro.UI.Services;

namespace Pelnoro.UI.Components.Agenda;

public partial class AgendaColoriDialog : ComponentBase
{
    /// <summary>
    /// Built once from the defaults: the background and text colours of every default rule and
    /// state, with duplicates removed ignoring case.
    /// </summary>
    private static readonly string[] Tavolozza = CreaTavolozza();

    private AgendaColori? bozza;

    private ElementReference dialogo;

    private ElementReference tabTermine;

    private ElementReference tabStato;

    private bool mostraStati;

    private bool salvataggio;

    private string? errore;

    [Parameter, EditorRequired]
    public AgendaColori Configurazione { get; set; } = null!;

    [Parameter, EditorRequired]
    public DateOnly Oggi { get; set; }

    [Parameter]
    public EventCallback<AgendaColori> OnSalvati { get; set; }

    [Parameter]
    public EventCallback OnChiudi { get; set; }

    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    [Inject]
    private IAgendaUiService Agenda { get; set; } = null!;

    protected override void OnInitialized()
    {
        bozza = Configurazione.CopiaPerModifica();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            IJSObjectReference modulo = await Js.InvokeAsync<IJSObjectReference>(
                "import",
                "./_content/Pelnoro.UI/agenda-colori.js");
            try
            {
                await modulo.InvokeVoidAsync("apri", dialogo);
            }
            finally
            {
                // Runs even if "apri" throws, so the module reference is always released; the
                // import happens only on the first render.
                await modulo.DisposeAsync();
            }
        }
    }

    private static string[] CreaTavolozza()
    {
        AgendaColori predefiniti = AgendaColori.Predefiniti();
        return predefiniti.Regole
            .Select(r => r.Colori)
            .Concat(predefiniti.Stati.Values)
            .SelectMany(c => new[] { c.Sfondo, c.Testo })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private string DataEsempio(RegolaColoreTermine regola)
    {
        // Picks a sample day offset: 0 if the rule includes today, otherwise A when it is
        // negative, otherwise Da or 0; for example Da=3 with today excluded gives today plus 3
        // days.
        int giorno = regola.Include(0) ? 0 : (regola.A is < 0 ? regola.A.Value : regola.Da ?? 0);
        long numero = (long)Oggi.DayNumber + giorno;
        // The sum is computed as a long and range-checked so out-of-range offsets give the
        // placeholder text instead of failing in FromDayNumber.
        return numero >= 0 && numero <= DateOnly.MaxValue.DayNumber
            ? DateOnly.FromDayNumber((int)numero).ToString("dd/MM/yyyy")
            : "gg/mm/aaaa";
    }

    private void AggiungiRegola()
    {
        // A new rule starts with both bounds null and blue text-on-white colours.
        bozza!.Regole.Add(new RegolaColoreTermine(
            null,
            null,
            new ColoriEtichettaAgenda("#205EB2", "#FFFFFF")));
    }

    private async Task TastieraSchedeAsync(KeyboardEventArgs args)
    {
        switch (args.Key)
        {
            // With only two tabs, both arrows toggle between them.
            case "ArrowLeft" or "ArrowRight":
                mostraStati = !mostraStati;
                break;
            case "Home":
                mostraStati = false;
                break;
            case "End":
                mostraStati = true;
                break;
            default:
                // Other keys leave the selection and focus unchanged.
                return;
        }

        await (mostraStati ? tabStato : tabTermine).FocusAsync();
    }

    private async Task SalvaAsync()
    {
        // Ignored while a save is running or when the draft's Versione is 0.
        if (salvataggio || bozza!.Versione == 0)
        {
            return;
        }

        errore = bozza!.ErroreValidazione();
        if (errore is not null)
        {
            return;
        }

        salvataggio = true;
        try
        {
            UiOperationResult<AgendaColori> risultato = await Agenda.SalvaColoriAsync(bozza);
            if (risultato.Success && risultato.Value is { } salvati)
            {
                await OnSalvati.InvokeAsync(salvati);
            }
            else
            {
                errore = risultato.ErrorMessage ?? "Impossibile salvare i colori dello studio.";
            }
        }
        finally
        {
            // Reset in finally so a failing service call does not block later saves.
            salvataggio = false;
        }
    }
}
