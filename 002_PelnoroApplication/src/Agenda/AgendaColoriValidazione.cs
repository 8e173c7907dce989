using Pelnoro.Shared.Agenda;

namespace Pelnoro.Application.Agenda;

public static class AgendaColoriValidazione
{
    /// <summary>
    /// Throws AgendaException with the validation message when the colours are not valid;
    /// otherwise returns a copy with upper-case colours and the rules ordered by their first day.
    /// Versione is kept.
    /// </summary>
    public static AgendaColori NormalizzaEValida(this AgendaColori colori)
    {
        if (colori.ErroreValidazione() is { } errore)
        {
            throw new AgendaException(errore, false);
        }

        static ColoriEtichettaAgenda Normalizza(ColoriEtichettaAgenda c) =>
            new(c.Sfondo.ToUpperInvariant(), c.Testo.ToUpperInvariant());

        return colori with
        {
            Regole = colori.Regole.OrderBy(r => r.Da).Select(r => new RegolaColoreTermine(r.Da, r.A, Normalizza(r.Colori))).ToList(),
            Stati = colori.Stati.ToDictionary(s => s.Key, s => Normalizza(s.Value))
        };
    }
}
