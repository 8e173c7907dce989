namespace Pelnoro.Installer;

using System.Text.Json;
using Pelnoro.Installer.Services;

/// <summary>
/// The Firebird database the installed app is set to use, read from the appsettings.json kept in
/// its folder. Database is an alias or a path on the server.
/// </summary>
internal sealed class ExistingDatabaseTarget
{
    public int Port { get; set; }
    public string Database { get; set; } = string.Empty;

    /// <summary>
    /// Null when the folder has no readable settings or they name no database.
    /// </summary>
    public static ExistingDatabaseTarget? TryRead(string appDirectory)
    {
        try
        {
            using JsonDocument settings = JsonDocument.Parse(
                File.ReadAllBytes(Path.Combine(appDirectory, "appsettings.json")));
            if (!settings.RootElement.TryGetProperty("FirebirdClient", out JsonElement firebird) ||
                !firebird.TryGetProperty("Database", out JsonElement database) ||
                string.IsNullOrWhiteSpace(database.GetString()))
            {
                return null;
            }

            int port = firebird.TryGetProperty("Port", out JsonElement value) && value.TryGetInt32(out int read)
                ? read
                : InstallerConstants.DefaultFirebirdPort;
            return new ExistingDatabaseTarget { Port = port, Database = database.GetString()!.Trim() };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The wizard runs unelevated and may not see the database file, so only the local instance
    /// and the alias are checked here; the elevated upgrade checks the file.
    /// </summary>
    public void ValidateForUpgrade() =>
        _ = FirebirdSetupService.ResolveLocalExistingDatabase(this, verifyDatabaseFile: false);
}
