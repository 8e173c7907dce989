// PLACEHOLDER until issue 9: the member WizardForm calls after an install, refusing to write, so
// the wizard reports that the per-user settings were not saved. Issue 9 writes the real class.
namespace Pelnoro.Installer.Services;

internal static class WindowsSettingsProvisioner
{
    public static void WriteForCurrentUser(ClientConnectionConfiguration connection) =>
        throw new InvalidOperationException("Il salvataggio della configurazione utente non è disponibile in questo installer.");
}
