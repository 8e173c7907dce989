using ClosedXML.Excel;

namespace Pelnoro.Application;

/// <summary>
/// Drop-down lists in exported workbooks: the values sit in a column of a support sheet under a
/// workbook name, and data cells get a list validation over that name.
/// </summary>
public static class ExcelDropdown
{
    /// <summary>
    /// Writes the values from row 2 of column colonna (row 1 holds the caller's header) and names
    /// the range nomeElenco. An empty list names the single empty cell in row 2.
    /// </summary>
    public static void DefinisciElenco(
        IXLWorksheet foglioElenchi,
        int colonna,
        string nomeElenco,
        IReadOnlyList<string> valori,
        IXLColumn colonnaDati)
    {
        for (var indice = 0; indice < valori.Count; indice++)
        {
            foglioElenchi.Cell(indice + 2, colonna).Value = valori[indice];
        }

        var elenco = foglioElenchi.Range(2, colonna, Math.Max(2, valori.Count + 1), colonna);
        foglioElenchi.Workbook.DefinedNames.Add(nomeElenco, elenco);
    }

    /// <summary>
    /// Adds the list validation; consentiVuoto lets a cell stay empty.
    /// </summary>
    public static void Applica(IXLRange celle, string nomeElenco, bool consentiVuoto)
    {
        var validazione = celle.CreateDataValidation();
        validazione.List(nomeElenco, true);
        validazione.IgnoreBlanks = consentiVuoto;
        validazione.ErrorStyle = XLErrorStyle.Stop;
    }
}
