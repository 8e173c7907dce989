using System.Text.Json.Serialization;

namespace Pelnoro.Windows.Services;

/// <summary>
/// Serialized with fixed lowercase JSON names.
/// </summary>
public sealed record DatabaseImportResult(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("databasePath")] string? DatabasePath)
{
    /// <summary>
    /// Esito positivo dell'importazione di un file database
    /// </summary>
    /// <param name="databasePath">Percorso del file importato aggiornato nella configurazione</param>
    public static DatabaseImportResult Succeeded(string databasePath) => new(true, "Database importato correttamente.", databasePath);

    /// <summary>
    /// A failure may still carry the path, so it can report which file was being imported.
    /// </summary>
    public static DatabaseImportResult Failed(string message, string? databasePath = null) => new(false, message, databasePath);
}
