/*
 * Drives DatabaseProvisioner against real Firebird files in a fresh folder under
 * FirebirdDatabase.Folder. xUnit creates a new instance for every test, so each test gets its own
 * folder. The constructor opens that folder to all accounts and passes one InstallerLog to both
 * the provisioner and its process runner. Dispose drops both databases as SYSDBA and deletes the
 * folder. The tests cover a fresh install, a migration from a backup checked by SHA-256, and a
 * schema upgrade. Outcomes are checked over the application user's connection and through the
 * desktop sign-in path.
 */
extern alias Installer;
using FirebirdSql.Data.FirebirdClient;
using Pelnoro.Application.Auth;
using Pelnoro.Tests.Application;
using Installer::Pelnoro.Installer;
using Installer::Pelnoro.Installer.Services;
using Pelnoro.Shared.Auth;
using System.Security.Cryptography;

namespace Pelnoro.Tests.InstallerData;

/// <summary>
/// The installer's database steps on the local Firebird server. The methods of this class run one
/// after the other, since they share the server-wide application user.
/// </summary>
public sealed class DatabaseProvisionerTests : IDisposable
{
    /// <summary>
    /// Every provisioning call gets this name and password, and the sign-in check reuses them, so a
    /// successful login proves those calls created the administrator.
    /// </summary>
    private const string Administrator = "amministratore";
    private const string AdministratorPassword = "Primo-Accesso-2024";

    private readonly string directory = Path.Combine(
        FirebirdDatabase.Folder,
        "installer-" + Guid.NewGuid().ToString("N"));
    private readonly InstallerLog log;
    private readonly DatabaseProvisioner provisioner;
    /// <summary>
    /// The SYSDBA value is the test server's real password so the provisioner can administer the
    /// server. The application password and the MFA key are new random 32-byte values per instance,
    /// hex and base64 encoded. The names pelnoro and pelnoro_demo become the two .fdb files the
    /// tests inspect.
    /// </summary>
    private readonly ServerSecrets secrets = new(
        FirebirdDatabase.Password,
        Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
        "FirebirdServerDefaultInstance",
        "/opt/firebird",
        "pelnoro",
        "pelnoro_demo");

    public DatabaseProvisionerTests()
    {
        // The Firebird server, not this process, creates the database files.
        Directory.CreateDirectory(directory);
        // 0x1FF gives read, write and execute to owner, group and others, so the Firebird server
        // process can create files here whatever account it runs under.
        File.SetUnixFileMode(directory, (UnixFileMode)0x1FF);
        log = new InstallerLog(Path.Combine(directory, "progress.txt"), Guid.NewGuid().ToString("N"));
        // DatabaseDirectory points the provisioner at the per-test folder, which is where the
        // connection helpers below look for pelnoro.fdb and pelnoro_demo.fdb.
        provisioner = new DatabaseProvisioner(log, new ProcessRunner(log)) { DatabaseDirectory = directory };
    }

    [Fact]
    public async Task ProvisionAsync_creates_both_databases_for_the_app_user_and_the_first_administrator()
    {
        await provisioner.ProvisionAsync(3050, secrets, Administrator, AdministratorPassword);

        // The application user reaches both databases with its own password.
        foreach (string file in new[] { "pelnoro.fdb", "pelnoro_demo.fdb" })
        {
            using FbConnection connection = new(ApplicationConnection(file));
            await connection.OpenAsync();
            using FbCommand command = new("SELECT MAX(VERSIONE) FROM VERSIONE_SCHEMA", connection);
            // A freshly provisioned database reports 13 as its highest schema version, in both the
            // real and the demo file.
            Assert.Equal(13, Convert.ToInt32(await command.ExecuteScalarAsync()));
        }

        await AssertAdministratorSignsInAsync();
        // The administrator lives in the real database only.
        Assert.Equal(0, await CountAsync(SysdbaConnection("pelnoro_demo.fdb"), "SELECT COUNT(*) FROM UTENTE"));
        // The data folder is no longer free, and a second run changes nothing.
        await Assert.ThrowsAsync<FbException>(() =>
            provisioner.ProvisionAsync(3050, secrets, Administrator, AdministratorPassword));
        // The refused rerun left the existing administrator and grants working.
        await AssertAdministratorSignsInAsync();

        // With only the demo file left, a failed run drops the real database it created and
        // leaves the demo one alone.
        FbConnection.DropDatabase(SysdbaConnection("pelnoro.fdb"));
        // The demo file still exists, so this run fails again. The assertions show the real
        // database it recreated is gone afterwards, while the demo file stays.
        await Assert.ThrowsAsync<FbException>(() =>
            provisioner.ProvisionAsync(3050, secrets, Administrator, AdministratorPassword));
        Assert.False(File.Exists(Path.Combine(directory, "pelnoro.fdb")));
        Assert.True(File.Exists(Path.Combine(directory, "pelnoro_demo.fdb")));
    }

    [Fact]
    public async Task ProvisionMigratedAsync_refuses_a_wrong_hash_and_restores_the_backup_with_its_users()
    {
        // The backup is kept inside the per-test folder, so Dispose removes it along with the
        // databases.
        string backupPath = Path.Combine(directory, "cloud.fbk");
        using (FirebirdDatabase cloud = new())
        {
            // The cloud database already holds the administrator's name, inactive and locked,
            // without the ADMIN role.
            using (FbConnection connection = cloud.Open())
            using (FbCommand insert = new(
                "INSERT INTO UTENTE (OID, NOME_UTENTE, HASH_PASSWORD, ATTIVO, TENTATIVI_FALLITI, BLOCCATO_FINO_AL, PASSWORD_SCADE_IL) " +
                "VALUES (41, 'AMMINISTRATORE', 'x', '0', 5, DATEADD(1 DAY TO CURRENT_TIMESTAMP), DATEADD(-1 DAY TO CURRENT_TIMESTAMP))",
                connection))
            {
                insert.ExecuteNonQuery();
            }

            // The backup is taken before the using block disposes the source database.
            await cloud.BackupAsync(backupPath);
        }

        string sha256;
        using (FileStream stream = File.OpenRead(backupPath))
        {
            // The digest is lowercase hex. The refused call passes 64 zeros, which have the same
            // length and form, so only the value differs.
            sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }

        // A mismatched hash is rejected, and no pelnoro.fdb is left behind.
        await Assert.ThrowsAsync<InvalidOperationException>(() => provisioner.ProvisionMigratedAsync(
            3050, secrets, backupPath, new string('0', 64), Administrator, AdministratorPassword));
        Assert.False(File.Exists(Path.Combine(directory, "pelnoro.fdb")));

        await provisioner.ProvisionMigratedAsync(
            3050, secrets, backupPath, sha256, Administrator, AdministratorPassword);

        // The migrated row survives. The sign-in check then passes even though the restored row
        // carrying that name in upper case was inactive, locked, expired and lacked ADMIN.
        Assert.Equal(1, await CountAsync(SysdbaConnection("pelnoro.fdb"), "SELECT COUNT(*) FROM UTENTE WHERE OID = 41"));
        Assert.Equal(0, await CountAsync(SysdbaConnection("pelnoro_demo.fdb"), "SELECT COUNT(*) FROM UTENTE"));
        await AssertAdministratorSignsInAsync();
    }

    [Fact]
    public async Task UpgradeSchemaAsync_adds_what_is_missing_keeps_the_data_and_runs_once()
    {
        using FirebirdDatabase database = new();
        using (FbConnection connection = database.Open())
        {
            // Makes the database look older: one data row is added, the version 13 marker is
            // removed, and AGENDA_COLORI is dropped.
            foreach (string sql in new[]
            {
                "INSERT INTO UTENTE (OID, NOME_UTENTE, HASH_PASSWORD, PASSWORD_SCADE_IL) VALUES (7, 'rossi', 'x', CURRENT_TIMESTAMP)",
                "DELETE FROM VERSIONE_SCHEMA WHERE VERSIONE = 13",
                "DROP TABLE AGENDA_COLORI",
            })
            {
                using FbCommand command = new(sql, connection);
                command.ExecuteNonQuery();
            }
        }

        string script = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
        // The first call returns true because it has work to do; the repeat call returns false
        // once nothing is missing.
        Assert.True(await provisioner.UpgradeSchemaAsync(database.ConnectionString, script, CancellationToken.None));

        // AGENDA_COLORI is back with its row ID 1, and the earlier data row is untouched. Exactly
        // two version rows afterwards shows the marker was written once.
        Assert.Equal(1, await CountAsync(database.ConnectionString, "SELECT COUNT(*) FROM AGENDA_COLORI WHERE ID = 1"));
        Assert.Equal(1, await CountAsync(database.ConnectionString, "SELECT COUNT(*) FROM UTENTE WHERE OID = 7 AND NOME_UTENTE = 'rossi'"));
        Assert.Equal(2, await CountAsync(database.ConnectionString, "SELECT COUNT(*) FROM VERSIONE_SCHEMA"));
        Assert.False(await provisioner.UpgradeSchemaAsync(database.ConnectionString, script, CancellationToken.None));
    }

    /// <summary>
    /// Builds the real authentication service on an application-user connection to pelnoro.fdb and
    /// expects an immediate, fully authenticated login carrying ADMIN.
    /// </summary>
    private async Task AssertAdministratorSignsInAsync()
    {
        // The app signs in with the application user, so this also proves its grants.
        DesktopAuthenticationService authentication = new(
            new AuthRepository(new TestConnectionFactory(ApplicationConnection("pelnoro.fdb"))),
            new PasswordHasher(),
            new TokenHasher());
        DesktopAuthenticationResult result = await authentication.LoginAsync(
            new LoginRequest { NomeUtente = Administrator, Password = AdministratorPassword });

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(LoginNextStep.Authenticated, result.NextStep);
        Assert.Contains("ADMIN", result.User!.Ruoli);
    }

    /// <summary>
    /// Opens its own connection per call and returns the first column of the first row as an int.
    /// </summary>
    private static async Task<int> CountAsync(string connectionString, string sql)
    {
        using FbConnection connection = new(connectionString);
        await connection.OpenAsync();
        using FbCommand command = new(sql, connection);
        return Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    private string ApplicationConnection(string file) =>
        Connection(file, InstallerConstants.AppFirebirdUser, secrets.ApplicationPassword);

    /// <summary>
    /// SYSDBA uses the test server password, the same value given to the provisioner in secrets.
    /// </summary>
    private string SysdbaConnection(string file) => Connection(file, "SYSDBA", FirebirdDatabase.Password);

    // The provisioner always works on localhost, so its databases are reached there.
    private string Connection(string file, string user, string password) =>
        FirebirdDatabase.ConnectionStringFor(Path.Combine(directory, file), user, password, host: "localhost");

    public void Dispose()
    {
        // A drop fails for a file the test never made, for example the real database after a
        // refused migration, and that failure is ignored so cleanup still reaches the folder.
        foreach (string file in new[] { "pelnoro.fdb", "pelnoro_demo.fdb" })
        {
            try
            {
                FbConnection.DropDatabase(SysdbaConnection(file));
            }
            catch (Exception)
            {
                // Not created by this test.
            }
        }

        log.Dispose();
        // The log is disposed first because its progress.txt lives inside the folder being
        // deleted.
        Directory.Delete(directory, recursive: true);
    }
}
