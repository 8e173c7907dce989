namespace Pelnoro.Installer.Services;

/// <summary>
/// A licence activated on the vendor portal for this installation.
/// </summary>
internal sealed record OnlineLicenseActivation(string InstallationId, string InstallationToken, DateTimeOffset? ValidUntil);

/// <summary>
/// A cloud backup downloaded under %TEMP%\PelnoroInstaller, in its own folder, and checked
/// against its SHA-256 (64 hex digits).
/// </summary>
internal sealed record DownloadedMigrationBackup(string Path, string Sha256, string? OriginalFileName);
