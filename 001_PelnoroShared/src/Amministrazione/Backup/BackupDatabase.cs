namespace Pelnoro.Shared.Amministrazione.Backup;

/// <summary>Stato di una copia integrale del database aziendale, esposto all'amministratore di sistema.</summary>
public sealed record BackupDatabaseDto(
    Guid Id,
    TipoBackupDatabase Tipo,
    StatoBackupDatabase Stato,
    DateTimeOffset RichiestoIl,
    DateTimeOffset? CompletatoIl,
    string RichiestoDa,
    string NomeFile,
    long? DimensioneBytes,
    string HashSha256,
    string Messaggio);

/// <summary>Risorsa di consegna del backup: mai il contenuto, soltanto URL scadente e validità.</summary>
public sealed record DownloadBackupDatabaseResponse(string Url, DateTimeOffset ScadeIl);
