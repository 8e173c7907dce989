/*
 * Exercises WindowsUpdateService against the in-process portal, started with a package file and a
 * version string. One test renders WindowsUpdateNotice with bUnit and checks that it offers a
 * newer major version, while a portal reporting the current version yields nothing. Another
 * downloads the package into a version-named cache folder. It then changes the package after the
 * manifest was read and expects a refusal with no file kept. The last checks that malformed
 * versions and an unreachable portal yield no release rather than an exception.
 */
using System.Security.Cryptography;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Pelnoro.Windows;
using Pelnoro.Windows.Services;

namespace Pelnoro.Tests.Online;

public class WindowsUpdateServiceTests
{
    /// <summary>
    /// Newer versions are built as the next major with .0.0; for a current 3.2.1 that is 4.0.0,
    /// always greater.
    /// </summary>
    private static readonly Version Current = WindowsUpdateService.CurrentVersion;

    [Fact]
    public async Task Notice_shows_a_newer_release_and_none_is_offered_when_up_to_date()
    {
        var package = Path.GetTempFileName();
        await File.WriteAllBytesAsync(package, RandomNumberGenerator.GetBytes(1_000));
        try
        {
            var newer = $"{Current.Major + 1}.0.0";
            await using (var portal = await PortaleInProva.StartAsync("--package", package, "--version", newer))
            {
                using var ctx = new BunitContext();
                ctx.Services.AddSingleton(new WindowsUpdateService(portal.Address, Path.GetTempPath()));
                var notice = ctx.Render<WindowsUpdateNotice>();
                // WaitForAssertion retries because the notice text appears only after the
                // service's asynchronous lookup completes.
                notice.WaitForAssertion(() => Assert.Contains($"È disponibile Pelnoro {newer}.", notice.Markup));
                Assert.Equal("Aggiorna ora", notice.Find("button").TextContent);
            }

            await using (var portal = await PortaleInProva.StartAsync("--package", package, "--version", Current.ToString()))
                Assert.Null(await new WindowsUpdateService(portal.Address, Path.GetTempPath()).FindNewerReleaseAsync());
        }
        finally
        {
            File.Delete(package);
        }
    }

    [Fact]
    public async Task Package_is_downloaded_and_one_not_matching_the_manifest_refused()
    {
        var work = Directory.CreateTempSubdirectory("pelnoro-update-").FullName;
        var package = Path.Combine(work, "published.exe");
        await File.WriteAllBytesAsync(package, RandomNumberGenerator.GetBytes(100_000));
        var newer = $"{Current.Major + 1}.0.0";
        try
        {
            await using var portal = await PortaleInProva.StartAsync("--package", package, "--version", newer);
            var cache = Path.Combine(work, "cache");
            var service = new WindowsUpdateService(portal.Address, cache);

            var release = await service.FindNewerReleaseAsync();
            Assert.NotNull(release);
            var installer = await service.DownloadAsync(release);
            // The installer is saved as cache, then the version, then PelnoroSetup.exe, whatever
            // the name of the served file.
            Assert.Equal(Path.Combine(cache, newer, "PelnoroSetup.exe"), installer);
            Assert.Equal(await File.ReadAllBytesAsync(package), await File.ReadAllBytesAsync(installer));

            // The package no longer matches the manifest read before: refused, and no file kept.
            File.Delete(installer);
            // The new bytes keep the same 100,000-byte length, so only the hash check can catch
            // the change.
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
    public async Task Malformed_manifest_or_unreachable_portal_offers_no_release()
    {
        var package = Path.GetTempFileName();
        await File.WriteAllBytesAsync(package, RandomNumberGenerator.GetBytes(1_000));
        try
        {
            // A two-part next-major version would be newer if accepted, and a word is no version
            // at all; both yield no release.
            foreach (var version in new[] { $"{Current.Major + 1}.0", "ultima" })
            {
                await using var portal = await PortaleInProva.StartAsync("--package", package, "--version", version);
                Assert.Null(await new WindowsUpdateService(portal.Address, Path.GetTempPath()).FindNewerReleaseAsync());
            }

            // Nothing listens on the stopped portal's address.
            Uri stopped;
            // The portal is disposed as soon as its address is read, leaving an address nothing
            // listens on.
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
