/*
 * Round-trips the configuration package that the server install writes for its clients. The
 * package is written to disk and read back into a client configuration built from the same
 * secrets. Its raw bytes are then checked: neither the SYSDBA password nor the server name appears
 * in its UTF-8 text. Flipping one bit at any of four spread offsets makes Unprotect throw, and so
 * does a package cut to 40 bytes.
 */
extern alias Installer;
using Installer::Pelnoro.Installer.Services;

namespace Pelnoro.Tests.InstallerData;

public sealed class ClientConfigurationPackageTests
{
    private static readonly ServerSecrets Secrets = new(
        "sysdba-secret",
        "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF",
        "bWZhLWtleS1tZmEta2V5LW1mYS1rZXktbWZhLWtleS0=",
        "FirebirdServerDefaultInstance",
        @"C:\Program Files\Firebird\Firebird_3_0",
        "pelnoro_01",
        "pelnoro_demo_01",
        Guid.NewGuid().ToString(),
        "licence-token");

    [Fact]
    public void The_server_package_reads_back_on_a_client_and_a_changed_one_is_refused()
    {
        string path = ClientConfigurationPackage.WriteServerPackage("STUDIO-SERVER", 3051, Secrets);
        try
        {
            Assert.Equal(ClientConfigurationPackage.FileName, Path.GetFileName(path));
            // The SYSDBA secret, the Firebird service name and the install folder from Secrets
            // have no counterpart here; the user is the fixed application user name.
            ClientConnectionConfiguration expected = new(
                "STUDIO-SERVER", 3051, "pelnoro_01", "pelnoro_demo_01", "PELNORO_WINDOWS_APP",
                Secrets.ApplicationPassword, Secrets.MfaEncryptionKey,
                Secrets.LicenseInstallationId, Secrets.LicenseInstallationToken);
            Assert.Equal(expected, ClientConfigurationPackage.ReadFile(path));

            byte[] package = File.ReadAllBytes(path);
            // The SYSDBA password never travels to the clients, and nothing is in clear text.
            Assert.DoesNotContain("sysdba-secret", System.Text.Encoding.UTF8.GetString(package));
            Assert.DoesNotContain("STUDIO-SERVER", System.Text.Encoding.UTF8.GetString(package));

            // The four offsets are the first byte, byte 20, the middle and the last byte; for a
            // 200-byte package they are 0, 20, 100 and 199. Each flipped bit must be detected.
            foreach (int index in new[] { 0, 20, package.Length / 2, package.Length - 1 })
            {
                byte[] changed = (byte[])package.Clone();
                changed[index] ^= 0x01;
                Assert.Throws<InvalidOperationException>(() => ClientConfigurationPackage.Unprotect(changed));
            }

            Assert.Throws<InvalidOperationException>(() => ClientConfigurationPackage.Unprotect(package[..40]));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
