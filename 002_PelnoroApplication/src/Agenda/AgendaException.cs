/*
 * Reads a Kleos agenda export, given as .xlsx bytes, into one record per non-blank row, and raises
 * AgendaException with an Italian message whenever the file is rejected. Leggi checks the byte
 * size and the unpacked size, then opens the workbook. It takes the first sheet whose header row
 * holds all required columns, compared case-insensitively after trimming. LeggiRighe reads each
 * row up to the header width into its fascicolo, oggetto, deadline and normalized state, plus
 * every cell as a title and value pair. The deadline comes from a date written inside Oggetto when
 * one parses, otherwise from the "Ultimo giorno" cell.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Pelnoro.Shared.Agenda;

namespace Pelnoro.Application.Agenda;

/// <summary>
/// Conflitto defaults to false; the message is passed to Exception unchanged.
/// </summary>
public sealed class AgendaException(string message, bool conflitto = false) : Exception(message)
{
    public bool Conflitto { get; } = conflitto;
}

/// <summary>
/// Numero is the sheet row number, counting blank rows too; Campi holds every header column of that
/// row.
/// </summary>
internal sealed record AgendaRigaKleos(
    int Numero,
    string Cliente,
    AgendaDatiImportDto Dati,
    IReadOnlyList<AgendaCampoExcelDto> Campi);

internal static partial class AgendaKleosReader
{
    /// <summary>
    /// Cap on the summed uncompressed sizes of the package entries: 52428800 bytes, which is 50
    /// MiB.
    /// </summary>
    private const long MaxFileEspanso = 52428800L;
    private static readonly CultureInfo Italiana = CultureInfo.GetCultureInfo("it-IT");
    private static readonly string[] ColonneRichieste = ["Ultimo giorno", "Oggetto", "Stato", "Cliente", "Fascicolo"];

    /// <summary>
    /// Opens the Kleos workbook within the size limits and reads the first sheet whose header row
    /// holds every required column.
    /// </summary>
    public static IReadOnlyList<AgendaRigaKleos> Leggi(byte[] file)
    {
        if (file is null || file.Length == 0 || file.Length > AgendaImportLimiti.MaxFileBytes)
            throw new AgendaException($"Scegli un file Excel di al massimo {AgendaImportLimiti.MaxFileBytes / 1048576} MB.");
        XLWorkbook cartella;
        try
        {
            // The expanded size is checked before ClosedXML loads the package, so a small file
            // that unpacks into a huge one is refused.
            using (var zip = new System.IO.Compression.ZipArchive(new MemoryStream(file), System.IO.Compression.ZipArchiveMode.Read))
            {
                if (zip.Entries.Sum(voce => voce.Length) > MaxFileEspanso)
                    throw new AgendaException("Il file Excel è troppo grande.");
            }
            cartella = new XLWorkbook(new MemoryStream(file));
        }
        catch (Exception ex) when (ex is not AgendaException)
        {
            throw new AgendaException("Il file non è un Excel valido (.xlsx).");
        }

        using (cartella)
        {
            string[]? primeIntestazioni = null;
            foreach (var foglio in cartella.Worksheets)
            {
                // Header width is the last used cell of row 1; an empty row gives 0 columns and so
                // never matches.
                var ultimaColonna = foglio.Row(1).LastCellUsed()?.Address.ColumnNumber ?? 0;
                var intestazioni = Enumerable.Range(1, ultimaColonna).Select(colonna => Testo(foglio.Cell(1, colonna)).Trim()).ToArray();
                primeIntestazioni ??= intestazioni;
                if (ColonneRichieste.All(nome => intestazioni.Contains(nome, StringComparer.OrdinalIgnoreCase)))
                    return LeggiRighe(foglio, intestazioni);
            }

            // Missing names are reported against the first sheet only; with no sheets at all, all
            // five are listed.
            var mancanti = ColonneRichieste.Where(nome => primeIntestazioni?.Contains(nome, StringComparer.OrdinalIgnoreCase) != true);
            throw new AgendaException($"Nel file mancano le colonne: {string.Join(", ", mancanti)}.");
        }
    }

    private static List<AgendaRigaKleos> LeggiRighe(IXLWorksheet foglio, string[] intestazioni)
    {
        int Colonna(string nome) => Array.FindIndex(intestazioni, titolo => nome.Equals(titolo, StringComparison.OrdinalIgnoreCase)) + 1;
        // A sheet with no used row gives 1, so the loop is skipped and the no-rows error follows.
        // The row limit counts every row below the header, blank ones included.
        var ultimaRiga = foglio.LastRowUsed()?.RowNumber() ?? 1;
        if (ultimaRiga - 1 > AgendaImportLimiti.MaxRighe) throw new AgendaException($"Il file supera il limite di {AgendaImportLimiti.MaxRighe:N0} righe.");
        var colFascicolo = Colonna("Fascicolo");
        var colOggetto = Colonna("Oggetto");
        var colStato = Colonna("Stato");
        var colCliente = Colonna("Cliente");
        var colTermine = Colonna("Ultimo giorno");
        var righe = new List<AgendaRigaKleos>();
        for (var riga = 2; riga <= ultimaRiga; riga++)
        {
            var foglioRiga = foglio.Row(riga);
            var valori = intestazioni.Select((_, indice) => Testo(foglioRiga.Cell(indice + 1))).ToArray();
            if (valori.All(string.IsNullOrWhiteSpace)) continue;
            var oggetto = valori[colOggetto - 1].Trim();
            var stato = AgendaStati.Normalizza(valori[colStato - 1]);
            // A date found in Oggetto wins over the Ultimo giorno cell, which is read only when
            // the text yields none.
            var dati = new AgendaDatiImportDto(
                valori[colFascicolo - 1].Trim(),
                valori[colOggetto - 1].Trim(),
                TrovaTermine(oggetto) ?? LeggiData(foglioRiga.Cell(colTermine)),
                // A "Non eseguita" row keeps its state; only an unknown state is null and goes to
                // review.
                stato!);
            var campi = intestazioni.Select((titolo, indice) => new AgendaCampoExcelDto(
                titolo.Length > 0 ? titolo : $"Colonna {indice + 1}", valori[indice])).ToArray();
            righe.Add(new(riga, valori[colCliente - 1].Trim(), dati, campi));
        }
        if (righe.Count == 0) throw new AgendaException("L’Excel non contiene righe da importare.");
        return righe;
    }

    /// <summary>
    /// Formula cells give their cached result rather than a fresh calculation; other cells give
    /// their text as shown in it-IT.
    /// </summary>
    private static string Testo(IXLCell cella)
        => cella.HasFormula ? cella.CachedValue.ToString(Italiana) : cella.GetFormattedString(Italiana);

    private static DateOnly? LeggiData(IXLCell cella)
    {
        // A real date value is used directly; otherwise the cell text is parsed with the Italian
        // culture, and a failed parse gives null.
        var valore = cella.HasFormula ? cella.CachedValue : cella.Value;
        if (valore.IsDateTime) return DateOnly.FromDateTime(valore.GetDateTime());
        return DateOnly.TryParse(Testo(cella), Italiana, DateTimeStyles.AllowWhiteSpaces, out var data) ? data : null;
    }

    private static DateOnly? TrovaTermine(string oggetto)
    {
        // The last "reale" marks where preferred dates start: the last valid date after it is
        // returned, else the last valid date anywhere. For "D1 reale D2 D3" the result is D3; for
        // "D1 D2 reale" it is D2.
        var inizioReale = ParolaReale().Matches(oggetto).LastOrDefault();
        DateOnly? ultimaData = null, dataReale = null;
        foreach (Match match in DateNelTesto().Matches(oggetto))
        {
            if (LeggiDataNelTesto(match) is not { } data) continue;
            ultimaData = data;
            if (inizioReale is not null && match.Index >= inizioReale.Index + inizioReale.Length) dataReale = data;
        }
        return dataReale ?? ultimaData;
    }

    private static DateOnly? LeggiDataNelTesto(Match match)
    {
        if (!match.Groups["anno"].Success)
            return DateOnly.TryParseExact(match.Value, "d MMMM yyyy", Italiana, DateTimeStyles.AllowWhiteSpaces, out var dataEstesa)
                ? dataEstesa : null;
        // The groups hold only digits, so Parse does not fail here; a two-digit year yy becomes
        // 20yy.
        var giorno = int.Parse(match.Groups["giorno"].Value, CultureInfo.InvariantCulture);
        var mese = int.Parse(match.Groups["mese"].Value, CultureInfo.InvariantCulture);
        var anno = int.Parse(match.Groups["anno"].Value, CultureInfo.InvariantCulture);
        if (match.Groups["anno"].Length == 2) anno += 2000;
        // Impossible dates give null and are skipped by the caller; for example, day 31 with month
        // 4 fails because DaysInMonth returns 30.
        if (anno is < 1 or > 9999 || mese is < 1 or > 12 || giorno is < 1 || giorno > DateTime.DaysInMonth(anno, mese))
            return null;
        return new DateOnly(anno, mese, giorno);
    }

    [GeneratedRegex(@"\breale\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ParolaReale();

    /// <summary>
    /// Matches a numeric day, month and year separated by '.', '/' or '-' with a 2- or 4-digit
    /// year, or a day, an Italian month name and a 4-digit year. The lookarounds stop a match from
    /// starting inside a word or number, or from ending just before more digits.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}0-9])(?:(?<giorno>[0-9]{1,2})[./-](?<mese>[0-9]{1,2})[./-](?<anno>[0-9]{4}|[0-9]{2})|[0-9]{1,2}\s+(?:gennaio|febbraio|marzo|aprile|maggio|giugno|luglio|agosto|settembre|ottobre|novembre|dicembre)\s+[0-9]{4})(?![0-9])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DateNelTesto();
}
