namespace Pelnoro.Installer;

/// <summary>
/// What the wizard was started for. The engine treats any other value as Install.
/// </summary>
internal enum InstallerAction
{
    Install,
    Update,
    Repair,
    Uninstall
}

/// <summary>
/// The role of this PC: a client of the office's server, or the server (with its own client).
/// </summary>
internal enum InstallationMode
{
    Client,
    ServerAndClient
}

/// <summary>
/// Where a new server's data comes from: an empty database, or the backup downloaded from
/// Pelnoro Cloud.
/// </summary>
internal enum InstallationDataSource
{
    EmptyDatabase,
    MigratedBackup
}
