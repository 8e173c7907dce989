/*
 * Exercises the installer's payload handling against in-memory zips that are served by swapping
 * PayloadService's resource source. It covers manifest hash checks, zip extraction that refuses
 * paths leaving the target folder, and swapping the App folder with a rollback unless committed.
 * It also covers in-place file updates that keep appsettings.json and undo every change when
 * registration fails. The collection runs these tests one at a time because the resource source is
 * static.
 */
extern alias Installer;

using System.Security.Cryptography;
using System.Text;
using Installer::Pelnoro.Installer;
using Installer::Pelnoro.Installer.Services;

namespace Pelnoro.Tests.Installer;

[Collection("Installer")]
public class PayloadTests
{
    [Fact]
    public void VerifyEmbeddedPackage_checks_each_resource_against_the_manifest_hash()
    {
        // The built installer: with its payload it verifies; a development build without one fails.
        if (new PayloadService(_ => { }).HasResource("PayloadManifest.json"))
        {
            PayloadService.VerifyEmbeddedPackage();
        }
        else
        {
            Assert.Throws<InvalidDataException>(PayloadService.VerifyEmbeddedPackage);
        }

        byte[] zip = InstallerFiles.Zip(("Pelnoro.Windows.exe", "exe"));
        byte[] bootstrapper = Encoding.UTF8.GetBytes("bootstrapper");
        // The zip hash is lowercased while the bootstrapper hash is left uppercase, and the first
        // check still passes, so the hashes are compared without regard to case.
        string Manifest(string zipHash) =>
            $"{{\"Pelnoro.Windows.zip\": \"{zipHash}\", \"MicrosoftEdgeWebview2Setup.exe\": \"{Convert.ToHexString(SHA256.HashData(bootstrapper))}\"}}";
        Dictionary<string, byte[]> resources = new()
        {
            ["Pelnoro.Windows.zip"] = zip,
            ["MicrosoftEdgeWebview2Setup.exe"] = bootstrapper,
            ["PayloadManifest.json"] = Encoding.UTF8.GetBytes(Manifest(Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant()))
        };
        // Changes to the resources dictionary take effect at once, because the swapped source
        // looks it up on each call.
        using (InstallerFiles.Payload(resources))
        {
            PayloadService.VerifyEmbeddedPackage();

            // A hash that doesn't match the zip makes verification fail.
            resources["PayloadManifest.json"] = Encoding.UTF8.GetBytes(Manifest(new string('0', 64)));
            Assert.Throws<InvalidDataException>(PayloadService.VerifyEmbeddedPackage);

            // A resource that the manifest names but that is missing also makes verification fail.
            resources.Remove("MicrosoftEdgeWebview2Setup.exe");
            Assert.Throws<InvalidDataException>(PayloadService.VerifyEmbeddedPackage);
        }
    }

    [Fact]
    public void ExtractZipResource_extracts_the_tree_and_refuses_an_entry_leaving_the_folder()
    {
        using TemporaryFolder folder = new();
        // The logger argument discards messages here.
        PayloadService payload = new(_ => { });
        using (InstallerFiles.Payload(new()
        {
            ["good.zip"] = InstallerFiles.Zip(("Pelnoro.Windows.exe", "exe"), ("runtimes/win/native.dll", "native")),
            ["bad.zip"] = InstallerFiles.Zip(("inside.txt", "ok"), ("../escaped.txt", "out"))
        }))
        {
            // Entry paths with folders, such as runtimes/win/native.dll, are recreated under the
            // target.
            payload.ExtractZipResource("good.zip", folder["good"]);
            Assert.Equal("native", File.ReadAllText(folder["good/runtimes/win/native.dll"]));
            Assert.True(File.Exists(folder["good/Pelnoro.Windows.exe"]));

            // The "../escaped.txt" entry would land outside the target, so extraction throws and
            // nothing is written beside the folder.
            Assert.Throws<InvalidDataException>(() => payload.ExtractZipResource("bad.zip", folder["bad"]));
            Assert.False(File.Exists(folder["escaped.txt"]));
        }
    }

    [Fact]
    public void ApplicationDeployment_swaps_the_App_folder_and_puts_the_old_one_back_unless_committed()
    {
        using TemporaryFolder folder = new();
        using InstallerLog log = InstallerFiles.Log(folder);
        // An existing App folder holding Pelnoro.Windows.exe counts as an installation that can be
        // moved aside.
        string root = folder["root"];
        string app = Path.Combine(root, "App");
        Directory.CreateDirectory(app);
        File.WriteAllText(Path.Combine(app, "Pelnoro.Windows.exe"), "old");
        using (InstallerFiles.Payload(new() { ["Pelnoro.Windows.zip"] = InstallerFiles.Zip(("Pelnoro.Windows.exe", "new")) }))
        {
            PayloadService payload = new(log.Write);
            // Disposing without Commit puts the old App folder back.
            using (ApplicationDeployment.Install(log, payload, folder["staging1"], root))
            {
                Assert.Equal("new", File.ReadAllText(Path.Combine(app, "Pelnoro.Windows.exe")));
            }

            // Not committed: the previous copy is back and no rollback folder is left.
            Assert.Equal("old", File.ReadAllText(Path.Combine(app, "Pelnoro.Windows.exe")));
            // Only App remains under root, so the copy moved aside was cleaned up.
            Assert.Equal([app], Directory.GetDirectories(root));

            using (ApplicationDeployment deployment = ApplicationDeployment.Install(log, payload, folder["staging2"], root))
            {
                // After Commit, disposing keeps the new files, and the moved-aside copy is again
                // removed.
                deployment.Commit();
            }

            Assert.Equal("new", File.ReadAllText(Path.Combine(app, "Pelnoro.Windows.exe")));
            Assert.Equal([app], Directory.GetDirectories(root));

            // A non-empty folder that isn't a Pelnoro installation is never moved aside.
            File.Delete(Path.Combine(app, "Pelnoro.Windows.exe"));
            File.WriteAllText(Path.Combine(app, "other.txt"), "x");
            Assert.Throws<IOException>(() => ApplicationDeployment.Install(log, payload, folder["staging3"], root));
        }
    }

    [Fact]
    public async Task ApplicationFileUpdate_replaces_files_keeps_settings_and_undoes_everything_on_failure()
    {
        using TemporaryFolder folder = new();
        byte[] package = InstallerFiles.Zip(
            ("Pelnoro.Windows.exe", "new exe"),
            ("Pelnoro.Windows.dll", "new dll"),
            ("appsettings.json", "new settings"),
            ("lib/added.dll", "added"));
        using IDisposable payload = InstallerFiles.Payload(new() { ["Pelnoro.Windows.zip"] = package });

        string updated = folder["updated"];
        // The install starts with the old exe, dll and settings, at an assembly version older than
        // the installer's.
        InstallerFiles.WriteInstalledApplication(updated);
        bool registered = false;
        // The last argument runs the registration step; reaching it sets registered.
        InstallerResult result = await ApplicationFileUpdate.ExecuteAsync(
            updated, folder["staging"], _ => { }, () => registered = true);
        Assert.True(result.Succeeded);
        Assert.True(registered);
        Assert.Equal("new exe", File.ReadAllText(Path.Combine(updated, "Pelnoro.Windows.exe")));
        Assert.Equal("new dll", File.ReadAllText(Path.Combine(updated, "Pelnoro.Windows.dll")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(updated, "lib", "added.dll")));
        // appsettings.json keeps the installed content even though the package brings its own.
        Assert.Equal("old settings", File.ReadAllText(Path.Combine(updated, "appsettings.json")));

        string failed = folder["failed"];
        InstallerFiles.WriteInstalledApplication(failed);
        byte[] oldDll = File.ReadAllBytes(Path.Combine(failed, "Pelnoro.Windows.dll"));
        // The registration callback throws, and the exception reaches the caller after the update
        // is undone.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ApplicationFileUpdate.ExecuteAsync(
            failed, folder["staging"], _ => { }, () => throw new InvalidOperationException("register")));
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(failed, "Pelnoro.Windows.exe")));
        Assert.Equal(oldDll, File.ReadAllBytes(Path.Combine(failed, "Pelnoro.Windows.dll")));
        // Files the package added are removed again, and the staging folder is left empty.
        Assert.False(File.Exists(Path.Combine(failed, "lib", "added.dll")));
        Assert.Empty(Directory.GetDirectories(folder["staging"]));

        // An installed version equal to the installer's is refused: nothing to update.
        InstallerFiles.WriteInstalledApplication(failed);
        // Copying the installer's own assembly over the dll gives the installed copy the same
        // version as the installer.
        File.Copy(typeof(InstallerResult).Assembly.Location, Path.Combine(failed, "Pelnoro.Windows.dll"), true);
        await Assert.ThrowsAsync<InvalidOperationException>(() => ApplicationFileUpdate.ExecuteAsync(
            failed, folder["staging"], _ => { }));
    }
}
