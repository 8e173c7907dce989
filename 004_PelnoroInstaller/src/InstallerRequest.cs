/*
 * Describes the work the installer is asked to do: action, role, data source, update options and
 * the values supplied by the wizard. The password and license-token values are held only in
 * DPAPI-protected Base64 form. Their plaintext is exposed through JsonIgnore properties that
 * decrypt on every read, so System.Text.Json never writes the plaintext. SecretProtection performs
 * both directions with machine scope and a fixed entropy value.
 */
namespace Pelnoro.Installer;

using System.Security.Cryptography;
using System.Text.Json.Serialization;

internal sealed class InstallerRequest
{
    /// <summary>
    /// The default is a new GUID as 32 hex digits with no hyphens. The first eight name the log
    /// file, and the whole id names the staging folder.
    /// </summary>
    public string RequestId { get; set; } = Guid.NewGuid().ToString("N");
    public InstallerAction Action { get; set; }
    public InstallationMode Mode { get; set; }
    public InstallationDataSource DataSource { get; set; }
    public bool UpdateLegacy { get; set; }
    public ExistingDatabaseTarget? UpdateDatabaseTarget { get; set; }
    public string AdministratorUserName { get; set; } = string.Empty;
    public string ProtectedAdministratorPassword { get; set; } = string.Empty;
    public string ProtectedFirebirdAdministratorPassword { get; set; } = string.Empty;
    public string FirebirdServiceName { get; set; } = string.Empty;
    public string ClientConfigurationPackage { get; set; } = string.Empty;
    public string MigrationBackupPath { get; set; } = string.Empty;
    public string MigrationBackupSha256 { get; set; } = string.Empty;
    public string LicenseInstallationId { get; set; } = string.Empty;
    public string ProtectedLicenseInstallationToken { get; set; } = string.Empty;

    [JsonIgnore]
    public string AdministratorPassword => SecretProtection.Unprotect(ProtectedAdministratorPassword);

    [JsonIgnore]
    public string FirebirdAdministratorPassword => SecretProtection.Unprotect(
        ProtectedFirebirdAdministratorPassword);

    [JsonIgnore]
    public string LicenseInstallationToken => SecretProtection.Unprotect(ProtectedLicenseInstallationToken);
}

internal sealed record InstallerResult(
    bool Succeeded,
    string Message,
    string? ClientConfigurationPath = null,
    bool RestartRequired = false);

internal static class SecretProtection
{
    /// <summary>
    /// The entropy is the SHA-256 hash of a fixed label, so Protect and Unprotect must share it.
    /// Changing the label makes existing protected values unreadable.
    /// </summary>
    private static readonly byte[] Entropy = SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes("Pelnoro.Installer.Request.v1"));

    /// <summary>
    /// LocalMachine scope lets any account on the same computer decrypt the value, not only the
    /// account that protected it. The plain bytes are zeroed even if Protect throws.
    /// </summary>
    public static string Protect(string value)
    {
        byte[] plain = System.Text.Encoding.UTF8.GetBytes(value);
        try
        {
            byte[] protectedData = ProtectedData.Protect(
                plain,
                Entropy,
                DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(protectedData);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public static string Unprotect(string value)
    {
        // An empty value is returned as empty without calling DPAPI, so unset secrets read as an
        // empty string.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        byte[] decoded = ProtectedData.Unprotect(
            Convert.FromBase64String(value),
            Entropy,
            DataProtectionScope.LocalMachine);
        try
        {
            return System.Text.Encoding.UTF8.GetString(decoded);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(decoded);
        }
    }
}
