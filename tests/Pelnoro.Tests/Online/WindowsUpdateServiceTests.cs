using System.Security.Cryptography;
using Pelnoro.Windows.Services;

namespace Pelnoro.Tests.Online;

public class WindowsUpdateServiceTests
{
    [Fact]
    public async Task Newer_release_is_found_downloaded_and_a_wrong_package_refused()
    {
        var work = Directory.CreateTempSubdirectory("pelnoro-update-").FullName;
        var package = Path.Combine(work, "published.exe");
        await File.WriteAllBytesAsync(package, RandomNumberGenerator.GetBytes(100_000));
        var newer = new Version(WindowsUpdateService.CurrentVersion.Major + 1, 0, 0).ToString();
        try
        {
            await using var portal = await PortaleInProva.StartAsync("--package", package, "--version", newer);
            var cache = Path.Combine(work, "cache");
            var service = new WindowsUpdateService(portal.Address, cache);

            var release = await service.FindNewerReleaseAsync();
            Assert.NotNull(release);
            Assert.Equal(newer, release.Version);
            var installer = await service.DownloadAsync(release);
            Assert.Equal(Path.Combine(cache, newer, "PelnoroSetup.exe"), installer);
            Assert.Equal(await File.ReadAllBytesAsync(package), await File.ReadAllBytesAsync(installer));

            // The package no longer matches the manifest read before: refused, and no file kept.
            File.Delete(installer);
            await File.WriteAllBytesAsync(package, RandomNumberGenerator.GetBytes(100_000));
            await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(release));
            Assert.Empty(Directory.GetFiles(Path.Combine(cache, newer)));
        }
        finally
        {
            Directory.Delete(work, true);
        }
    }

    [Fact]
    public async Task No_release_is_offered_for_a_malformed_or_current_manifest_or_no_portal()
    {
        var package = Path.GetTempFileName();
        await File.WriteAllBytesAsync(package, RandomNumberGenerator.GetBytes(1_000));
        try
        {
            var current = WindowsUpdateService.CurrentVersion;
            foreach (var version in new[] { $"{current.Major + 1}.0", "ultima", current.ToString() })
            {
                await using var portal = await PortaleInProva.StartAsync("--package", package, "--version", version);
                Assert.Null(await new WindowsUpdateService(portal.Address, Path.GetTempPath()).FindNewerReleaseAsync());
            }

            // Nothing listens on the stopped portal's address.
            Uri stopped;
            await using (var portal = await PortaleInProva.StartAsync())
                stopped = portal.Address;
            Assert.Null(await new WindowsUpdateService(stopped, Path.GetTempPath()).FindNewerReleaseAsync());
        }
        finally
        {
            File.Delete(package);
        }
    }
}
