// PLACEHOLDER until issue 10: the members WizardForm calls. With no vendor portal behind it, the
// licence activation and the cloud migration always fail; nothing here can grant a licence.
// Issue 10 writes the real portal client.
namespace Pelnoro.Installer.Services;

internal sealed class InstallerOnlineService
{
    public Task<OnlineLicenseActivation> ActivateLicenseAsync(string installationId, IProgress<string> progress,
        CancellationToken cancellationToken) =>
        throw new InvalidOperationException("Portale Pelnoro non raggiungibile: l'attivazione della licenza non è possibile.");

    public Task<DownloadedMigrationBackup> DownloadCloudBackupAsync(IProgress<string> progress,
        CancellationToken cancellationToken) =>
        throw new InvalidOperationException("Pelnoro Cloud non raggiungibile: la migrazione non è possibile.");
}
