/*
 * Runs InstallerOnlineService against the portal app hosted in this process by PortaleInProva. The
 * first test checks that a refused activation throws, opens exactly one browser URL under
 * /attivazione/, and reports progress. The second serves a temp file of random bytes as the cloud
 * backup and checks the downloaded path, bytes, SHA-256 and original name. It then rewrites the
 * file during the authorisation callback, so the hash declared earlier no longer matches. The
 * download must then be refused, leaving no new folder behind.
 */
extern alias Installer;

using System.Security.Cryptography;
using Installer::Pelnoro.Installer.Services;

namespace Pelnoro.Tests.Online;

public class InstallerOnlineTests
{
    /// <summary>
    /// Each download lands in its own subfolder here; counting subfolders before and after shows
    /// whether a refused download left anything behind.
    /// </summary>
    private static readonly string MigrationRoot = Path.Combine(Path.GetTempPath(), "PelnoroInstaller");

    [Fact]
    public async Task Activation_is_refused_so_the_wizard_gets_no_licence()
    {
        await using var portal = await PortaleInProva.StartAsync();
        var opened = new List<Uri>();
        // Both base addresses point at the same local portal. The third argument receives each URL
        // the service would open in a browser; here those URLs are only recorded.
        var service = new InstallerOnlineService(portal.Address, portal.Address, opened.Add);
        var progress = new List<string>();

        // The wizard keeps licenseActivation null when this throws, so Next stays blocked on the
        // activation page and the request carries no token.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.ActivateLicenseAsync(
            Guid.NewGuid().ToString("D"), new SyncProgress(progress), CancellationToken.None));

        Assert.Contains("rifiutata", error.Message);
        // The opened URL must start with the portal's /attivazione/ path; there must be exactly
        // one.
        Assert.StartsWith(new Uri(portal.Address, "/attivazione/").AbsoluteUri, Assert.Single(opened).AbsoluteUri);
        Assert.NotEmpty(progress);
    }

    [Fact]
    public async Task Migration_backup_is_downloaded_checked_and_a_changed_one_refused()
    {
        var backup = Path.GetTempFileName();
        await File.WriteAllBytesAsync(backup, RandomNumberGenerator.GetBytes(200_000));
        try
        {
            await using var portal = await PortaleInProva.StartAsync("--backup", backup);
            using var browser = new HttpClient();
            var service = new InstallerOnlineService(portal.Address, portal.Address,
                url => browser.PostAsync(url + "/autorizza", null).GetAwaiter().GetResult().EnsureSuccessStatusCode());

            var downloaded = await service.DownloadCloudBackupAsync(new SyncProgress([]), CancellationToken.None);
            try
            {
                Assert.StartsWith(MigrationRoot + Path.DirectorySeparatorChar, downloaded.Path);
                Assert.Equal(await File.ReadAllBytesAsync(backup), await File.ReadAllBytesAsync(downloaded.Path));
                // Convert.ToHexString produces uppercase, so the comparison ignores case.
                Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(backup))), downloaded.Sha256, ignoreCase: true);
                Assert.Equal(Path.GetFileName(backup), downloaded.OriginalFileName);
            }
            finally
            {
                // The parent folder of the file is the download's own subfolder, removed whole.
                Directory.Delete(Path.GetDirectoryName(downloaded.Path)!, true);
            }

            // The backup changes after the WebApp declared its hash: the download is refused and
            // nothing is left in the installer's temp folder.
            var before = Directory.GetDirectories(MigrationRoot).Length;
            // This callback overwrites the backup right after approving, after the portal has
            // already declared the old file's hash.
            service = new InstallerOnlineService(portal.Address, portal.Address, url =>
            {
                browser.PostAsync(url + "/autorizza", null).GetAwaiter().GetResult().EnsureSuccessStatusCode();
                File.WriteAllBytes(backup, RandomNumberGenerator.GetBytes(200_000));
            });
            await Assert.ThrowsAsync<InvalidDataException>(
                () => service.DownloadCloudBackupAsync(new SyncProgress([]), CancellationToken.None));
            // The refused download leaves the folder count unchanged.
            Assert.Equal(before, Directory.GetDirectories(MigrationRoot).Length);
        }
        finally
        {
            File.Delete(backup);
        }
    }

    /// <summary>Progress&lt;T&gt; posts to the thread pool; this records each message at once.</summary>
    private sealed class SyncProgress(List<string> messages) : IProgress<string>
    {
        public void Report(string value) => messages.Add(value);
    }
}
