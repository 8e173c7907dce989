/*
 * Holds a client's server address, database names, credentials and encryption key, plus optional
 * license values.
 */
namespace Pelnoro.Installer.Services;

internal sealed record ClientConnectionConfiguration(string Server, int Port, string Database,
    string DemoDatabase, string User, string ApplicationPassword, string MfaEncryptionKey,
    string? LicenseInstallationId = null, string? LicenseInstallationToken = null);
