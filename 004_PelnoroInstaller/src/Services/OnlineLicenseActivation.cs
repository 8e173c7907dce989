namespace Pelnoro.Installer.Services;

/// <summary>
/// An activation the portal authorised: the installation id it was asked for and the token it
/// issued. ValidUntil is null when the portal gives no end date.
/// </summary>
internal sealed record OnlineLicenseActivation(string InstallationId, string InstallationToken, DateTime? ValidUntil);
