namespace Pelnoro.Installer.Services;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// The encrypted file that the server install leaves in Public Documents for the office's client
/// PCs. It is opened on other machines, so it can't use this machine's DPAPI: like the installer
/// request's entropy, its AES and HMAC-SHA256 keys are derived from fixed labels. The HMAC covers
/// header, IV and ciphertext, so a modified or truncated file is refused before decryption.
/// </summary>
internal static class ClientConfigurationPackage
{
    public const string FileName = "PelnoroClient.pelnoroconfig";

    private const int IvLength = 16;
    private const int MacLength = 32;
    private static readonly byte[] Header = Encoding.ASCII.GetBytes("PELNOROCFG1");
    private static readonly byte[] EncryptionKey = SHA256.HashData(
        Encoding.UTF8.GetBytes("Pelnoro.ClientConfiguration.v1.Encryption"));
    private static readonly byte[] AuthenticationKey = SHA256.HashData(
        Encoding.UTF8.GetBytes("Pelnoro.ClientConfiguration.v1.Authentication"));

    /// <summary>
    /// Writes the package for this server and returns its path. The clients reach the server by
    /// its machine name and connect with the application user, never as SYSDBA.
    /// </summary>
    public static string WriteServerPackage(string serverName, int port, ServerSecrets secrets)
    {
        ClientConnectionConfiguration configuration = new(
            serverName,
            port,
            secrets.RealDatabaseAlias,
            secrets.DemoDatabaseAlias,
            InstallerConstants.AppFirebirdUser,
            secrets.ApplicationPassword,
            secrets.MfaEncryptionKey,
            secrets.LicenseInstallationId,
            secrets.LicenseInstallationToken);
        string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
            FileName);
        // A temporary file moved over the target never leaves a half-written package behind.
        string temporaryPath = path + ".tmp";
        File.WriteAllBytes(temporaryPath, Protect(configuration));
        File.Move(temporaryPath, path, overwrite: true);
        return path;
    }

    public static ClientConnectionConfiguration ReadFile(string path) => Unprotect(File.ReadAllBytes(path));

    public static ClientConnectionConfiguration Unprotect(byte[] package)
    {
        int cipherLength = package.Length - Header.Length - IvLength - MacLength;
        if (cipherLength <= 0 || !package.Take(Header.Length).SequenceEqual(Header))
        {
            throw InvalidPackage();
        }

        using (HMACSHA256 hmac = new(AuthenticationKey))
        {
            byte[] expected = hmac.ComputeHash(package, 0, package.Length - MacLength);
            byte[] actual = package.Skip(package.Length - MacLength).ToArray();
            if (!expected.SequenceEqual(actual))
            {
                throw InvalidPackage();
            }
        }

        using Aes aes = Aes.Create();
        aes.Key = EncryptionKey;
        aes.IV = package.Skip(Header.Length).Take(IvLength).ToArray();
        using ICryptoTransform decryptor = aes.CreateDecryptor();
        byte[] plain = decryptor.TransformFinalBlock(package, Header.Length + IvLength, cipherLength);
        try
        {
            return JsonSerializer.Deserialize<ClientConnectionConfiguration>(plain)
                ?? throw InvalidPackage();
        }
        catch (JsonException ex)
        {
            throw InvalidPackage(ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private static byte[] Protect(ClientConnectionConfiguration configuration)
    {
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(configuration);
        try
        {
            using Aes aes = Aes.Create();
            aes.Key = EncryptionKey;
            aes.GenerateIV();
            using ICryptoTransform encryptor = aes.CreateEncryptor();
            byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            byte[] body = Header.Concat(aes.IV).Concat(cipher).ToArray();
            using HMACSHA256 hmac = new(AuthenticationKey);
            return body.Concat(hmac.ComputeHash(body)).ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private static InvalidOperationException InvalidPackage(Exception? inner = null) => new(
        "Il file di configurazione Pelnoro non è valido o è stato modificato. " +
        "Copia di nuovo il file creato sul PC server.",
        inner);
}
