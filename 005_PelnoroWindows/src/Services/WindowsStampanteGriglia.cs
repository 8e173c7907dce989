using System.Linq;
using System.Printing;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Pelnoro.UI.Services;

namespace Pelnoro.Windows.Services;

/// <summary>
/// Stampanti e caratteri di Windows; la stampa passa dall'API di WebView2 sulla pagina mostrata.
/// </summary>
public sealed class WindowsStampanteGriglia(Func<CoreWebView2> webView) : IStampanteGriglia
{
    private const double MillimetriPerPixel = 25.4 / 96;

    public StampantiDisponibili Elenca()
    {
        using LocalPrintServer server = new();
        string[] nomi = server
            .GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections])
            .Select(coda => coda.FullName)
            .Order(StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        string? predefinita;
        try
        {
            predefinita = LocalPrintServer.GetDefaultPrintQueue().FullName;
        }
        catch (PrintQueueException)
        {
            // No default printer is set.
            predefinita = null;
        }

        return new StampantiDisponibili(predefinita, nomi);
    }

    public string[] ElencaCaratteri() => Fonts.SystemFontFamilies
        .Select(famiglia => famiglia.Source)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Order(StringComparer.CurrentCultureIgnoreCase)
        .ToArray();

    /// <summary>
    /// Margins in millimetres, measured on the printer's default paper turned to the given
    /// orientation. Zero when the driver does not report the imageable area.
    /// </summary>
    public MarginiStampante AreaNonStampabile(string nome, bool orizzontale)
    {
        using LocalPrintServer server = new();
        PrintQueue? coda = server
            .GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections])
            .FirstOrDefault(item => string.Equals(item.FullName, nome, StringComparison.OrdinalIgnoreCase));
        if (coda is null) return new MarginiStampante(0, 0, 0, 0);

        PrintTicket ticket = coda.DefaultPrintTicket.Clone();
        ticket.PageOrientation = orizzontale ? PageOrientation.Landscape : PageOrientation.Portrait;
        // The capabilities are reported for the ticket's orientation, so width and height already
        // follow it.
        PrintCapabilities capacita = coda.GetPrintCapabilities(ticket);
        PageImageableArea? area = capacita.PageImageableArea;
        if (area is null || capacita.OrientedPageMediaWidth is not { } larghezza
            || capacita.OrientedPageMediaHeight is not { } altezza)
        {
            return new MarginiStampante(0, 0, 0, 0);
        }

        return new MarginiStampante(
            Top: area.OriginHeight * MillimetriPerPixel,
            Right: Math.Max(0, larghezza - area.OriginWidth - area.ExtentWidth) * MillimetriPerPixel,
            Bottom: Math.Max(0, altezza - area.OriginHeight - area.ExtentHeight) * MillimetriPerPixel,
            Left: area.OriginWidth * MillimetriPerPixel);
    }

    public async Task StampaAsync(string nome, ModalitaStampa modalita)
    {
        // Read at print time: the web view exists only once it has initialised.
        CoreWebView2 core = webView()
            ?? throw new InvalidOperationException("L'anteprima di stampa non è ancora pronta.");
        CoreWebView2PrintSettings impostazioni = core.Environment.CreatePrintSettings();
        impostazioni.PrinterName = nome;
        impostazioni.Orientation = modalita.Orizzontale
            ? CoreWebView2PrintOrientation.Landscape
            : CoreWebView2PrintOrientation.Portrait;
        impostazioni.ColorMode = modalita.Monocromatica
            ? CoreWebView2PrintColorMode.Grayscale
            : CoreWebView2PrintColorMode.Color;
        // The grid's cell colours are backgrounds.
        impostazioni.ShouldPrintBackgrounds = true;

        CoreWebView2PrintStatus esito = await core.PrintAsync(impostazioni);
        if (esito == CoreWebView2PrintStatus.PrinterUnavailable)
            throw new InvalidOperationException($"La stampante '{nome}' non è disponibile.");
        if (esito != CoreWebView2PrintStatus.Succeeded)
            throw new InvalidOperationException("WebView2 non ha completato la stampa.");
    }
}
