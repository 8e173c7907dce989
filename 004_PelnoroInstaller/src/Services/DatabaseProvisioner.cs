// PLACEHOLDER until issue 9: only the members InstallationEngine calls, each refusing the work, so
// the installer builds and no database step pretends to succeed. Issue 9 writes the real class.
namespace Pelnoro.Installer.Services;

internal sealed class DatabaseProvisioner(InstallerLog log, ProcessRunner processRunner)
{
    private readonly InstallerLog log = log;
    private readonly ProcessRunner processRunner = processRunner;

    public Task ProvisionAsync(int port, ServerSecrets secrets, string administratorUserName,
        string administratorPassword, CancellationToken cancellationToken) => throw NotAvailable();

    public Task ProvisionMigratedAsync(int port, ServerSecrets secrets, string backupPath, string backupSha256,
        string administratorUserName, string administratorPassword, CancellationToken cancellationToken) =>
        throw NotAvailable();

    public Task UpgradeExistingServerDatabaseAsync(bool useRegisteredServer, ExistingDatabaseTarget? target,
        CancellationToken cancellationToken) => throw NotAvailable();

    private InvalidOperationException NotAvailable()
    {
        log.Write("Preparazione dei database non disponibile in questo installer.");
        _ = processRunner;
        return new InvalidOperationException("La preparazione dei database Pelnoro non è disponibile in questo installer.");
    }
}
