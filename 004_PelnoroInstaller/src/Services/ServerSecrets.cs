/*
 * Immutable records that carry installer data: credentials and key material for a server setup, a
 * detected Firebird service with its install root and port, and a database file located under such
 * a service.
 */
using System.Security.Cryptography;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Win32;

namespace Pelnoro.Installer.Services;

/// <summary>
/// The two license values default to null, so a record can be built before any license data exists.
/// </summary>
internal sealed record ServerSecrets(
    string SysdbaPassword,
    string ApplicationPassword,
    string MfaEncryptionKey,
    string FirebirdServiceName,
    string FirebirdRoot,
    string RealDatabaseAlias,
    string DemoDatabaseAlias,
    string? LicenseInstallationId = null,
    string? LicenseInstallationToken = null);

internal sealed record FirebirdInstanceInfo(string ServiceName, string DisplayName, string Root, int Port)
{
    /// <summary>
    /// Gives a one-line label, e.g. "Main (FB3, porta 3050)".
    /// </summary>
    public override string ToString() => $"{DisplayName} ({ServiceName}, porta {Port})";
}

internal sealed record ExistingFirebirdDatabase(string ServiceName, string FirebirdRoot, string DatabasePath);
