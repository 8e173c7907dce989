/*
 * Carries the outcome of a Firebird connection check, serialized with camelCase JSON names.
 * Succeeded fills every field and uses a fixed confirmation message. Failed keeps only the message
 * and leaves server, engine version, database and schema version null, so a client can read them
 * only when Success is true.
 */
using System.Text.Json.Serialization;

namespace Pelnoro.Windows.Services;

/// <summary>
/// Esito del tentativo di raggiungere e identificare il database Firebird configurato
/// </summary>
public sealed record FirebirdDiagnosticResult(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("server")] string? Server,
    [property: JsonPropertyName("engineVersion")] string? EngineVersion,
    [property: JsonPropertyName("database")] string? Database,
    [property: JsonPropertyName("schemaVersion")] int? SchemaVersion)
{
    public static FirebirdDiagnosticResult Succeeded(
        string server,
        string engineVersion,
        string database,
        int schemaVersion) =>
        new(
            true,
            "Il database è raggiungibile e lo schema Pelnoro è stato riconosciuto.",
            server,
            engineVersion,
            database,
            schemaVersion
        );

    public static FirebirdDiagnosticResult Failed(string message) =>
        new(false, message, null, null, null, null);
}
