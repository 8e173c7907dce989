namespace Pelnoro.Installer.Services;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Writes the connection settings that Pelnoro.Windows' WindowsSettingsStore reads for the current
/// user, so the app starts connected after the install: the "FirebirdClient" section of
/// %LOCALAPPDATA%\Pelnoro\Windows\settings.json, with the password protected by DPAPI for this
/// user. The file name, property names and entropy must stay as the store has them.
/// </summary>
internal static class WindowsSettingsProvisioner
{
    private const string SectionName = "FirebirdClient";
    private const string ProtectedPasswordProperty = "ProtectedPassword";
    private static readonly byte[] Entropy = SHA256.HashData(Encoding.UTF8.GetBytes("Pelnoro.Windows.Settings.v1"));

    public static void WriteForCurrentUser(ClientConnectionConfiguration connection)
    {
        Dictionary<string, object> values = new()
        {
            ["Server"] = connection.Server,
            ["Port"] = connection.Port,
            ["Database"] = connection.Database,
            ["User"] = connection.User,
            ["Charset"] = "UTF8",
            ["ConnectionTimeoutSeconds"] = 15,
        };
        // As in the store, the password is in plain text only where DPAPI does not exist.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            byte[] plain = Encoding.UTF8.GetBytes(connection.ApplicationPassword);
            try
            {
                values[ProtectedPasswordProperty] = Convert.ToBase64String(
                    ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
        else
        {
            values["Password"] = connection.ApplicationPassword;
        }

        string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Pelnoro",
            "Windows",
            "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(new Dictionary<string, object> { [SectionName] = values }));
    }
}
