/*
 * Routes the root page to one of three views chosen from query parameters: the agenda panel, the
 * procedure list with its type filter cards, or a two-card menu. Clicking a type card changes the
 * tipo parameter through the navigation service. ListKey then keys the Pratiche component, so each
 * filter combination gets a fresh instance. Pratiche reports a selection-only mode through
 * SoloSelezionateChanged; this disables the type cards until OnParametersSet sees the view change
 * and clears it. The stampa view hides the filter cards and retitles the page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelnoro.UI.Components.Agenda;
using Pelnoro.UI.Components.Navigation;
using Pelnoro.UI.Services;

namespace Pelnoro.UI.Pages;

[Authorize]
[Route("/")]
public class Home : ComponentBase
{
    public Home()
    {
    }

    /// <summary>
    /// Used both as the menu target and as the fallback for 'Tutte le pratiche', since
    /// sezione=pratiche alone is enough for ShowPratiche.
    /// </summary>
    private const string PraticheDestination = "/?sezione=pratiche";

    /// <summary>
    /// Mirrors the state reported by Pratiche. While true, every type card is disabled and
    /// SelectType does nothing.
    /// </summary>
    private bool soloPraticheSelezionate;
    /// <summary>
    /// Holds the ListKey from the last parameter set that showed the list, or null when another
    /// view was shown. It is compared to detect a view change.
    /// </summary>
    private string? ultimaVistaPratiche;

    [Parameter]
    [SupplyParameterFromQuery(Name = "sezione")]
    public string? SezioneQuery { get; set; }

    [Parameter]
    [SupplyParameterFromQuery(Name = "tipo")]
    public string? TipoQuery { get; set; }

    [Parameter]
    [SupplyParameterFromQuery(Name = "statoScadenza")]
    public string? StatoScadenzaQuery { get; set; }

    [Parameter]
    [SupplyParameterFromQuery(Name = "vista")]
    public string? VistaQuery { get; set; }

    private bool VistaStampa => VistaQuery == "stampa";

    [Inject]
    private IPelnoroUiNavigation Navigation { get; set; } = default!;

    private bool ShowAgenda => SezioneQuery == "agenda";
    /// <summary>
    /// Agenda takes precedence over the other parameters. A tipo or statoScadenza value alone also
    /// opens the list, even a tipo outside ActiveType's set: '/?tipo=ALTRO' opens the list with
    /// ActiveType null.
    /// </summary>
    private bool ShowPratiche => !ShowAgenda && (SezioneQuery == "pratiche"
        || !string.IsNullOrWhiteSpace(TipoQuery)
        || !string.IsNullOrWhiteSpace(StatoScadenzaQuery));

    private string Title => ShowAgenda ? "Agenda - Pelnoro"
        : ShowPratiche ? "Pratiche - Pelnoro"
        : "Pelnoro";

    /// <summary>
    /// Only these four codes pass through as a filter. Any other tipo becomes null, which is the
    /// same value the 'Tutte le pratiche' card uses.
    /// </summary>
    private string? ActiveType => TipoQuery is "RICORSO_DECRETO_INGIUNTIVO" or "OPPOSIZIONE" or "PIGNORAMENTO_PRESSO_TERZI" or "PIGNORAMENTO_MOBILIARE"
        ? TipoQuery
        : null;
    /// <summary>
    /// For example, tipo PIGNORAMENTO_MOBILIARE with no statoScadenza gives
    /// 'PIGNORAMENTO_MOBILIARE|', and no filters at all gives '|'.
    /// </summary>
    private string ListKey => $"{ActiveType}|{StatoScadenzaQuery}";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, VistaStampa ? "Anteprima di stampa - Pelnoro" : Title)));
        builder.CloseComponent();

        if (ShowAgenda)
        {
            builder.OpenComponent<AgendaPanel>(2);
            builder.AddComponentParameter(3, "VistaStampa", VistaStampa);
            builder.CloseComponent();
            return;
        }

        if (ShowPratiche)
        {
            builder.OpenElement(4, "section");
            builder.AddAttribute(5, "class", "content-panel module-home home-section-panel");
            // The card section stays in the tree but is hidden in the print view, so only the list
            // below is visible.
            builder.AddAttribute(6, "hidden", VistaStampa);
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "home-grid " + (soloPraticheSelezionate ? "grid-filters-suspended" : null));

            AddTypeCard(builder, 9, null, "calendar-clock", "Tutte le pratiche");
            AddTypeCard(builder, 10, "RICORSO_DECRETO_INGIUNTIVO", "gavel", "Ricorsi per decreto ingiuntivo");

            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "feature-card disabled");
            // The attribute has no value, so this card is always disabled. It has no onclick
            // handler and does not go through AddTypeCard.
            builder.AddAttribute(14, "disabled");
            builder.AddAttribute(15, "title", "Funzione non ancora disponibile");
            AddCardContent(builder, 16, "gavel", "Opposizioni");
            builder.CloseElement();

            AddTypeCard(builder, 17, "PIGNORAMENTO_PRESSO_TERZI", "third-parties", "Pignoramenti presso terzi");
            AddTypeCard(builder, 18, "PIGNORAMENTO_MOBILIARE", "building", "Pignoramenti mobiliari");

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<Pratiche>(19);
            builder.AddComponentParameter(20, "TipoProcedura", ActiveType);
            builder.AddComponentParameter(21, "VistaStampa", VistaStampa);
            builder.AddComponentParameter(22, "StatoScadenzaQuery", StatoScadenzaQuery);
            builder.AddComponentParameter(23, "SoloSelezionateChanged",
                EventCallback.Factory.Create<bool>(this, value => soloPraticheSelezionate = value));
            // Keying on the filter pair makes Blazor discard and recreate Pratiche whenever tipo
            // or statoScadenza changes, instead of reusing its state.
            builder.SetKey(ListKey);
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(24, "section");
        builder.AddAttribute(25, "class", "module-home");
        builder.AddAttribute(26, "aria-label", "Sezioni di Pelnoro");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "home-grid home-menu-grid");
        AddMenuCard(builder, 29, PraticheDestination, "folder", "Pratiche");
        AddMenuCard(builder, 30, "/?sezione=agenda", "calendar", "Agenda");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void AddTypeCard(RenderTreeBuilder builder, int sequence, string? type, string icon, string label)
    {
        // The 'Tutte' card passes null, so it is marked selected whenever ActiveType is null,
        // including for an unrecognised tipo.
        var selected = ActiveType == type;

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "feature-card " + (selected ? "selected" : null));
        builder.AddAttribute(3, "aria-pressed", selected ? "true" : "false");
        builder.AddAttribute(4, "disabled", soloPraticheSelezionate);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectType(type)));
        AddCardContent(builder, 6, icon, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddMenuCard(RenderTreeBuilder builder, int sequence, string destination, string icon, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "feature-card home-menu-card");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo(destination)));
        AddCardContent(builder, 4, icon, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddCardContent(RenderTreeBuilder builder, int sequence, string icon, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "feature-icon");
        builder.OpenComponent<AppIcon>(2);
        builder.AddComponentParameter(3, "Name", icon);
        builder.AddComponentParameter(4, "Size", 60);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(5, "strong");
        builder.AddContent(6, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override void OnParametersSet()
    {
        // A changed filter, or moving into or out of the list, no longer matches the stored key
        // and clears the selection mode. This matches the fresh Pratiche instance that SetKey
        // produces.
        var vista = ShowPratiche ? ListKey : null;
        if (vista != ultimaVistaPratiche)
        {
            soloPraticheSelezionate = false;
        }

        ultimaVistaPratiche = vista;
    }

    private void SelectType(string? type)
    {
        // Repeats the disabled state of the cards in case a click still arrives while selection
        // mode is on.
        if (soloPraticheSelezionate)
        {
            return;
        }

        // Without sezione=pratiche or statoScadenza, dropping tipo would leave no parameter that
        // ShowPratiche checks, and the menu would render. So 'Tutte' navigates to
        // PraticheDestination instead. For example, from '/?tipo=PIGNORAMENTO_MOBILIARE' it goes
        // to '/?sezione=pratiche'.
        if (type is null && SezioneQuery != "pratiche" && string.IsNullOrWhiteSpace(StatoScadenzaQuery))
        {
            Navigation.NavigateTo(PraticheDestination);
        }
        else
        {
            Navigation.SetQueryParameter("tipo", type);
        }
    }
}
