/*
 * Reads an optional path segment and normalises it to one of three kinds of record. It then
 * renders the page title, a heading with a kind selector, and the list component for that kind.
 * Changing the selector does not swap the child component directly. It navigates to the kind's
 * URL, so the route parameter changes and the next render picks the component from it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelnoro.UI.Services;

namespace Pelnoro.UI.Pages;

[Authorize]
[Route("/anagrafiche/{Tipo?}")]
public class Anagrafiche : ComponentBase
{
    [Parameter]
    public string? Tipo { get; set; }

    [Inject]
    private IPelnoroUiNavigation Navigation { get; set; } = default!;

    /// <summary>
    /// The match ignores case, and "riferimenti-kleos" is an alias for posizioni. Null, empty or
    /// unknown values fall back to "debitori". For example, "/anagrafiche/AVVOCATI" yields
    /// "avvocati" and "/anagrafiche/xyz" yields "debitori".
    /// </summary>
    private string TipoSelezionato => Tipo?.ToLowerInvariant() switch
    {
        "posizioni" or "riferimenti-kleos" => "posizioni",
        "avvocati" => "avvocati",
        _ => "debitori"
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titolo => titolo.AddContent(2, "Anagrafiche - Pelnoro")));
        builder.CloseComponent();

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "content-panel anagrafica-page");

        builder.OpenElement(5, "header");
        builder.AddAttribute(6, "class", "page-heading");
        builder.AddMarkupContent(7, "<h1>Anagrafiche</h1> ");

        builder.OpenElement(8, "label");
        builder.AddAttribute(9, "class", "select-field");
        builder.AddMarkupContent(10, "<span>Tipo di anagrafica</span> ");

        builder.OpenElement(11, "select");
        builder.AddAttribute(12, "value", TipoSelezionato);
        // The binder changes no field and only calls CambiaTipo. The selected option therefore
        // keeps following TipoSelezionato until navigation updates Tipo.
        builder.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, new Action<string?>(valore => CambiaTipo(valore!)), TipoSelezionato));
        builder.SetUpdatesAttributeName("value");

        builder.OpenElement(14, "option");
        builder.AddAttribute(15, "value", "debitori");
        builder.AddContent(16, "Soggetti");
        builder.CloseElement();

        builder.OpenElement(17, "option");
        builder.AddAttribute(18, "value", "posizioni");
        builder.AddContent(19, "Posizioni");
        builder.CloseElement();

        builder.OpenElement(20, "option");
        builder.AddAttribute(21, "value", "avvocati");
        builder.AddContent(22, "Avvocati interni");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Each kind is a different component type at its own sequence number, so switching kind
        // replaces the child component instead of updating it.
        switch (TipoSelezionato)
        {
            case "posizioni":
                builder.OpenComponent<AnagrafichePosizioni>(23);
                builder.CloseComponent();
                break;
            case "avvocati":
                builder.OpenComponent<AnagraficheAvvocati>(24);
                builder.CloseComponent();
                break;
            default:
                builder.OpenComponent<AnagraficheDebitori>(25);
                builder.CloseComponent();
                break;
        }

        builder.CloseElement();
    }

    private void CambiaTipo(string tipo)
    {
        // "debitori" and anything unrecognised map to the bare "/anagrafiche". TipoSelezionato
        // reads that back as debitori through its default branch.
        var destinazione = tipo switch
        {
            "posizioni" => "/anagrafiche/posizioni",
            "avvocati" => "/anagrafiche/avvocati",
            _ => "/anagrafiche"
        };

        Navigation.NavigateTo(destinazione);
    }
}
