using System;
using System.Security.Cryptography;

namespace Pelnoro.Shared.Auth;

/// <summary>
/// Salted one-way password hash: PBKDF2 with SHA-256, stored as "iterations.salt.hash" (Base64).
/// Only APIs that also exist on .NET Framework 4.8 are used, because the installer compiles this
/// file too.
/// </summary>
public sealed class PasswordHasher
{
    private const int Iterations = 100_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    public string Hash(string password)
    {
        var salt = new byte[SaltBytes];
        using (var random = RandomNumberGenerator.Create())
        {
            random.GetBytes(salt);
        }

        return $"{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(Derive(password, salt, Iterations))}";
    }

    /// <summary>
    /// A stored value that is not in the "iterations.salt.hash" form never verifies.
    /// </summary>
    public bool Verify(string password, string hash)
    {
        var parts = (hash ?? string.Empty).Split('.');
        if (parts.Length != 3 || !int.TryParse(parts[0], out var iterations) || iterations <= 0)
        {
            return false;
        }

        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(parts[1]);
            expected = Convert.FromBase64String(parts[2]);
        }
        catch (FormatException)
        {
            return false;
        }

        var actual = Derive(password ?? string.Empty, salt, iterations);
        // Constant-time comparison: every byte is compared whatever the first difference.
        var difference = actual.Length ^ expected.Length;
        for (var index = 0; index < actual.Length && index < expected.Length; index++)
        {
            difference |= actual[index] ^ expected[index];
        }

        return difference == 0;
    }

    private static byte[] Derive(string password, byte[] salt, int iterations)
    {
        // The static Rfc2898DeriveBytes.Pbkdf2 does not exist on .NET Framework 4.8.
#pragma warning disable SYSLIB0060
        using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256);
#pragma warning restore SYSLIB0060
        return pbkdf2.GetBytes(HashBytes);
    }
}
