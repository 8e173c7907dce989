/*
 * Keeps a grid's multi-column sort order over an enum of fields and round-trips it through a
 * string. It also holds the preference DTOs. After every GridOrdering change at least one
 * criterion remains, falling back to the default field ascending.
 */
using System.ComponentModel.DataAnnotations;

namespace Pelnoro.Shared.Preferenze;

/// <summary>
/// Ordinamento applicabile a una pratica o a un fascicolo. I filtri riusano i DTO specializzati della
/// rispettiva griglia, così l'API preferenze non conosce criteri di recupero.
/// </summary>
public enum GridSortDirection
{
    None,
    Ascending,
    Descending
}

public sealed record GridSortCriterion<TField>(TField Field, GridSortDirection Direction) where TField : struct, Enum;

/// <summary>Stato ordinamento trasversale alle liste pratiche e fascicoli.</summary>
public sealed class GridOrdering<TField> where TField : struct, Enum
{
    private TField defaultField;
    /// <summary>
    /// List position is sort priority: the first entry sorts first.
    /// </summary>
    private readonly List<GridSortCriterion<TField>> criteria;

    public GridOrdering(TField defaultField)
    {
        this.defaultField = defaultField;
        criteria = [new(defaultField, GridSortDirection.Ascending)];
    }
    public IReadOnlyList<GridSortCriterion<TField>> Criteria => criteria;
    /// <summary>
    /// One-based position of the field among the criteria; FindIndex's -1 for an absent field
    /// becomes 0.
    /// </summary>
    public int Priority(TField field) => criteria.FindIndex(item => EqualityComparer<TField>.Default.Equals(item.Field, field)) + 1;
    public GridSortDirection Direction(TField field)
        => Priority(field) is var priority && priority > 0 ? criteria[priority - 1].Direction : GridSortDirection.None;
    /// <summary>
    /// Without add, the field replaces every other criterion; directions cycle Ascending,
    /// Descending, None. Example: with only default A ascending, Change(A, false, false) leaves A
    /// descending; a second call yields None, and EnsureDefault restores A ascending.
    /// </summary>
    public void Change(TField field, bool add, bool remove)
    {
        var index = Priority(field) - 1;
        if (remove)
        {
            if (index >= 0) criteria.RemoveAt(index);
        }
        else
        {
            // Computed before any clearing, so the cycle follows the field's current direction.
            var next = Direction(field) is GridSortDirection.Ascending ? GridSortDirection.Descending
                : Direction(field) is GridSortDirection.Descending ? GridSortDirection.None : GridSortDirection.Ascending;
            if (!add)
            {
                criteria.Clear();
                index = -1;
            }
            if (index < 0 && next != GridSortDirection.None) criteria.Add(new(field, next));
            else if (index >= 0 && next == GridSortDirection.None) criteria.RemoveAt(index);
            else if (index >= 0) criteria[index] = new(field, next);
        }
        EnsureDefault();
    }
    /// <summary>
    /// Writes entries such as Field:Ascending joined by semicolons, the format Restore reads.
    /// </summary>
    public string Serialize() => string.Join(';', criteria.Select(item => $"{item.Field}:{item.Direction}"));
    public void Restore(string? value)
    {
        criteria.Clear();
        foreach (var raw in (value ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = raw.Split(':');
            // Skips malformed entries, undefined fields (numeric strings pass TryParse), None
            // directions and repeated fields, so the first occurrence wins.
            if (parts.Length != 2 || !Enum.TryParse<TField>(parts[0], out var field) || !Enum.IsDefined(field)
                || !Enum.TryParse<GridSortDirection>(parts[1], out var direction)
                || direction is not (GridSortDirection.Ascending or GridSortDirection.Descending) || Priority(field) > 0) continue;
            criteria.Add(new(field, direction));
        }
        EnsureDefault();
    }
    private void EnsureDefault() { if (criteria.Count == 0) criteria.Add(new(defaultField, GridSortDirection.Ascending)); }
}

public sealed record PreferenzeUtenteDto(string CodiceTema, string? FiltriPratiche = null, string? OrdinamentoPratiche = null);

public sealed class AggiornaPreferenzeUtenteRequest
{
    [Required, StringLength(40)]
    public string CodiceTema { get; set; } = string.Empty;
}

public sealed class AggiornaPreferenzePraticheRequest
{
    public string? FiltriPratiche { get; set; }
    public string? OrdinamentoPratiche { get; set; }
}
