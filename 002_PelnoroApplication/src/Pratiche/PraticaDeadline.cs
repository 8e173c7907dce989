namespace Pelnoro.Application.Pratiche;

/// <summary>
/// Value-object immutabile che rappresenta la "scadenza" di una pratica.
/// </summary>
public sealed record PraticaDeadline(DateOnly? Date, string? Description, string Status)
{
    /// <summary>
    /// Record equality makes any null-date, null-description "NESSUNA" deadline equal None.
    /// </summary>
    public static readonly PraticaDeadline None = new(null, null, "NESSUNA");
}
