/*
 * Holds the MFA issuer name and the challenge lifetime in minutes.
 */
using System.Security.Cryptography;
using Pelnoro.Shared.Auth;
using QRCoder;

namespace Pelnoro.Application.Auth;

public sealed record MfaServiceOptions(
    string Issuer,
    int ChallengeMinutes);
