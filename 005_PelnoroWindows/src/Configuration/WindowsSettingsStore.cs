using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Pelnoro.Windows.Configuration;

/// <summary>
/// Keeps the connection settings of the current Windows user. The defaults come from the
/// "FirebirdClient" section of the appsettings.json shipped beside the exe (kept by the installer
/// on update); the user's own settings are a JSON file of the same shape in
/// %LOCALAPPDATA%\Pelnoro\Windows\settings.json, whose password is protected for that user with
/// DPAPI (see <see cref="ProtectedPasswordProperty"/>). The installer's WindowsSettingsProvisioner
/// writes this same file.
/// </summary>
public sealed class WindowsSettingsStore
{
    public const string DefaultsFileName = "appsettings.json";
    public const string SectionName = "FirebirdClient";
    public const string UserFileName = "settings.json";
    /// <summary>
    /// Base64 of the password protected with DPAPI (CurrentUser scope, entropy below). Where
    /// DPAPI does not exist the password is written in "Password" instead.
    /// </summary>
    public const string ProtectedPasswordProperty = "ProtectedPassword";
    private static readonly byte[] Entropy = SHA256.HashData(Encoding.UTF8.GetBytes("Pelnoro.Windows.Settings.v1"));

    private readonly string defaultsPath;
    private readonly string userPath;

    public WindowsSettingsStore()
        : this(
            Path.Combine(AppContext.BaseDirectory, DefaultsFileName),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelnoro", "Windows", UserFileName))
    {
    }

    public WindowsSettingsStore(string defaultsPath, string userPath)
    {
        this.defaultsPath = defaultsPath;
        this.userPath = userPath;
    }

    /// <summary>
    /// The user's settings, or the defaults when none are saved. A file that cannot be read or
    /// unprotected throws.
    /// </summary>
    public async Task<FirebirdClientSettings> LoadAsync()
    {
        if (!File.Exists(userPath))
            return await LoadDefaultsAsync();

        await using var stream = File.OpenRead(userPath);
        using var document = await JsonDocument.ParseAsync(stream);
        var section = document.RootElement.GetProperty(SectionName);
        var settings = section.Deserialize<FirebirdClientSettings>() ?? new FirebirdClientSettings();
        if (section.TryGetProperty(ProtectedPasswordProperty, out var protectedPassword))
            settings.Password = Unprotect(protectedPassword.GetString()!);
        return settings;
    }

    public async Task<FirebirdClientSettings> LoadDefaultsAsync()
    {
        if (!File.Exists(defaultsPath))
            return new FirebirdClientSettings();

        await using var stream = File.OpenRead(defaultsPath);
        using var document = await JsonDocument.ParseAsync(stream);
        return document.RootElement.TryGetProperty(SectionName, out var section)
            ? section.Deserialize<FirebirdClientSettings>() ?? new FirebirdClientSettings()
            : new FirebirdClientSettings();
    }

    public async Task SaveAsync(FirebirdClientSettings settings)
    {
        var values = new Dictionary<string, object>
        {
            [nameof(settings.Server)] = settings.Server,
            [nameof(settings.Port)] = settings.Port,
            [nameof(settings.Database)] = settings.Database,
            [nameof(settings.User)] = settings.User,
            [nameof(settings.Charset)] = settings.Charset,
            [nameof(settings.ConnectionTimeoutSeconds)] = settings.ConnectionTimeoutSeconds
        };
        if (OperatingSystem.IsWindows())
            values[ProtectedPasswordProperty] = Protect(settings.Password);
        else
            values[nameof(settings.Password)] = settings.Password;

        Directory.CreateDirectory(Path.GetDirectoryName(userPath)!);
        await File.WriteAllTextAsync(userPath, JsonSerializer.Serialize(new Dictionary<string, object> { [SectionName] = values }));
    }

    // DPAPI sits in the Windows desktop framework, so it is named only in these two methods.
    private static string Protect(string password)
    {
        var plaintext = Encoding.UTF8.GetBytes(password);
        try
        {
            return Convert.ToBase64String(ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private static string Unprotect(string protectedPassword)
    {
        var plaintext = ProtectedData.Unprotect(Convert.FromBase64String(protectedPassword), Entropy, DataProtectionScope.CurrentUser);
        try
        {
            return Encoding.UTF8.GetString(plaintext);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }
}
