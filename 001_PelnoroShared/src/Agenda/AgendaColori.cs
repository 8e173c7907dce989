namespace Pelnoro.Shared.Agenda;

/// <summary>Colori di sfondo e testo di un'etichetta dell'agenda.</summary>
public sealed record ColoriEtichettaAgenda(string Sfondo, string Testo)
{
    /// <summary>CSS inline con i colori di sfondo e testo.</summary>
    public string StileCss() => $"background-color:{Sfondo};color:{Testo}";

    /// <summary>Verifica che sfondo e testo siano entrambi nel formato `#RRGGBB`.</summary>
    public bool Validi() => RgbValido(Sfondo) && RgbValido(Testo);

    /// <summary>
    /// Only '#' followed by six hex digits in either case is accepted.
    /// </summary>
    private static bool RgbValido(string? valore) =>
        valore is { Length: 7 } && valore[0] == '#' && valore.Skip(1).All(char.IsAsciiHexDigit);
}

/// <summary>Regola di colore per un intervallo di giorni al termine dei termini non conclusi.</summary>
public sealed class RegolaColoreTermine
{
    public RegolaColoreTermine(int? da, int? a, ColoriEtichettaAgenda colori)
    {
        Da = da;
        A = a;
        Colori = colori;
    }

    public int? Da { get; set; }
    public int? A { get; set; }
    public ColoriEtichettaAgenda Colori { get; set; }

    /// <summary>
    /// A null bound leaves that side open, so a rule with both bounds null matches every day.
    /// </summary>
    public bool Include(int giorni) =>
        (Da is null && A is null) ||
        ((Da is null || Da <= giorni) && (A is null || giorni <= A));
}

public sealed record AgendaColori(
    int Versione,
    List<RegolaColoreTermine> Regole,
    Dictionary<string, ColoriEtichettaAgenda> Stati)
{
    /// <summary>Colori predefiniti: urgenza crescente tra i termini non conclusi e un colore per ogni stato.</summary>
    public static AgendaColori Predefiniti(int versione = 0)
    {
        // The ranges are contiguous and disjoint: up to -1, 0, 1 to 7, and 8 onwards.
        return new AgendaColori(versione, [
            new(null, -1, new("#BB202D", "#FFFFFF")),
            new(0, 0, new("#FF8124", "#000000")),
            new(1, 7, new("#F6C515", "#000000")),
            new(8, null, new("#205EB2", "#FFFFFF"))
        ], new() {
            [AgendaStati.NonIniziata] = new("#6939AE", "#FFFFFF"),
            [AgendaStati.Completata] = new("#08754F", "#FFFFFF"),
            [AgendaStati.Rinviata] = new("#F3A718", "#000000"),
            [AgendaStati.NonEseguita] = new("#96223B", "#FFFFFF")
        });
    }

    /// <summary>Copia indipendente per la modifica.</summary>
    public AgendaColori CopiaPerModifica() => this with
    {
        Regole = Regole.Select(r => new RegolaColoreTermine(r.Da, r.A, r.Colori)).ToList(),
        Stati = new(Stati)
    };

    public static bool TermineDaSeguire(ScadenzaAgendaDto scadenza) =>
        !scadenza.Archiviata &&
        scadenza.Stato is AgendaStati.NonIniziata or AgendaStati.Rinviata;

    /// <remarks>
    /// Una scadenza senza regola o non conclusa non ha colore.
    /// </remarks>
    public ColoriEtichettaAgenda? ColoriTermine(ScadenzaAgendaDto scadenza, DateOnly oggi)
    {
        if (!TermineDaSeguire(scadenza)) {
            return null;
        }
        // The first matching rule wins. Days are the deadline minus today, so a deadline yesterday
        // gives -1 and matches the overdue rule.
        return Regole
            .FirstOrDefault(r => r.Include(scadenza.TermineReale.DayNumber - oggi.DayNumber))
            ?.Colori;
    }

    public string? ErroreValidazione()
    {
        // Requiring the exact count with every state present rejects extra keys.
        if (Stati is null || Stati.Count != AgendaStati.Tutti.Count ||
            AgendaStati.Tutti.Any(s => !Stati.TryGetValue(s, out var c) || c?.Validi() != true))
            return "Scegli un colore RGB per lo sfondo e il testo di ogni stato.";
        if (Regole is null || Regole.Any(r => r?.Colori?.Validi() != true))
            return "Scegli un colore RGB per lo sfondo e il testo di ogni regola.";
        // If either bound is null the comparison is false, so open-ended rules pass this check.
        if (Regole.Any(r => r.Da > r.A))
            return "Il primo giorno di una regola deve precedere o coincidere con l’ultimo.";
        RegolaColoreTermine? precedente = null;
        // Sorting by Da puts open starts first, so a rule overlaps when the previous one has no
        // end, when a second one also has no start, or when it starts on or before the previous
        // end. For example, 1..7 then 7..10 is rejected, while 1..7 then 8..null passes.
        foreach (var r in Regole.OrderBy(r => r.Da)) {
            if (precedente is not null && (precedente.A is null || r.Da is null || r.Da <= precedente.A))
                return "Due regole coprono gli stessi giorni. Modifica gli estremi prima di salvare.";
            precedente = r;
        }
        return null;
    }
}
