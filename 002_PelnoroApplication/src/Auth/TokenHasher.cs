using System.Security.Cryptography;
using System.Text;

namespace Pelnoro.Application.Auth;

/// <summary>
/// Hasher dei token: calcola un digest SHA-256 del token.
/// </summary>
public sealed class TokenHasher
{
    /// <summary>
    /// Produces the SHA-256 digest of the UTF-8 token and returns it as Base64.
    /// </summary>
    public string Hash(string token) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}
