/*
 * Defines the four agenda state labels and their fixed list; color settings validation requires a
 * color for each state in that list.
 */
namespace Pelnoro.Shared.Agenda;

public static class AgendaStati
{
    public const string NonIniziata = "Non iniziata";
    public const string Completata = "Completata";
    public const string Rinviata = "Rinviata";
    public const string NonEseguita = "Non eseguita";

    public static IReadOnlyList<string> Tutti { get; } =
        [NonIniziata, Completata, Rinviata, NonEseguita];

    /// <summary>
    /// Trims and compares ignoring case, so " completata " returns "Completata"; null or unknown
    /// input yields null.
    /// </summary>
    public static string? Normalizza(string? valore) =>
        Tutti.FirstOrDefault(stato => stato.Equals(valore?.Trim(), StringComparison.OrdinalIgnoreCase));
}
