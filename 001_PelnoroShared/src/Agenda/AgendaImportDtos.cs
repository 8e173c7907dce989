namespace Pelnoro.Shared.Agenda;

/// <summary>
/// Esito completo dell'applicazione di un'importazione Agenda da Excel.
/// </summary>
/// <param name="PosizioniCreate">Nuove posizioni create.</param>
/// <param name="ScadenzeInserite">Nuove scadenze inserite.</param>
/// <param name="StatiAggiornati">Scadenze esistenti aggiornate.</param>
/// <param name="Invariate">Righe già coerenti.</param>
/// <param name="Saltate">Righe escluse dall'utente.</param>
public sealed record AgendaRiepilogoImportDto(
    int PosizioniCreate,
    int ScadenzeInserite,
    int StatiAggiornati,
    int Invariate,
    int Saltate);

/// <summary>
/// Valori effettivi di una riga dell'Excel importato o della correzione manuale.
/// </summary>
/// <param name="Posizione">Posizione da usare per verifica, creazione o aggiornamento.</param>
/// <param name="Oggetto">Oggetto/descrizione della posizione da importare.</param>
/// <param name="TermineReale">Data commerciale effettiva dedotta dall'integrazione/comunicazione, quando presente.</param>
/// <param name="Stato">Stato ricevuto o corretto.</param>
public sealed record AgendaDatiImportDto(
    string Posizione,
    string Oggetto,
    DateOnly? TermineReale,
    string Stato);

/// <summary>
/// Azione scelta per una riga segnalata per verifica.
/// </summary>
/// <param name="Riga">Numero di riga Excel restituito dall'analisi.</param>
/// <param name="Salta">True se la riga non deve essere applicata.</param>
/// <param name="Correzione">Valori sostitutivi quando la riga deve essere importata.</param>
/// <param name="UsaStatoKleos">True per caricare i campi evasi dal Piano legale; null mantiene il valore presente nel modulo.</param>
public sealed record AgendaDecisioneImportDto(
    int Riga,
    bool Salta,
    AgendaDatiImportDto? Correzione,
    bool? UsaStatoKleos,
    int? Versione,
    int? ScadenzaOid);

/// <summary>
/// Cella letta dall'Excel originale e mostrata nel riquadro di verifica.
/// </summary>
/// <param name="Colonna">Lettera colonna Excel.</param>
/// <param name="Valore">Valore formattato mostrato al client.</param>
public sealed record AgendaCampoExcelDto(
    string Colonna,
    string Valore);

/// <summary>
/// Riga esclusa automaticamente dal caricamento diretto e richiesta al client.
/// </summary>
/// <param name="Riga">Riga Excel.</param>
/// <param name="Motivo">Motivo di blocco o conflitto.</param>
/// <param name="Dati">Valori estratti per mostrare lo stato nel form.</param>
/// <param name="VersioneConflitto">Versione corrente quando la riga va salvata/ignorata manualmente.</param>
/// <param name="Campi">Cella Excel originale mostrata come Colonna -> Valore.</param>
public sealed record AgendaRigaDaVerificareDto(
    int Riga,
    string Motivo,
    AgendaDatiImportDto Dati,
    IReadOnlyList<AgendaCampoExcelDto> Campi,
    int? VersioneConflitto = null,
    int? ScadenzaOid = null);
