/*
 * Unit tests for shared rules. They cover multi-field grid ordering and its string form, password
 * policy messages, agenda colour validation and deadline colours, agenda state normalisation, and
 * the Windows release manifest reader. Every case runs on in-memory values only.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Pelnoro.Shared.Agenda;
using Pelnoro.Shared.Auth;
using Pelnoro.Shared.Installazione;
using Pelnoro.Shared.Preferenze;

namespace Pelnoro.Tests.Shared;

public class SharedRulesTests
{
    /// <summary>
    /// Three plain members give GridOrdering a small field set; the first argument to each
    /// GridOrdering is the fallback criterion.
    /// </summary>
    private enum Campo { A, B, C }

    [Fact]
    public void GridOrdering_cycles_a_field_and_keeps_or_replaces_the_others()
    {
        var ordering = new GridOrdering<Campo>(Campo.A);
        // Trace: starts at A ascending; shift-adding B gives A and B both ascending; adding A
        // again flips it to descending. Priority is 1-based by position, with 0 for an unsorted
        // field.
        ordering.Change(Campo.B, add: true, remove: false);
        ordering.Change(Campo.A, add: true, remove: false);
        Assert.Equal("A:Descending;B:Ascending", ordering.Serialize());
        Assert.Equal((1, 2, 0), (ordering.Priority(Campo.A), ordering.Priority(Campo.B), ordering.Priority(Campo.C)));

        // A third touch on A drops it, so a field cycles ascending, descending, off. A plain
        // change replaces every criterion. Removing the last criterion falls back to the default A
        // ascending.
        ordering.Change(Campo.A, add: true, remove: false);
        Assert.Equal("B:Ascending", ordering.Serialize());
        ordering.Change(Campo.C, add: false, remove: false);
        Assert.Equal("C:Ascending", ordering.Serialize());
        ordering.Change(Campo.C, add: false, remove: true);
        Assert.Equal("A:Ascending", ordering.Serialize());
    }

    [Fact]
    public void GridOrdering_restores_what_it_serialized_and_skips_bad_entries()
    {
        var ordering = new GridOrdering<Campo>(Campo.A);
        // Restore replaces the criteria, so the copy, despite its different default B, ends up
        // equal to the original.
        ordering.Restore("C:Descending;A:Ascending");
        var copy = new GridOrdering<Campo>(Campo.B);
        copy.Restore(ordering.Serialize());
        Assert.Equal(ordering.Criteria, copy.Criteria);

        // Trace: unknown X, numeric 7, direction None, a missing direction and Sideways are all
        // skipped. C descending is kept, and the later C ascending is dropped as a second entry
        // for the same field.
        copy.Restore("X:Ascending;7:Ascending;B:None;B;C:Sideways;C:Descending;C:Ascending");
        Assert.Equal([new GridSortCriterion<Campo>(Campo.C, GridSortDirection.Descending)], copy.Criteria);
        // Null restores the fallback criterion, here B ascending.
        copy.Restore(null);
        Assert.Equal("B:Ascending", copy.Serialize());
    }

    [Fact]
    public void PasswordPolicy_lists_every_rule_a_password_breaks()
    {
        // Each broken rule yields its own message: null breaks four, and each single-defect
        // password gets exactly one. A 129-character string with upper and lower case and a
        // special character still breaks exactly one rule.
        Assert.Empty(PasswordPolicy.Validate("Segreta!1"));
        Assert.Equal(4, PasswordPolicy.Validate(null).Count);
        Assert.Equal(["Inserisci almeno un carattere speciale."], PasswordPolicy.Validate("Segreta12"));
        Assert.Equal(["Inserisci almeno una lettera maiuscola."], PasswordPolicy.Validate("segreta!1"));
        Assert.Single(PasswordPolicy.Validate("Aa!" + new string('x', 126)));
    }

    [Fact]
    public void AgendaColori_validation_and_the_deadlines_to_follow()
    {
        Assert.Null(AgendaColori.Predefiniti().ErroreValidazione());
        var colori = AgendaColori.Predefiniti();
        // Each variant breaks one rule: a five-digit hex colour, an unknown state key, a rule
        // whose first day is after its last, and two rules whose open bounds cover the same days.
        Assert.NotNull((colori with { Stati = new(colori.Stati) { [AgendaStati.Completata] = new("#12345", "#FFFFFF") } }).ErroreValidazione());
        Assert.NotNull((colori with { Stati = new(colori.Stati) { ["Altro"] = new("#123456", "#FFFFFF") } }).ErroreValidazione());
        Assert.Equal("Il primo giorno di una regola deve precedere o coincidere con l’ultimo.",
            (colori with { Regole = [new(5, 1, new("#000000", "#FFFFFF"))] }).ErroreValidazione());
        Assert.Equal("Due regole coprono gli stessi giorni. Modifica gli estremi prima di salvare.",
            (colori with { Regole = [new(null, 3, new("#000000", "#FFFFFF")), new(null, null, new("#000000", "#FFFFFF"))] }).ErroreValidazione());

        // A postponed, unarchived deadline must be followed; archiving or completing it stops
        // that. Seen the day after its date, it takes the given background from the default
        // colours.
        var scadenza = new ScadenzaAgendaDto(1, 1, "P", "O", new DateOnly(2030, 1, 10), null, null, AgendaStati.Rinviata, false, 1);
        Assert.True(AgendaColori.TermineDaSeguire(scadenza));
        Assert.False(AgendaColori.TermineDaSeguire(scadenza with { Archiviata = true }));
        Assert.False(AgendaColori.TermineDaSeguire(scadenza with { Stato = AgendaStati.Completata }));
        Assert.Equal("#BB202D", colori.ColoriTermine(scadenza, new DateOnly(2030, 1, 11))!.Sfondo);
    }

    [Fact]
    public void AgendaStati_Normalizza_returns_the_canonical_state()
    {
        // Surrounding spaces and case are ignored; unknown names and null return null.
        Assert.Equal(AgendaStati.NonEseguita, AgendaStati.Normalizza("  NON ESEGUITA "));
        Assert.Null(AgendaStati.Normalizza("Sospesa"));
        Assert.Null(AgendaStati.Normalizza(null));
    }

    [Fact]
    public void WindowsRelease_reads_a_valid_manifest_and_rejects_a_bad_one()
    {
        var hash = new string('a', 64);
        // The package path is built from the version alone.
        var release = WindowsRelease.Read(Encoding.UTF8.GetBytes($$"""{"version":"11.7.0","sha256":"{{hash}}","size":1024}"""));
        Assert.Equal(new WindowsRelease("11.7.0", hash, 1024), release);
        Assert.Equal("/downloads/windows/11.7.0/PelnoroSetup.exe", release.GetPackagePath());

        // A 63-character hash and a manifest one byte over the size limit raise
        // InvalidDataException. An unknown url property fails in JSON parsing itself.
        Assert.Throws<InvalidDataException>(() => WindowsRelease.Read(Encoding.UTF8.GetBytes($$"""{"version":"11.7.0","sha256":"{{hash[..63]}}","size":1024}""")));
        Assert.Throws<InvalidDataException>(() => WindowsRelease.Read(new byte[WindowsRelease.MaximumManifestBytes + 1]));
        Assert.ThrowsAny<JsonException>(() => WindowsRelease.Read(Encoding.UTF8.GetBytes($$"""{"version":"11.7.0","sha256":"{{hash}}","size":1,"url":"x"}""")));
    }
}
