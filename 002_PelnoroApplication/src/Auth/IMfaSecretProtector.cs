/*
 * Declares paired Protect and Unprotect string calls, each given the user oid.
 */
namespace Pelnoro.Application.Auth;

public interface IMfaSecretProtector
{
    string Protect(string secret, int userOid);
    string Unprotect(string protectedSecret, int userOid);
}
