/*
 * Turns a list of agenda deadlines into an in-memory .xlsx file, with one styled row per deadline
 * on an "Agenda" sheet. Crea runs the steps in a fixed order: workbook properties, column widths
 * and titles, header styling, data rows, then an autofilter over the header plus the rows. Only
 * when there is at least one row does it add two more things. These are dropdown validations fed
 * by lists on a hidden "Elenchi" sheet, and conditional formats that color states and the
 * deadlines of not-yet-started rows relative to the given day. The workbook is then serialized to
 * bytes and named after that day.
 */
using ClosedXML.Excel;
using Pelnoro.Shared.Agenda;

namespace Pelnoro.Application.Agenda;

internal static class AgendaExcelExport
{
    private static readonly XLColor Intestazione = XLColor.FromHtml("#DDEBF7");
    private static readonly XLColor Bordo = XLColor.FromHtml("#B7B7B7");
    private static readonly XLColor Alternato = XLColor.FromHtml("#F1F6FB");

    /// <summary>
    /// Array order fixes the column numbers: code below writes columns 2, 5 and 6 by number and the
    /// formulas read $B and $F, so moving an entry breaks them.
    /// </summary>
    private static readonly (string Titolo, double Larghezza)[] Colonne =
    [
        ("#", 9),
        ("Termine reale", 21),
        ("Posizione", 34),
        ("Oggetto", 66),
        ("Responsabile", 30),
        ("Stato", 32)
    ];

    public static ExcelExportFile Crea(
        IReadOnlyList<ScadenzaAgendaDto> scadenze,
        IReadOnlyList<string> responsabili,
        AgendaColori colori,
        DateOnly oggi,
        CancellationToken ct)
    {
        using var workbook = new XLWorkbook();
        ProprietàFile(workbook);
        var foglio = workbook.Worksheets.Add("Agenda");
        Impagina(foglio);
        ScriviIntestazione(foglio);
        ScriviRighe(foglio, scadenze, ct);
        foglio.Range(1, 1, scadenze.Count + 1, Colonne.Length).SetAutoFilter();
        // Dropdowns and conditional formats target rows 2 to Count+1, so they are added only when
        // there is at least one data row.
        if (scadenze.Count > 0)
        {
            AggiungiTendine(foglio, scadenze, responsabili);
            FormattaStatiETermini(foglio, scadenze.Count + 1, colori, oggi);
        }
        return new(Salva(workbook, ct), $"AGENDA_{oggi:yyyy-MM-dd}.xlsx");
    }

    private static void ProprietàFile(XLWorkbook workbook)
    {
        workbook.Properties.Title = "Agenda";
        workbook.Properties.Company = "Pelnoro";
    }

    private static byte[] Salva(XLWorkbook workbook, CancellationToken ct)
    {
        // Cancellation is checked once more here because SaveAs itself takes no token.
        ct.ThrowIfCancellationRequested();
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    private static void Impagina(IXLWorksheet foglio)
    {
        foglio.ShowGridLines = false;
        foglio.SheetView.FreezeRows(1);
        foglio.Style.Font.FontName = "Segoe UI";
        foglio.Style.Font.FontSize = 11;
        foglio.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        for (var indice = 0; indice < Colonne.Length; indice++)
        {
            foglio.Column(indice + 1).Width = Colonne[indice].Larghezza;
            foglio.Cell(1, indice + 1).Value = Colonne[indice].Titolo;
        }
    }

    private static void ScriviIntestazione(IXLWorksheet foglio)
    {
        var intestazione = foglio.Range(1, 1, 1, Colonne.Length);
        intestazione.Style.Font.FontSize = 14;
        intestazione.Style.Font.Bold = true;
        intestazione.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        intestazione.Style.Fill.BackgroundColor = Intestazione;
        intestazione.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
        intestazione.Style.Border.BottomBorderColor = Bordo;
        foglio.Row(1).Height = 28;
    }

    private static void ScriviRighe(IXLWorksheet foglio, IReadOnlyList<ScadenzaAgendaDto> scadenze, CancellationToken ct)
    {
        for (var indice = 0; indice < scadenze.Count; indice++)
        {
            ct.ThrowIfCancellationRequested();
            // Data start below the header: indice 0 goes to row 2, and column 1 shows the 1-based
            // count, so row 2 shows 1.
            var riga = indice + 2;
            ArredaRiga(foglio, riga, indice % 2 == 1);
            var scadenza = scadenze[indice];
            foglio.Cell(riga, 1).Value = indice + 1;
            var termine = foglio.Cell(riga, 2);
            // Stored as a midnight DateTime so the cell holds a real Excel date, which the
            // ISNUMBER test and the subtraction in the conditional formats rely on.
            termine.Value = scadenza.TermineReale.ToDateTime(TimeOnly.MinValue);
            termine.Style.DateFormat.Format = "dd/mm/yyyy";
            termine.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            foglio.Cell(riga, 3).Value = scadenza.Posizione;
            foglio.Cell(riga, 4).Value = scadenza.Oggetto;
            foglio.Cell(riga, 5).Value = scadenza.Responsabile ?? string.Empty;
            foglio.Range(riga, 3, riga, 5).Style.Alignment.WrapText = true;
            var stato = foglio.Cell(riga, 6);
            // The " · Archiviata" suffix must match the archived dropdown list and the OR test in
            // the state formats character for character.
            stato.Value = scadenza.Archiviata ? $"{scadenza.Stato} · Archiviata" : scadenza.Stato;
            stato.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        }
    }

    private static void ArredaRiga(IXLWorksheet foglio, int riga, bool alternata)
    {
        var intero = foglio.Range(riga, 1, riga, Colonne.Length);
        intero.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
        intero.Style.Border.BottomBorderColor = Bordo;
        if (alternata) intero.Style.Fill.BackgroundColor = Alternato;
    }

    private static void AggiungiTendine(
        IXLWorksheet foglio,
        IReadOnlyList<ScadenzaAgendaDto> scadenze,
        IReadOnlyList<string> responsabili)
    {
        // Hidden sheet holding the dropdown sources: responsabili in column 1, states in column 2,
        // archived-state labels in column 3.
        var elenchi = foglio.Workbook.Worksheets.Add("Elenchi");
        elenchi.Cell("A1").Value = "Responsabile";
        elenchi.Cell("B1").Value = "Stato";
        elenchi.Cell("C1").Value = "Stato scadenza archiviata";
        ExcelDropdown.DefinisciElenco(elenchi, 1, "ResponsabiliAgenda", responsabili, foglio.Column(5));
        ExcelDropdown.DefinisciElenco(elenchi, 2, "StatiAgenda", AgendaStati.Tutti, foglio.Column(6));
        var archiviati = AgendaStati.Tutti.Select(stato => $"{stato} · Archiviata").ToArray();
        ExcelDropdown.DefinisciElenco(elenchi, 3, "StatiAgendaArchiviata", archiviati, foglio.Column(6));
        elenchi.Hide();
        ExcelDropdown.Applica(foglio.Range(2, 5, scadenze.Count + 1, 5), "ResponsabiliAgenda", true);
        AggiungiTendineStato(foglio, scadenze);
    }

    private static void AggiungiTendineStato(IXLWorksheet foglio, IReadOnlyList<ScadenzaAgendaDto> scadenze)
    {
        // Groups consecutive rows with the same Archiviata flag into one range, so each run gets
        // one validation. For example, flags false, false, true, false give rows 2–3 and row 5 the
        // plain list and row 4 the archived one.
        var prima = 2;
        for (var indice = 0; indice < scadenze.Count; indice++)
        {
            var archiviata = scadenze[indice].Archiviata;
            if (indice + 1 < scadenze.Count && scadenze[indice + 1].Archiviata == archiviata) continue;
            var ultima = indice + 2;
            ExcelDropdown.Applica(foglio.Range(prima, 6, ultima, 6), archiviata ? "StatiAgendaArchiviata" : "StatiAgenda", false);
            prima = ultima + 1;
        }
    }

    private static void FormattaStatiETermini(IXLWorksheet foglio, int ultimaRiga, AgendaColori colori, DateOnly oggi)
    {
        var statiPresenti = foglio.Range(2, 6, ultimaRiga, 6);
        foreach (var (stato, stile) in colori.Stati)
        {
            // Written for row 2 with column F fixed, and Excel shifts the row for each cell in the
            // range. It matches a state both bare and with the archived suffix.
            var formula = $"OR($F2=\"{stato}\",$F2=\"{stato} · Archiviata\")";
            ApplicaColori(statiPresenti.AddConditionalFormat().WhenIsTrue(formula), stile);
        }

        var termini = foglio.Range(2, 2, ultimaRiga, 2);
        // Deadline colors apply only where column F is exactly "Non iniziata" or "Rinviata";
        // archived labels carry the suffix and do not match.
        var nonInCorso = "OR($F2=\"Non iniziata\",$F2=\"Rinviata\")";
        // Today goes into the formula as a constant, so the differences stay those of the export
        // day. For example, a deadline three days after oggi gives 3, which falls inside a rule
        // with Da 0 and A 7.
        var differenzaGiorni = $"$B2-DATE({oggi.Year},{oggi.Month},{oggi.Day})";
        foreach (var regola in colori.Regole)
        {
            var vincoli = new List<string> { nonInCorso, "ISNUMBER($B2)" };
            // A null bound leaves that side open; with both null, the rule colors every
            // listed-state row that holds a date.
            if (regola.Da is { } da) vincoli.Add($"{differenzaGiorni}>={da}");
            if (regola.A is { } a) vincoli.Add($"{differenzaGiorni}<={a}");
            var formula = "AND(" + string.Join(",", vincoli) + ")";
            ApplicaColori(termini.AddConditionalFormat().WhenIsTrue(formula), regola.Colori);
        }
    }

    private static void ApplicaColori(IXLStyle stile, ColoriEtichettaAgenda colori)
    {
        stile.Fill.BackgroundColor = XLColor.FromHtml(colori.Sfondo);
        stile.Font.FontColor = XLColor.FromHtml(colori.Testo);
        stile.Font.Bold = true;
    }
}
