/*
 * Covers the hand-off to the elevated installer worker and the process runner it uses. A request
 * is written to a folder and read back with its secrets kept only in protected form. The worker
 * reads that request, runs the engine and writes its result and progress files. ProcessRunner logs
 * each output line and throws with the exit code on failure. Some tests return early depending on
 * the operating system.
 */
extern alias Installer;

using System.Text.Json;
using Installer::Pelnoro.Installer;
using Installer::Pelnoro.Installer.Services;

namespace Pelnoro.Tests.Installer;

[Collection("Installer")]
public class WorkerTests
{
    [Fact]
    public void Request_keeps_only_protected_secrets_on_its_way_to_the_worker()
    {
        using TemporaryFolder folder = new();
        // SecretProtection is used only on Windows; elsewhere the protected fields hold opaque
        // strings and are never unprotected.
        bool dpapi = OperatingSystem.IsWindows();
        InstallerRequest request = new()
        {
            Action = InstallerAction.Install,
            Mode = InstallationMode.ServerAndClient,
            DataSource = InstallationDataSource.MigratedBackup,
            UpdateDatabaseTarget = new ExistingDatabaseTarget { Port = 3051, Database = "pelnoro" },
            AdministratorUserName = "admin",
            ProtectedAdministratorPassword = dpapi ? SecretProtection.Protect("Segreta-12345") : "opaque-admin",
            ProtectedLicenseInstallationToken = dpapi ? SecretProtection.Protect("token") : "opaque-token"
        };

        // The written JSON has no plain AdministratorPassword property and no trace of the
        // password text.
        ElevationService.WriteRequest(folder.Path, request);
        string json = File.ReadAllText(folder[ElevationService.RequestFile]);
        Assert.DoesNotContain("\"AdministratorPassword\"", json);
        Assert.DoesNotContain("Segreta-12345", json);

        InstallerRequest read = ElevationService.ReadRequest(folder.Path);
        Assert.Equal(request.RequestId, read.RequestId);
        Assert.Equal((InstallationMode.ServerAndClient, InstallationDataSource.MigratedBackup), (read.Mode, read.DataSource));
        Assert.Equal((3051, "pelnoro"), (read.UpdateDatabaseTarget!.Port, read.UpdateDatabaseTarget.Database));
        // The protected value comes back exactly as it was written.
        Assert.Equal(request.ProtectedAdministratorPassword, read.ProtectedAdministratorPassword);
        if (dpapi)
        {
            // On Windows, reading the request exposes the unprotected password and token again.
            Assert.Equal(("Segreta-12345", "token"), (read.AdministratorPassword, read.LicenseInstallationToken));
        }
    }

    [Fact]
    public void Worker_runs_the_engine_which_refuses_an_unsupported_system_and_writes_the_result()
    {
        // On Windows 10 build 17763 or later the engine wouldn't refuse the system, so the test
        // runs only where it would.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
        {
            return;
        }

        using TemporaryFolder folder = new();
        InstallerRequest request = new() { Action = InstallerAction.Repair, Mode = InstallationMode.Client };
        ElevationService.WriteRequest(folder.Path, request);

        // The worker returns 1 when the engine fails.
        Assert.Equal(1, ElevatedWorker.Run(folder.Path));

        InstallerResult result = JsonSerializer.Deserialize<InstallerResult>(
            File.ReadAllText(folder[ElevationService.ResultFile]))!;
        Assert.False(result.Succeeded);
        // The refusal message appears both in the result file and in the progress file.
        Assert.Contains("Pelnoro richiede Windows 10", result.Message);
        Assert.Contains("Pelnoro richiede Windows 10", File.ReadAllText(folder[ElevationService.ProgressFile]));
    }

    [Fact]
    public async Task ProcessRunner_logs_the_output_and_fails_with_the_exit_code()
    {
        // The test runs commands through /bin/sh, so it returns at once on Windows.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        using TemporaryFolder folder = new();
        using (InstallerLog log = InstallerFiles.Log(folder))
        {
            ProcessRunner runner = new(log);
            // Each output line is logged with the program's name in front, such as "sh: started".
            await runner.RunAsync("/bin/sh", ["-c", "echo started; echo \"quoted arg\""]);
            InvalidOperationException error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => runner.RunAsync("/bin/sh", ["-c", "echo failing >&2; exit 56"]));
            Assert.Contains("56", error.Message);
        }

        // The progress file is read only after the log has been disposed.
        string progress = File.ReadAllText(folder["progress.log"]);
        Assert.Contains("sh: started", progress);
        Assert.Contains("sh: quoted arg", progress);
        Assert.Contains("sh: failing", progress);
    }
}
