/*
 * Keeps a remember-me token and its expiry under the current Windows user's registry hive, with
 * the token encrypted by DPAPI for the current user plus a fixed entropy. SaveAsync encrypts,
 * base64-encodes and writes both values. LoadAsync reads them back and decrypts the token, or
 * returns null when either value is absent or unusable. Delete drops the whole subkey. Both async
 * methods finish synchronously and return completed tasks.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Pelnoro.Windows.Auth;

/// <summary>
/// Salva il token remember-me nel registro dell'utente Windows corrente, protetto tramite DPAPI.
/// </summary>
public sealed class WindowsRememberedSessionStore
{
    private const string RegistryPath = @"Software\Pelnoro\Windows\Auth";
    /// <summary>
    /// Protect and Unprotect must get these same 32 bytes, so changing the seed string makes tokens
    /// saved earlier fail to decrypt.
    /// </summary>
    private static readonly byte[] Entropy = SHA256.HashData(Encoding.UTF8.GetBytes("Pelnoro.Windows.RememberedSession.v2"));

    public Task<RememberedSessionData?> LoadAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
        var encodedProtectedToken = key?.GetValue("Token") as string;
        // The expiry must be stored as a QWord so it unboxes to long, and the range check keeps
        // the DateTime constructor below from throwing; a value of 0 yields null.
        if (string.IsNullOrWhiteSpace(encodedProtectedToken)
            || key!.GetValue("ExpiresAtUtcTicks") is not long ticks
            || ticks <= 0
            || ticks > DateTime.MaxValue.Ticks)
        {
            return Task.FromResult<RememberedSessionData?>(null);
        }

        // A malformed base64 value or a failed decryption throws here instead of returning null.
        var protectedToken = Convert.FromBase64String(encodedProtectedToken);
        var plaintext = ProtectedData.Unprotect(protectedToken, Entropy, DataProtectionScope.CurrentUser);
        try
        {
            var token = Encoding.UTF8.GetString(plaintext);
            return Task.FromResult<RememberedSessionData?>(new RememberedSessionData(token, new DateTime(ticks, DateTimeKind.Utc)));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedToken);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    public Task SaveAsync(string token, DateTime expiresAtUtc, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var plaintext = Encoding.UTF8.GetBytes(token);
        try
        {
            var protectedToken = ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegistryPath, writable: true)
                    ?? throw new InvalidOperationException("Impossibile memorizzare la sessione nel profilo Windows corrente.");
                // A Local or Unspecified kind is converted as local time; a Utc value keeps its
                // ticks.
                var ticks = expiresAtUtc.ToUniversalTime().Ticks;

                key.SetValue("Token", Convert.ToBase64String(protectedToken), RegistryValueKind.String);
                key.SetValue("ExpiresAtUtcTicks", ticks, RegistryValueKind.QWord);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(protectedToken);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
        return Task.CompletedTask;
    }

    public void Delete()
    {
        // A missing key is ignored, so calling Delete repeatedly is harmless.
        Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, throwOnMissingSubKey: false);
    }
}

public sealed record RememberedSessionData(string Token, DateTime ExpiresAtUtc);
