/*
 * Enums for a database backup's outcome state and for how it was started.
 */
namespace Pelnoro.Shared.Amministrazione.Backup;

public enum StatoBackupDatabase
{
    InCorso,
    Completato,
    Fallito
}

public enum TipoBackupDatabase
{
    Manuale,
    Automatico
}
