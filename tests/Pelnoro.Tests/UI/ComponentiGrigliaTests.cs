/*
 * bUnit tests for shared UI pieces. SortableColumn is wired the way AgendaPanel and Pratiche wire
 * it: Shift adds and Ctrl or Meta removes criteria on a shared GridOrdering. ConfirmDialog is
 * checked closed, open and busy. StampaGriglia.CaricaAsync fetches pages by offset for printing
 * and numbers rows across pages. It refuses a key seen twice and an empty page that claims more
 * follow.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using Pelnoro.Shared.Agenda;
using Pelnoro.Shared.Preferenze;
using Pelnoro.UI.Components.Shared;
using Pelnoro.UI.Services;

namespace Pelnoro.Tests.UI;

public class ComponentiGrigliaTests
{
    [Fact]
    public void SortableColumn_click_replaces_shift_adds_and_ctrl_or_meta_removes_criteria()
    {
        using var ctx = new BunitContext();
        var ordering = new GridOrdering<AgendaOrdinamento>(AgendaOrdinamento.Termine);
        // Every rendered column shares the same ordering instance, so a click in one column
        // changes what the others show once re-rendered.
        IRenderedComponent<SortableColumn<AgendaOrdinamento>> Colonna(AgendaOrdinamento field) =>
            ctx.Render<SortableColumn<AgendaOrdinamento>>(p => p
                .Add(c => c.Ordering, ordering)
                .Add(c => c.Field, field)
                .Add(c => c.Label, field.ToString())
                // As AgendaPanel and Pratiche do with the click they receive.
                .Add(c => c.OnSort, (MouseEventArgs args) => ordering.Change(field, args.ShiftKey, args.CtrlKey || args.MetaKey)));
        var posizione = Colonna(AgendaOrdinamento.Posizione);
        var stato = Colonna(AgendaOrdinamento.Stato);

        // A plain click replaces the default Termine criterion with Posizione ascending.
        posizione.Find("button").Click(new MouseEventArgs());
        Assert.Equal([new(AgendaOrdinamento.Posizione, GridSortDirection.Ascending)], ordering.Criteria);

        // The first shift-click adds Stato ascending; the second flips it to descending while
        // Posizione stays first.
        stato.Find("button").Click(new MouseEventArgs { ShiftKey = true });
        stato.Find("button").Click(new MouseEventArgs { ShiftKey = true });
        Assert.Equal(
            [new(AgendaOrdinamento.Posizione, GridSortDirection.Ascending), new(AgendaOrdinamento.Stato, GridSortDirection.Descending)],
            ordering.Criteria);
        // Re-rendering picks up the shared ordering's state. The indicator joins the direction
        // with the 1-based priority, so the second criterion sorting descending shows as ▼2.
        stato.Render();
        Assert.Equal("descending", stato.Find("th").GetAttribute("aria-sort"));
        Assert.Equal("▼2", stato.Find(".sort-indicator").TextContent);

        // Ctrl removes Posizione. Meta then removes the last criterion, so the ordering falls back
        // to Termine ascending and Posizione reports none.
        posizione.Find("button").Click(new MouseEventArgs { CtrlKey = true });
        Assert.Equal([new(AgendaOrdinamento.Stato, GridSortDirection.Descending)], ordering.Criteria);
        stato.Find("button").Click(new MouseEventArgs { MetaKey = true });
        Assert.Equal([new(AgendaOrdinamento.Termine, GridSortDirection.Ascending)], ordering.Criteria);
        posizione.Render();
        Assert.Equal("none", posizione.Find("th").GetAttribute("aria-sort"));
    }

    [Fact]
    public void ConfirmDialog_renders_only_when_open_and_disables_both_buttons_while_busy()
    {
        using var ctx = new BunitContext();
        int conferme = 0, annullamenti = 0;
        var dialog = ctx.Render<ConfirmDialog>(p => p
            .Add(c => c.Open, false)
            .Add(c => c.Title, "Elimina pratica")
            .Add(c => c.Message, "Confermi?")
            .Add(c => c.ConfirmLabel, "Elimina")
            .Add(c => c.ConfirmButtonClass, "danger-button")
            .Add(c => c.OnConfirm, () => conferme++)
            .Add(c => c.OnCancel, () => annullamenti++));
        // While closed the dialog renders nothing, not even its buttons.
        Assert.Empty(dialog.FindAll("button"));

        // Only Open changes and the other parameters keep their values. The confirm button carries
        // ConfirmButtonClass, and the cancel button is secondary-button.
        dialog.Render(p => p.Add(c => c.Open, true));
        dialog.Find("button.danger-button").Click();
        dialog.Find("button.secondary-button").Click();
        Assert.Equal((1, 1), (conferme, annullamenti));

        dialog.Render(p => p.Add(c => c.Busy, true));
        // While busy, both buttons carry the disabled attribute.
        Assert.All(dialog.FindAll("button"), b => Assert.True(b.HasAttribute("disabled")));
    }

    [Fact]
    public async Task StampaGriglia_joins_pages_by_offset_and_numbers_rows_from_one()
    {
        // Offset 0 returns two items and reports more, so the next request uses offset 2, the
        // number of rows so far. That page returns one item and ends the loop.
        var pagine = new Dictionary<int, (IReadOnlyList<int>, bool)>
        {
            [0] = ([10, 11], true),
            [2] = ([12], false)
        };
        var offsets = new List<int>();
        var righe = await StampaGriglia.CaricaAsync<int, int>(
            offset => { offsets.Add(offset); return Task.FromResult(pagine[offset]); },
            x => x,
            (x, n) => new RigaStampa($"r{n}", [new CellaStampa(x.ToString())]),
            CancellationToken.None);

        Assert.Equal([0, 2], offsets);
        // Row numbers continue across pages, 1 to 3, and feed the row factory, here as the class
        // r1, r2, r3.
        Assert.Equal(["r1:10", "r2:11", "r3:12"], righe.Select(r => $"{r.Classe}:{r.Celle[0].Testo}"));
    }

    [Fact]
    public async Task StampaGriglia_refuses_a_repeated_key_and_an_empty_page_that_asks_for_more()
    {
        Task<List<RigaStampa>> Carica(Func<int, (IReadOnlyList<int>, bool)> pagina) =>
            StampaGriglia.CaricaAsync<int, int>(
                offset => Task.FromResult(pagina(offset)),
                x => x,
                (x, n) => new RigaStampa("", [new CellaStampa(x.ToString())]),
                CancellationToken.None);

        var ripetuta = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Carica(offset => offset == 0 ? ([1, 2], true) : ([2, 3], false)));
        Assert.Contains("cambiato", ripetuta.Message);

        var vuota = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Carica(offset => offset == 0 ? ([1], true) : ([], true)));
        Assert.Contains("incompleta", vuota.Message);
    }
}
