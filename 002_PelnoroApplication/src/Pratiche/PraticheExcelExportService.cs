/*
 * Builds an Excel workbook of the active practices with ClosedXML and returns it as bytes with a
 * file name. CreateAsync loads the practices and the phase list from the repository, then CreaFile
 * sorts the practices and assigns each one a unique sheet name before any sheet exists. It then
 * adds the summary sheet, one detail sheet per practice, the menu sheet and the registry sheet, in
 * that order. The order matters: the summary links to the detail sheets by name, and the menu
 * sheet looks up the summary sheet to attach its ExcelDropdown lists. All helpers are static and
 * share only the colour fields and SummarySheetName.
 */
using ClosedXML.Excel;
using Pelnoro.Shared.Pratiche;
using System.Text;

namespace Pelnoro.Application.Pratiche;

public sealed class PraticheExcelExportService
{
    /// <summary>
    /// Used only by CreateAsync; every workbook-building step after the two loads runs without it.
    /// </summary>
    private readonly PraticaRepository repository;

    public PraticheExcelExportService(PraticaRepository repository) => this.repository = repository;

    /// <summary>
    /// The two loads run one after the other and both take the token, but the workbook build that
    /// follows is synchronous and does not observe it.
    /// </summary>
    public async Task<ExcelExportFile> CreateAsync(CancellationToken cancellationToken)
    {
        var practices = await repository.GetActiveForExcelExportAsync(cancellationToken);
        var phases = await repository.GetPhasesAsync(proceduraDefinita: null, cancellationToken);
        return CreaFile(practices, phases);
    }

    private static ExcelExportFile CreaFile(IReadOnlyList<PraticaDettaglioDto> practices, IReadOnlyList<FasePraticaDto> fasi)
    {
        // Practices without a next deadline get DateOnly.MaxValue, so they sort after every dated
        // one. For example, a practice with no deadline comes after one due in a year. Ties are
        // broken by debtor names, then archive number, both case-insensitive in the current
        // culture.
        var ordered = practices.OrderBy(item => item.ProssimaScadenza ?? DateOnly.MaxValue)
            .ThenBy(Debtors, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.NumeroArchivio, StringComparer.CurrentCultureIgnoreCase).ToArray();
        // Names are computed first because the summary rows link to each practice sheet by name,
        // and the loop below looks each name up by Oid.
        var sheetNames = BuildSheetNames(ordered);
        using var workbook = new XLWorkbook();
        CreateSummarySheet(workbook, ordered, sheetNames);
        foreach (var practice in ordered) CreatePracticeSheet(workbook, practice, sheetNames[practice.Oid]);
        // Must run after CreateSummarySheet, because it fetches the summary sheet by name and
        // applies lists to its columns 6 and 9.
        CreateMenuSheet(workbook, ordered, fasi);
        CreateRegistrySheet(workbook, ordered);
        workbook.Properties.Title = "Esecuzioni Pelnoro";
        workbook.Properties.Subject = "Scadenze e dettaglio delle pratiche attive";
        workbook.Properties.Company = "Pelnoro";
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        // The name embeds today's local date in year-month-day form, so two exports made on the
        // same day get the same name.
        return new ExcelExportFile(stream.ToArray(), $"ESECUZIONI_{DateTime.Today:yyyy-MM-dd}.xlsx");
    }

    /// <summary>
    /// Shared palette: yellow fills mark value cells, light blue marks calculated dates, green
    /// marks the current section, and red or yellow marks overdue or near deadlines.
    /// </summary>
    private static readonly XLColor SectionBlue = XLColor.FromHtml("#DDEBF7");
    private static readonly XLColor CalculatedBlue = XLColor.FromHtml("#E6F2FC");
    private static readonly XLColor InputYellow = XLColor.FromHtml("#FFF2CC");
    private static readonly XLColor ActiveGreen = XLColor.FromHtml("#E2F0D9");
    private static readonly XLColor PptGreen = XLColor.FromHtml("#C6E0B4");
    private static readonly XLColor PmOrange = XLColor.FromHtml("#F4B183");
    private static readonly XLColor OverdueRed = XLColor.FromHtml("#F4CCCC");
    private static readonly XLColor DueSoonYellow = XLColor.FromHtml("#FFE699");
    private static readonly XLColor LinkBlue = XLColor.FromHtml("#0563C1");
    private static readonly XLColor BorderGray = XLColor.FromHtml("#B7B7B7");
    /// <summary>
    /// The same constant names the sheet, targets the back links from the practice sheets, is
    /// reserved in BuildSheetNames and is used for the lookup in CreateMenuSheet, so changing it
    /// here keeps all four in step.
    /// </summary>
    private const string SummarySheetName = "scadenze attive";

    /// <summary>
    /// Writes one row per practice from row 2 in the order given, under a frozen row-1 header.
    /// Column 2 links to that practice's own sheet.
    /// </summary>
    private static void CreateSummarySheet(XLWorkbook workbook, IReadOnlyList<PraticaDettaglioDto> practices, IReadOnlyDictionary<int, string> sheetNames)
    {
        var sheet = workbook.Worksheets.Add(SummarySheetName);
        sheet.ShowGridLines = false;
        sheet.SheetView.FreezeRows(1);
        string[] headers = ["Tipo", "Pratica", "Fasc.", "Debitore", "Posizione", "Fase corrente", "Prossima SCADENZA", "Tipo scadenza", "Stato", "Scadenza precetto"];
        // The header count sets the width of the header style, row style and autofilter, but the
        // data cells use fixed column numbers, so a new header needs a matching cell below.
        for (var column = 1; column <= headers.Length; column++) sheet.Cell(1, column).Value = headers[column - 1];
        var header = sheet.Range(1, 1, 1, headers.Length);
        header.Style.Font.FontName = "Segoe UI";
        header.Style.Font.FontSize = 14;
        header.Style.Font.Bold = true;
        header.Style.Fill.BackgroundColor = SectionBlue;
        header.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        header.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        header.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
        header.Style.Border.BottomBorderColor = BorderGray;
        sheet.Row(1).Height = 28;
        for (var index = 0; index < practices.Count; index++)
        {
            var practice = practices[index];
            var row = index + 2;
            var type = TypeAbbreviation(practice.TipoProcedura);
            var practiceCell = sheet.Cell(row, 2);
            sheet.Cell(row, 1).Value = type;
            practiceCell.Value = practice.NumeroArchivio;
            // sheetNames must hold every practice Oid, otherwise the indexer throws;
            // BuildSheetNames ensures this for the same list.
            SetInternalLink(practiceCell, sheetNames[practice.Oid], "A1");
            sheet.Cell(row, 3).Value = practice.NumeroPraticheFascicolo;
            sheet.Cell(row, 4).Value = Debtors(practice);
            sheet.Cell(row, 5).Value = practice.Posizione;
            sheet.Cell(row, 6).Value = practice.Fase;
            SetDate(sheet.Cell(row, 7), practice.ProssimaScadenza);
            sheet.Cell(row, 8).Value = practice.DescrizioneProssimaScadenza ?? string.Empty;
            sheet.Cell(row, 9).Value = practice.ProceduraDefinita ? "Chiusa" : "Attiva";
            var precettoCell = sheet.Cell(row, 10);
            SetDate(precettoCell, practice.DataPerenzioneProrogata ?? practice.DataPerenzionePrecetto);
            var range = sheet.Range(row, 1, row, headers.Length);
            range.Style.Font.FontName = "Segoe UI";
            range.Style.Font.FontSize = 11;
            range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            range.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            range.Style.Border.BottomBorderColor = BorderGray;
            sheet.Row(row).Height = 21;
            // Any type other than PM, including unknown codes, gets the green fill.
            sheet.Cell(row, 1).Style.Fill.BackgroundColor = type == "PM" ? PmOrange : PptGreen;
            sheet.Cell(row, 1).Style.Font.Bold = true;
            sheet.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            sheet.Cell(row, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            sheet.Cell(row, 6).Style.Font.FontColor = LinkBlue;
            sheet.Cell(row, 8).Style.Font.FontColor = LinkBlue;
            // Runs after the row styling, so the deadline fill is not overwritten; it changes only
            // the fill and leaves the cell untouched for dates more than a week ahead.
            ApplyDeadlineColor(sheet.Cell(row, 7), practice.ProssimaScadenza);
            var precettoDate = practice.DataPerenzioneProrogata ?? practice.DataPerenzionePrecetto;
            ApplyDeadlineColor(precettoCell, precettoDate);
        }
        // Math.Max keeps the filter range at least on the header row when there are no practices.
        sheet.Range(1, 1, Math.Max(1, practices.Count + 1), headers.Length).SetAutoFilter();
        sheet.Column(1).Width = 10;
        sheet.Column(2).Width = 24;
        sheet.Column(3).Width = 8;
        sheet.Column(4).Width = 34;
        sheet.Column(5).Width = 45;
        sheet.Column(6).Width = 30;
        sheet.Column(7).Width = 19;
        sheet.Column(8).Width = 32;
        sheet.Column(9).Width = 12;
        sheet.Column(10).Width = 19;
        sheet.Columns(7, 10).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        sheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        // One page wide with no limit on height, so long lists flow onto further pages with the
        // header row repeated.
        sheet.PageSetup.FitToPages(1, 0);
        sheet.PageSetup.SetRowsToRepeatAtTop(1, 1);
    }

    /// <summary>
    /// Lays out a fixed form in A1:E36, with label/value pairs in columns A/B and D/E and C as a
    /// narrow spacer. Each section header turns green when IsCurrentSection matches the practice's
    /// phase code.
    /// </summary>
    private static void CreatePracticeSheet(XLWorkbook workbook, PraticaDettaglioDto practice, string sheetName)
    {
        var sheet = workbook.Worksheets.Add(sheetName);
        sheet.ShowGridLines = false;
        sheet.Style.Font.FontName = "Arial";
        sheet.Style.Font.FontSize = 11;
        sheet.Range("A1:E36").Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        sheet.Column("A").Width = 57.14;
        sheet.Column("B").Width = 25;
        sheet.Column("C").Width = 3.43;
        sheet.Column("D").Width = 49.14;
        sheet.Column("E").Width = 25;
        // The hidden column H holds the phase, next deadline and its description, written at the
        // end of this method.
        sheet.Column("H").Hide();
        foreach (var row in sheet.Rows(1, 36)) row.Height = 24.95;

        sheet.Cell("A1").Value = "Fascicolo e scadenze";
        sheet.Cell("A1").Style.Font.FontSize = 16;
        sheet.Cell("A1").Style.Font.Bold = true;
        sheet.Cell("B1").Value = "Torna a scadenze attive";
        SetInternalLink(sheet.Cell("B1"), SummarySheetName, "A1");

        SetSection(sheet, "A2:B2", "Identificazione", true);
        SetLabelValue(sheet, "A3", "B3", "Numero archivio", practice.NumeroArchivio);
        // Any type other than PIGNORAMENTO_MOBILIARE is shown as the third-party kind, matching
        // TypeAbbreviation.
        SetLabelValue(sheet, "D3", "E3", "Tipo pignoramento", practice.TipoProcedura == "PIGNORAMENTO_MOBILIARE" ? "Mobiliare" : "Presso terzi");
        SetLabelValue(sheet, "A4", "B4", "Creditore", Creditors(practice));
        SetLabelValue(sheet, "D4", "E4", "Debitore", Debtors(practice));
        SetLabelValue(sheet, "A5", "B5", "Posizione", practice.Posizione);
        SetLabelValue(sheet, "D5", "E5", "Tribunale / R.G.E.", string.Empty);

        SetSection(sheet, "A7:B7", "Precetto", IsCurrentSection(practice, PracticeSection.Precetto));
        SetDateRow(sheet, "A8", "B8", "Notifica precetto", practice.DataNotificaPrecetto, false);
        SetDateRow(sheet, "A9", "B9", "Termine 10 giorni", practice.TerminePagamentoPrecetto, true);
        SetDateRow(sheet, "A10", "B10", "Termine efficacia precetto", practice.DataPerenzionePrecetto, true);
        SetDateRow(sheet, "A11", "B11", "Nuovo termine efficacia (dopo 492-bis)", practice.DataPerenzioneProrogata, true);
        // The section reads "Sì" as soon as either 492-bis date is set, even if the outcome has
        // not yet been received.
        var has492Bis = practice.DataInvioIstanza492Bis is not null || practice.DataRestituzioneVerbale492Bis is not null;
        SetSection(sheet, "D7:E7", "Ricerca 492-bis: " + (has492Bis ? "Sì" : "No"), IsCurrentSection(practice, PracticeSection.Ricerca492Bis));
        SetDateRow(sheet, "D8", "E8", "Deposito istanza", practice.DataInvioIstanza492Bis, false);
        SetDateRow(sheet, "D9", "E9", "Comunicazione esito", practice.DataRestituzioneVerbale492Bis, false);
        SetNumberRow(sheet, "D10", "E10", "Giorni sospensione", practice.GiorniSospensionePrecetto492Bis);
        SetDateRow(sheet, "D11", "E11", "Termine invio scelta beni", practice.TermineComunicazioneSceltaBeni, true);

        SetSection(sheet, "A13:B13", "Pignoramento", IsCurrentSection(practice, PracticeSection.Pignoramento));
        SetLabelValue(sheet, "A14", "B14", "Modalità", PignoramentoMode(practice));
        // Both the label and the date depend on the procedure type; TransmissionDate picks the
        // matching field, and D14 repeats the same value.
        SetDateRow(sheet, "A15", "B15", practice.TipoProcedura == "PIGNORAMENTO_MOBILIARE" ? "Invio istanza pignoramento mobiliare" : "Trasmissione / scelta beni UNEP", TransmissionDate(practice), false);
        SetSection(sheet, "D13:E13", "Date del pignoramento", false);
        SetDateRow(sheet, "D14", "E14", "Compimento pignoramento", TransmissionDate(practice), false);
        SetDateRow(sheet, "D15", "E15", "Restituzione atti UNEP", practice.DataRestituzioneVerbalePignoramento, false);

        SetSection(sheet, "A17:B17", "Iscrizione a ruolo", IsCurrentSection(practice, PracticeSection.Iscrizione));
        SetDateRow(sheet, "A18", "B18", "Termine", practice.TermineIscrizioneRuolo, true);
        SetDateRow(sheet, "A19", "B19", "Data", practice.DataIscrizioneRuolo, false);
        SetSection(sheet, "D17:E17", "Istanza vendita / assegnazione", false);
        SetDateRow(sheet, "D18", "E18", "Art. 497 c.p.c.", practice.TermineArt497Cpc, true);
        SetLabelValue(sheet, "D19", "E19", "Scadenza reale art. 497 c.p.c.", string.Empty);
        // No field records this deposit yet, so the row stays empty for the office to fill in.
        SetDateRow(sheet, "D20", "E20", "Deposito istanza vendita / assegnazione", null, false);

        SetSection(sheet, "A22:B22", "Udienza e notifica", IsCurrentSection(practice, PracticeSection.Udienza));
        SetDateRow(sheet, "A23", "B23", "Data udienza", practice.DataUdienza, false);
        SetDateRow(sheet, "A24", "B24", "Termine notifica (-30 gg)", practice.TermineNotificaAvvisoDecreto, true);
        SetDateRow(sheet, "A25", "B25", "Notifica effettuata", practice.DataNotificaAvvisoDecretoUdienza, false);
        SetSection(sheet, "D22:E22", "Deposito decreto/avviso i.r. notificato", false);
        SetDateRow(sheet, "D23", "E23", "Termine deposito (-10 gg)", practice.TermineDepositoAvvisoDecreto, true);
        SetDateRow(sheet, "D24", "E24", "Deposito effettuato", practice.DataDepositoAvvisoDecretoNotificato, false);

        SetSection(sheet, "A28:E28", "Dichiarazioni dei terzi / note", false);
        var notesRange = sheet.Range("A29:E32");
        // The range is merged before the value is set, so the notes text sits in the single merged
        // cell.
        notesRange.Merge();
        notesRange.Value = BuildNotes(practice);
        notesRange.Style.Fill.BackgroundColor = InputYellow;
        notesRange.Style.Alignment.WrapText = true;
        notesRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
        notesRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        notesRange.Style.Border.OutsideBorderColor = BorderGray;

        sheet.Cell("H2").Value = practice.Fase;
        SetDate(sheet.Cell("H3"), practice.ProssimaScadenza);
        sheet.Cell("H4").Value = practice.DescrizioneProssimaScadenza ?? string.Empty;
        sheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        // Unlike the summary, each practice sheet is forced onto a single page.
        sheet.PageSetup.FitToPages(1, 1);
        sheet.PageSetup.Margins.Top = 0.25;
        sheet.PageSetup.Margins.Bottom = 0.25;
    }

    /// <summary>
    /// Writes the types to column A, the distinct deadline descriptions to column C and Sì/No to
    /// column D. The phase and state lists are passed to ExcelDropdown.DefinisciElenco for columns
    /// 2 and 5, not written by the loop. The names it registers are then used by
    /// ExcelDropdown.Applica on the summary's phase and state columns.
    /// </summary>
    private static void CreateMenuSheet(XLWorkbook workbook, IReadOnlyList<PraticaDettaglioDto> practices, IReadOnlyList<FasePraticaDto> fasi)
    {
        var menu = workbook.Worksheets.Add("menù");
        menu.ShowGridLines = false;
        menu.Cell("A1").Value = "Tipo";
        menu.Cell("B1").Value = "Fase corrente";
        menu.Cell("C1").Value = "Prossima scadenza1";
        menu.Cell("D1").Value = "Ricerca 492-bis";
        menu.Cell("E1").Value = "Stato";
        StyleSupportHeader(menu.Range("A1:E1"));
        string[] types = ["Presso terzi", "Mobiliare"];
        // Configured phase descriptions come first, then any phase found only on a practice.
        // Blanks are dropped and duplicates removed case-insensitively. The list is not sorted
        // afterwards, unlike the deadline descriptions.
        string[] phases = fasi.Select(f => f.Descrizione).Concat(practices.Select(item => item.Fase)).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.CurrentCultureIgnoreCase).ToArray();
        string[] deadlineDescriptions = practices.Select(item => item.DescrizioneProssimaScadenza).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase).ToArray();
        // The loop runs for the longer of the two lists. For example, with 5 descriptions, column
        // C fills rows 2 to 6 while the types and Sì/No stop at row 3.
        var rows = Math.Max(types.Length, deadlineDescriptions.Length);
        for (var index = 0; index < rows; index++)
        {
            if (index < types.Length) menu.Cell(index + 2, 1).Value = types[index];
            if (index < deadlineDescriptions.Length) menu.Cell(index + 2, 3).Value = deadlineDescriptions[index];
            if (index < 2) menu.Cell(index + 2, 4).Value = index == 0 ? "Sì" : "No";
        }
        var summary = workbook.Worksheet(SummarySheetName);
        ExcelDropdown.DefinisciElenco(menu, 2, "FasiPratiche", phases, summary.Column(6));
        ExcelDropdown.DefinisciElenco(menu, 5, "StatiPratiche", ["Attiva", "Chiusa"], summary.Column(9));
        // With no practices, the range from row 2 to Count + 1 would end above its start, so the
        // lists are applied only when rows exist.
        if (practices.Count > 0)
        {
            ExcelDropdown.Applica(summary.Range(2, 6, practices.Count + 1, 6), "FasiPratiche", false);
            ExcelDropdown.Applica(summary.Range(2, 9, practices.Count + 1, 9), "StatiPratiche", false);
        }
        menu.Columns("A:D").AdjustToContents();
        menu.SheetView.FreezeRows(1);
    }

    /// <summary>
    /// Lists archive number, debtors and position for each practice in the same sorted order, under
    /// a filtered, frozen header.
    /// </summary>
    private static void CreateRegistrySheet(XLWorkbook workbook, IReadOnlyList<PraticaDettaglioDto> practices)
    {
        var sheet = workbook.Worksheets.Add("Anagrafica");
        sheet.ShowGridLines = false;
        sheet.Cell("A1").Value = "Pratica";
        sheet.Cell("B1").Value = "Debitore";
        sheet.Cell("C1").Value = "Posizione";
        StyleSupportHeader(sheet.Range("A1:C1"));
        for (var index = 0; index < practices.Count; index++)
        {
            var row = index + 2;
            sheet.Cell(row, 1).Value = practices[index].NumeroArchivio;
            sheet.Cell(row, 2).Value = Debtors(practices[index]);
            sheet.Cell(row, 3).Value = practices[index].Posizione;
        }
        sheet.Range(1, 1, Math.Max(1, practices.Count + 1), 3).SetAutoFilter();
        sheet.Column(1).Width = 25;
        sheet.Column(2).Width = 40;
        sheet.Column(3).Width = 55;
        sheet.SheetView.FreezeRows(1);
    }

    /// <summary>
    /// Gives each practice a distinct sheet name of at most 31 characters. The fixed sheet names
    /// are reserved first, and the comparison ignores case as Excel does. Archive numbers shared by
    /// several practices get the type abbreviation appended. If a sanitized name is still taken,
    /// the base is cut short enough to fit "-2", "-3" and so on. For example, two PM practices
    /// numbered "12/A" both become "12-A-PM"; the second fails to add and becomes
    /// SanitizeSheetName("12/A-PM", 29) + "-2", giving "12-A-PM-2".
    /// </summary>
    private static Dictionary<int, string> BuildSheetNames(IReadOnlyList<PraticaDettaglioDto> practices)
    {
        var result = new Dictionary<int, string>();
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { SummarySheetName, "menù", "Anagrafica" };
        var duplicateNumbers = practices.GroupBy(item => item.NumeroArchivio.Trim(), StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var practice in practices)
        {
            var baseName = practice.NumeroArchivio.Trim();
            if (duplicateNumbers.Contains(baseName)) baseName += "-" + TypeAbbreviation(practice.TipoProcedura);
            var candidate = SanitizeSheetName(baseName);
            var suffix = 2;
            while (!reserved.Add(candidate)) candidate = SanitizeSheetName(baseName, 31 - ($"-{suffix++}").Length) + $"-{suffix - 1}";
            result[practice.Oid] = candidate;
        }
        return result;
    }

    /// <summary>
    /// Replaces each character Excel rejects in sheet names with '-', trims whitespace and then
    /// apostrophes at either end, and truncates to maxLength. For example, "'A:B'" becomes "A-B".
    /// An empty result falls back to "Pratica", and any clash this causes is resolved by the suffix
    /// loop in BuildSheetNames.
    /// </summary>
    private static string SanitizeSheetName(string value, int maxLength = 31)
    {
        var invalid = new HashSet<char>(['[', ']', ':', '*', '?', '/', '\\']);
        var clean = new string(value.Select(character => invalid.Contains(character) ? '-' : character).ToArray()).Trim().Trim('\'');
        if (string.IsNullOrWhiteSpace(clean)) clean = "Pratica";
        return clean[..Math.Min(clean.Length, maxLength)];
    }

    /// <summary>
    /// Merges the range into one titled header; current sections get the green fill, others the
    /// blue one.
    /// </summary>
    private static void SetSection(IXLWorksheet worksheet, string address, string title, bool current)
    {
        var range = worksheet.Range(address);
        range.Merge();
        range.Value = title;
        range.Style.Font.Bold = true;
        range.Style.Fill.BackgroundColor = current ? ActiveGreen : SectionBlue;
        range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        range.Style.Border.OutsideBorderColor = BorderGray;
    }

    /// <summary>
    /// Text values always get the yellow value fill, with a thin bottom border under both the label
    /// and the value.
    /// </summary>
    private static void SetLabelValue(IXLWorksheet worksheet, string labelAddress, string valueAddress, string label, string value)
    {
        worksheet.Cell(labelAddress).Value = label;
        var valueCell = worksheet.Cell(valueAddress);
        valueCell.Value = value;
        valueCell.Style.Fill.BackgroundColor = InputYellow;
        AddBottomBorder(worksheet.Cell(labelAddress));
        AddBottomBorder(valueCell);
    }

    /// <summary>
    /// calculated picks the light-blue fill for derived terms; other dates get the yellow value
    /// fill.
    /// </summary>
    private static void SetDateRow(IXLWorksheet worksheet, string labelAddress, string valueAddress, string label, DateOnly? value, bool calculated)
    {
        worksheet.Cell(labelAddress).Value = label;
        var cell = worksheet.Cell(valueAddress);
        SetDate(cell, value);
        cell.Style.Fill.BackgroundColor = calculated ? CalculatedBlue : InputYellow;
        AddBottomBorder(worksheet.Cell(labelAddress));
        AddBottomBorder(cell);
    }

    private static void SetNumberRow(IXLWorksheet worksheet, string labelAddress, string valueAddress, string label, int? value)
    {
        worksheet.Cell(labelAddress).Value = label;
        var cell = worksheet.Cell(valueAddress);
        // A null leaves the cell unwritten but still styled as calculated.
        if (value is not null) cell.Value = value.Value;
        cell.Style.Fill.BackgroundColor = CalculatedBlue;
        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        AddBottomBorder(worksheet.Cell(labelAddress));
        AddBottomBorder(cell);
    }

    /// <summary>
    /// DateOnly is turned into a midnight DateTime so Excel stores a real date shown as
    /// day/month/year; null writes an empty string and skips the date format.
    /// </summary>
    private static void SetDate(IXLCell cell, DateOnly? value)
    {
        if (value is null) cell.Value = string.Empty;
        else
        {
            cell.Value = value.Value.ToDateTime(TimeOnly.MinValue);
            cell.Style.DateFormat.Format = "dd/mm/yyyy";
        }
        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
    }

    private static void AddBottomBorder(IXLCell cell)
    {
        cell.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
        cell.Style.Border.BottomBorderColor = BorderGray;
    }

    /// <summary>
    /// Uses the local date. A date before today turns red; today through seven days ahead turns
    /// yellow. For example, today plus 7 is yellow, today plus 8 is left unchanged, and null
    /// returns without styling.
    /// </summary>
    private static void ApplyDeadlineColor(IXLCell cell, DateOnly? date)
    {
        if (date is null) return;
        var today = DateOnly.FromDateTime(DateTime.Today);
        if (date < today) cell.Style.Fill.BackgroundColor = OverdueRed;
        else if (date <= today.AddDays(7)) cell.Style.Fill.BackgroundColor = DueSoonYellow;
    }

    private static void SetInternalLink(IXLCell cell, string sheetName, string address)
    {
        // The sheet name is quoted and inner apostrophes doubled, as Excel references require; a
        // sheet named A'B yields 'A''B'!A1.
        cell.CreateHyperlink().InternalAddress = $"'{sheetName.Replace("'", "''", StringComparison.Ordinal)}'!{address}";
        cell.Style.Font.FontColor = LinkBlue;
        cell.Style.Font.Underline = XLFontUnderlineValues.Single;
    }

    /// <summary>
    /// Shared header style for the menu and registry sheets; the summary header sets its own larger
    /// font instead.
    /// </summary>
    private static void StyleSupportHeader(IXLRange range)
    {
        range.Style.Font.Bold = true;
        range.Style.Fill.BackgroundColor = SectionBlue;
        range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        range.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
        range.Style.Border.BottomBorderColor = BorderGray;
    }

    /// <summary>
    /// An empty list yields an empty string. The same text drives the sort, the summary, the detail
    /// sheet and the registry.
    /// </summary>
    private static string Debtors(PraticaDettaglioDto practice) => string.Join(", ", practice.Debitori.Select(item => item.Denominazione));
    private static string Creditors(PraticaDettaglioDto practice) => string.Join(", ", practice.Creditori.Select(item => item.Denominazione));
    /// <summary>
    /// Only the exact code PIGNORAMENTO_MOBILIARE maps to PM; every other value maps to PPT.
    /// </summary>
    private static string TypeAbbreviation(string type) => type == "PIGNORAMENTO_MOBILIARE" ? "PM" : "PPT";
    /// <summary>
    /// For non-mobiliare practices, the goods-choice date wins and the deed-sending date is used
    /// only when it is null.
    /// </summary>
    private static DateOnly? TransmissionDate(PraticaDettaglioDto practice) => practice.TipoProcedura == "PIGNORAMENTO_MOBILIARE" ? practice.DataInvioIstanzaPignoramentoMobiliare : practice.DataComunicazioneSceltaBeniUnep ?? practice.DataInvioAttoPignoramentoUnep;
    /// <summary>
    /// Returns an empty string for a non-mobiliare practice with neither UNEP date set.
    /// </summary>
    private static string PignoramentoMode(PraticaDettaglioDto practice) => practice.TipoProcedura == "PIGNORAMENTO_MOBILIARE" ? "Istanza pignoramento mobiliare" : practice.DataComunicazioneSceltaBeniUnep is not null ? "Scelta beni UNEP" : practice.DataInvioAttoPignoramentoUnep is not null ? "Atto autonomo" : string.Empty;
    /// <summary>
    /// Builds up to two labelled blocks, separated by a blank line only when both are present; an
    /// empty result leaves the merged notes cell blank.
    /// </summary>
    private static string BuildNotes(PraticaDettaglioDto practice)
    {
        var text = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(practice.DichiarazioniTerzi)) { text.AppendLine("Dichiarazioni dei terzi:"); text.AppendLine(practice.DichiarazioniTerzi.Trim()); }
        if (!string.IsNullOrWhiteSpace(practice.Note)) { if (text.Length > 0) text.AppendLine(); text.AppendLine("Note:"); text.Append(practice.Note.Trim()); }
        return text.ToString();
    }
    /// <summary>
    /// Matches the phase code against each section. Precetto needs one of two exact codes, while
    /// the others use case-insensitive substrings. Pignoramento excludes codes containing ISCRIT,
    /// so those light only Iscrizione. A code containing both 492 and PIGNORAMENTO marks two
    /// sections as current.
    /// </summary>
    private static bool IsCurrentSection(PraticaDettaglioDto practice, PracticeSection section)
    {
        var phase = practice.CodiceFase;
        return section switch
        {
            PracticeSection.Precetto => phase is "DA_AVVIARE" or "PRECETTO_NOTIFICATO",
            PracticeSection.Ricerca492Bis => phase.Contains("492", StringComparison.OrdinalIgnoreCase),
            PracticeSection.Pignoramento => phase.Contains("PIGNORAMENTO", StringComparison.OrdinalIgnoreCase) && !phase.Contains("ISCRIT", StringComparison.OrdinalIgnoreCase),
            PracticeSection.Iscrizione => phase.Contains("ISCRIT", StringComparison.OrdinalIgnoreCase),
            PracticeSection.Udienza => phase.Contains("UDIENZA", StringComparison.OrdinalIgnoreCase) || phase.Contains("AVVISO", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }
    /// <summary>
    /// Used only to select which section header IsCurrentSection evaluates.
    /// </summary>
    private enum PracticeSection { Precetto, Ricerca492Bis, Pignoramento, Iscrizione, Udienza }
}
