using System.Globalization;
using Microsoft.AspNetCore.Components;
using Pelnoro.UI.Services;

namespace Pelnoro.UI.Components.Shared;

/// <summary>
/// Print preview of a grid: loads every row through Carica, shows them as they will be printed and
/// prints the page through IStampanteGriglia on the chosen printer.
/// </summary>
public partial class AnteprimaStampaGriglia : ComponentBase, IDisposable
{
    private readonly CancellationTokenSource annullamento = new();
    private StampantiDisponibili stampanti = new(null, []);
    private string[] caratteri = [];
    private string? stampante;
    private string? carattere;
    private MarginiStampante? margini;
    private bool orizzontale;
    private bool monocromatica;
    private bool stampa;
    private List<RigaStampa>? righe;
    private string? errore;

    /// <summary>Name of the printed list ("pratiche", "scadenze"), also a style hook.</summary>
    [Parameter, EditorRequired] public string Elenco { get; set; } = string.Empty;
    [Parameter, EditorRequired] public string Titolo { get; set; } = string.Empty;
    [Parameter, EditorRequired] public IReadOnlyList<ColonnaStampa> Colonne { get; set; } = [];
    [Parameter, EditorRequired] public Func<CancellationToken, Task<List<RigaStampa>>> Carica { get; set; } = null!;
    [Parameter] public bool Orizzontale { get; set; }
    [Parameter] public EventCallback Chiudi { get; set; }

    [Inject] private IStampanteGriglia Stampante { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        orizzontale = Orizzontale;
        stampanti = Stampante.Elenca();
        stampante = stampanti.Predefinita is { } predefinita && stampanti.Nomi.Contains(predefinita)
            ? predefinita
            : stampanti.Nomi.FirstOrDefault();
        caratteri = Stampante.ElencaCaratteri();
        carattere = caratteri.FirstOrDefault();
        AggiornaMargini();
        try
        {
            righe = await Carica(annullamento.Token);
        }
        catch (OperationCanceledException) when (annullamento.IsCancellationRequested)
        {
        }
        catch (InvalidOperationException ex)
        {
            // StampaGriglia and the callers' loaders report a changed list or a failed search
            // this way; the message tells the user to reopen the preview.
            errore = ex.Message;
        }
    }

    /// <summary>
    /// The non-printable area depends on the printer and the orientation, so it is asked again
    /// after either changes.
    /// </summary>
    private void AggiornaMargini()
        => margini = stampante is null ? null : Stampante.AreaNonStampabile(stampante, orizzontale);

    private void CambiaStampante(ChangeEventArgs e)
    {
        stampante = e.Value?.ToString();
        AggiornaMargini();
    }

    private void CambiaOrientamento(ChangeEventArgs e)
    {
        orizzontale = e.Value?.ToString() == "orizzontale";
        AggiornaMargini();
    }

    private async Task StampaAsync()
    {
        if (stampante is null || righe is null) return;
        stampa = true;
        errore = null;
        try
        {
            await Stampante.StampaAsync(stampante, new ModalitaStampa(orizzontale, monocromatica));
        }
        catch (Exception ex)
        {
            errore = "Stampa non riuscita: " + ex.Message;
        }
        finally
        {
            stampa = false;
        }
    }

    private Task ChiudiAsync()
    {
        annullamento.Cancel();
        return Chiudi.InvokeAsync();
    }

    /// <summary>Margins are millimetres; without a printer the sheet keeps 10 mm on each side.</summary>
    private string Margini => margini is null
        ? "10mm"
        : string.Create(CultureInfo.InvariantCulture, $"{margini.Top}mm {margini.Right}mm {margini.Bottom}mm {margini.Left}mm");

    private string RegolaPagina => $"<style>@page {{ size: A4 {(orizzontale ? "landscape" : "portrait")}; margin: {Margini}; }}</style>";

    private string StileFoglio => carattere is null
        ? $"--print-margin: {Margini}"
        : $"--print-margin: {Margini}; font-family: '{carattere.Replace("'", "")}', sans-serif";

    private string Larghezza(ColonnaStampa colonna)
    {
        var totale = Colonne.Sum(c => c.Peso);
        return totale <= 0
            ? string.Empty
            : string.Create(CultureInfo.InvariantCulture, $"width: {colonna.Peso * 100.0 / totale:0.##}%");
    }

    private static string? Colori(CellaStampa cella)
    {
        var stile = (cella.ColoreSfondo is null ? null : $"background-color: {cella.ColoreSfondo};")
            + (cella.ColoreTesto is null ? null : $"color: {cella.ColoreTesto};");
        return stile.Length == 0 ? null : stile;
    }

    public void Dispose()
    {
        annullamento.Cancel();
        annullamento.Dispose();
    }
}
