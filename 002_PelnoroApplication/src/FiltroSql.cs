namespace Pelnoro.Application;

/// <summary>
/// Builds parameterised SQL predicates.
/// </summary>
public static class FiltroSql
{
    /// <summary>
    /// Returns "colonna IN (@PREFISSO0, @PREFISSO1, …)" and adds one parameter per value. An empty
    /// sequence gives "1 = 0", which matches no row.
    /// </summary>
    public static string In<T>(string colonna, string prefisso, IEnumerable<T> valori, List<(string, object)> parametri)
    {
        var nomi = new List<string>();
        foreach (var valore in valori)
        {
            var nome = prefisso + nomi.Count;
            nomi.Add("@" + nome);
            parametri.Add((nome, valore!));
        }

        return nomi.Count == 0 ? "1 = 0" : $"{colonna} IN ({string.Join(", ", nomi)})";
    }
}
