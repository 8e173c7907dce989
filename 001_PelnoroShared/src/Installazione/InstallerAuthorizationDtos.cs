/*
 * Enums for an installer authorization's state and a Windows database backup's result.
 */
namespace Pelnoro.Shared.Installazione;

public enum StatoAutorizzazioneInstaller
{
    InAttesa,
    Autorizzata,
    Rifiutata,
    Scaduta,
    Fallita
}

public enum WindowsDatabaseBackupStatus
{
    Success,
    Failed,
    PasswordRequired,
    Cancelled
}
