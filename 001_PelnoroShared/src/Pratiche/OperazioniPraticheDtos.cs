namespace Pelnoro.Shared.Pratiche;

public sealed class AggiornaArchiviazionePraticaRequest
{
    /// <summary>
    /// Holds the target state, so false asks to leave the archive, with the same Versione rule.
    /// </summary>
    public bool Archiviata { get; set; }

    /// <summary>Versione dell'istanza pratica letta dal client in apertura, usata per la concorrenza ottimistica.</summary>
    public int Versione { get; set; }
}

/// <summary>Modifica non fisica della visibilità ordinaria di una pratica aperta.</summary>
public sealed class AggiornaEliminazionePraticaRequest
{
    /// <summary>
    /// Holds the target state, so false makes the case visible again.
    /// </summary>
    public bool Eliminata { get; set; }

    /// <summary>Versione dell'istanza pratica letta dal client in apertura, usata per la concorrenza ottimistica.</summary>
    public int Versione { get; set; }
}
