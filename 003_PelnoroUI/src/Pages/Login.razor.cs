/*
 * Renders the sign-in page inside AuthLayout: a form bound to a single LoginRequest, an optional
 * remember-me checkbox, an optional database-configuration button and a version footer. A valid
 * submit passes the model and the checkbox state to IAuthenticationUiSession.LoginAsync. The
 * returned LoginNextStep selects where to navigate: the destination page, the password-change page
 * or the MFA page; any other value shows an error. The returnUrl query value is checked by
 * Destination before any use, and WithReturnUrl carries it forward to the follow-up steps. A user
 * who is already signed in is redirected as soon as the component initializes.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelnoro.Shared.Auth;
using Pelnoro.UI.Layout;
using Pelnoro.UI.Services;


namespace Pelnoro.UI.Pages;

[Layout(typeof(AuthLayout))]
[Route("/login")]
public class Login : ComponentBase
{
    /// <summary>
    /// The one model instance the EditForm validates; the input fields write straight into its
    /// properties.
    /// </summary>
    private readonly LoginRequest model = new();
    private string? errorMessage;
    /// <summary>
    /// Set when a submit starts; reset only when login fails, because the success branches navigate
    /// away from the page.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Sent to LoginAsync with the model; the checkbox that edits it appears only when the session
    /// reports SupportsRememberMe.
    /// </summary>
    private bool rememberMe;

    [Inject] private IPelnoroUiHostInfo HostInfo { get; set; } = default!;
    [Inject] private IAuthenticationUiSession AuthState { get; set; } = default!;
    [Inject] private IPelnoroUiNavigation Navigation { get; set; } = default!;
    /// <summary>
    /// Set by the parent together with OnConfigureDatabase; when true, the form shows a secondary
    /// button that invokes that callback.
    /// </summary>
    [Parameter] public bool ShowConfigureDatabase { get; set; }
    [Parameter] public EventCallback OnConfigureDatabase { get; set; }
    /// <summary>
    /// Filled from the ?returnUrl= query string; it is raw input and is used only through
    /// Destination.
    /// </summary>
    [SupplyParameterFromQuery(Name = "returnUrl")] public string? ReturnUrl { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Accesso - Pelnoro")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, " ");

        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "class", "auth-card");
        builder.AddAttribute(6, "aria-labelledby", "login-title");
        builder.AddMarkupContent(7,
            "<div class=\"auth-heading\"><span class=\"eyebrow\">Pelnoro</span> "
            + "<h1 id=\"login-title\">Accesso</h1> "
            + "<p>Inserisci le credenziali per continuare.</p></div>");

        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "alert");
            builder.AddAttribute(10, "role", "alert");
            builder.AddContent(11, errorMessage);
            builder.CloseElement();
        }

        builder.OpenComponent<EditForm>(12);
        builder.AddAttribute(13, "Model", model);
        builder.AddAttribute(14, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, LoginAsync));
        // The EditContext argument is unused; the fields are written into the form's own builder
        // by RenderFormFields, whose sequence numbers 16 to 54 fall between those used here.
        builder.AddAttribute(15, "ChildContent", (RenderFragment<EditContext>)(context => form => RenderFormFields(form)));
        builder.CloseComponent();
        builder.AddMarkupContent(55, " ");

        builder.OpenElement(56, "footer");
        builder.AddAttribute(57, "class", "auth-footer");
        builder.OpenElement(58, "span");
        builder.AddContent(59, "Versione ");
        builder.AddContent(60, HostInfo.Version);
        builder.CloseElement();
        builder.AddMarkupContent(61, " ");
        builder.OpenElement(62, "span");
        builder.AddContent(63, HostInfo.BuildDescription);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderFormFields(RenderTreeBuilder form)
    {
        form.OpenComponent<DataAnnotationsValidator>(16);
        form.CloseComponent();
        form.AddMarkupContent(17, " ");
        form.OpenComponent<ValidationSummary>(18);
        form.CloseComponent();
        form.AddMarkupContent(19, " ");

        form.AddMarkupContent(20, "<label for=\"username\">Nome utente</label> ");
        form.OpenComponent<InputText>(21);
        form.AddAttribute(22, "id", "username");
        form.AddAttribute(23, "autocomplete", "username");
        // Value, ValueChanged and ValueExpression together are what @bind-Value expands to; the
        // expression lets the EditContext identify the field for validation.
        form.AddAttribute(24, "Value", model.NomeUtente);
        form.AddAttribute(25, "ValueChanged", EventCallback.Factory.Create<string>(this, value => model.NomeUtente = value));
        form.AddAttribute(26, "ValueExpression", (Expression<Func<string>>)(() => model.NomeUtente));
        form.CloseComponent();
        form.AddMarkupContent(27, " ");

        form.AddMarkupContent(28, "<label for=\"password\">Password</label> ");
        form.OpenComponent<InputText>(29);
        form.AddAttribute(30, "id", "password");
        form.AddAttribute(31, "type", "password");
        form.AddAttribute(32, "autocomplete", "current-password");
        form.AddAttribute(33, "Value", model.Password);
        form.AddAttribute(34, "ValueChanged", EventCallback.Factory.Create<string>(this, value => model.Password = value));
        form.AddAttribute(35, "ValueExpression", (Expression<Func<string>>)(() => model.Password));
        form.CloseComponent();

        if (AuthState.SupportsRememberMe)
        {
            form.OpenElement(36, "label");
            form.AddAttribute(37, "class", "checkbox-field remember-me-field");
            form.OpenElement(38, "input");
            form.AddAttribute(39, "type", "checkbox");
            // Manual form of a checkbox binding: CreateBinder parses the change event into a bool,
            // and SetUpdatesAttributeName tells the renderer that the browser itself updates
            // "checked".
            form.AddAttribute(40, "checked", BindConverter.FormatValue(rememberMe));
            form.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, value => rememberMe = value, rememberMe));
            form.SetUpdatesAttributeName("checked");
            form.CloseElement();
            form.AddMarkupContent(42, " ");
            form.AddMarkupContent(43, "<span>Ricordami su questo PC per 30 giorni</span>");
            form.CloseElement();
        }

        form.OpenElement(44, "button");
        form.AddAttribute(45, "class", "primary-button");
        form.AddAttribute(46, "type", "submit");
        form.AddAttribute(47, "disabled", busy);
        // The label switches while busy is true, giving visible feedback during the await in
        // LoginAsync.
        form.AddContent(48, busy ? "Accesso in corso..." : "Accedi");
        form.CloseElement();

        if (ShowConfigureDatabase)
        {
            form.OpenElement(49, "button");
            form.AddAttribute(50, "class", "secondary-button");
            form.AddAttribute(51, "type", "button");
            form.AddAttribute(52, "disabled", busy);
            form.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnConfigureDatabase));
            form.AddMarkupContent(54, " Configura database ");
            form.CloseElement();
        }
    }

    protected override void OnInitialized()
    {
        // replace: true overwrites the login entry in browser history, so going Back does not
        // return to this page.
        if (AuthState.CurrentUser is not null)
            Navigation.NavigateTo(Destination(), forceLoad: false, replace: true);
    }

    /// <summary>
    /// Blazor re-renders at the await, so the disabled button and the cleared error appear while
    /// the login request is in progress.
    /// </summary>
    private async Task LoginAsync()
    {
        busy = true;
        errorMessage = null;
        var result = await AuthState.LoginAsync(model, rememberMe);
        switch (result)
        {
            case LoginNextStep.Authenticated:
                Navigation.NavigateTo(Destination(), forceLoad: false, replace: true);
                break;
            case LoginNextStep.PasswordChangeRequired:
                Navigation.NavigateTo(WithReturnUrl("/cambia-password"), forceLoad: false, replace: true);
                break;
            // Both MFA states go to the same page, which is left to tell setup from verification.
            case LoginNextStep.MfaSetupRequired or LoginNextStep.MfaVerificationRequired:
                Navigation.NavigateTo(WithReturnUrl("/mfa"), forceLoad: false, replace: true);
                break;
            default:
                // LastError from the session takes priority; the generic invalid-credentials text
                // is used only when it is null.
                errorMessage = AuthState.LastError ?? "Nome utente o password non validi.";
                busy = false;
                break;
        }
    }

    /// <summary>
    /// Only local absolute paths are accepted. "/ordini?id=5" is kept; blank input, "ordini", or a
    /// protocol-relative "//host/x" or "/\host/x" all fall back to "/".
    /// </summary>
    private string Destination() => string.IsNullOrWhiteSpace(ReturnUrl)
        || !ReturnUrl.StartsWith("/", StringComparison.Ordinal)
        || ReturnUrl.StartsWith("//", StringComparison.Ordinal)
        || ReturnUrl.StartsWith("/\\", StringComparison.Ordinal)
            ? "/"
            : ReturnUrl;

    /// <summary>
    /// Example: ReturnUrl "/ordini?id=5" with path "/mfa" gives
    /// "/mfa?returnUrl=%2Fordini%3Fid%3D5". When Destination falls back to "/", the path is
    /// returned without a query.
    /// </summary>
    private string WithReturnUrl(string path)
    {
        var destination = Destination();
        return destination == "/"
            ? path
            : $"{path}?returnUrl={Uri.EscapeDataString(destination)}";
    }
}
