namespace Pelnoro.Installer.Services;

/// <summary>
/// An activation the portal authorised: the installation id it was asked for and the token it
/// issued. ValidUntil is null when the portal gives no end date.
/// </summary>
internal sealed record OnlineLicenseActivation(string InstallationId, string InstallationToken, DateTime? ValidUntil);

/// <summary>
/// A cloud backup downloaded under %TEMP%\PelnoroInstaller, in its own folder, and checked
/// against the size and SHA-256 (64 hex digits) the WebApp declared.
/// </summary>
internal sealed record DownloadedMigrationBackup(string Path, string Sha256, string? OriginalFileName);
