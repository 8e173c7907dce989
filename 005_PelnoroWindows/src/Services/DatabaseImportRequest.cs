namespace Pelnoro.Windows.Services;

/// <summary>
/// The import panel's fields as they were at click time. DatabasePath is the new file on the
/// configured server; the administrator credentials are used for the restore only.
/// </summary>
public sealed record DatabaseImportRequest(
    string BackupPath,
    string DatabasePath,
    string AdminUser,
    string AdminPassword);
