namespace Pelnoro.Installer.Services;

/// <summary>
/// A cloud backup already downloaded into its own folder under %TEMP%\PelnoroInstaller and checked
/// against the size and SHA-256 (64 lowercase hex digits) the WebApp declared.
/// </summary>
internal sealed record DownloadedMigrationBackup(string Path, string Sha256, string? OriginalFileName);
