/*
 * Renders the password-change page and submits it through the authentication session in one of two
 * modes. OnInitialized reads whether the session requires a change. In that forced mode the
 * current-password field is hidden and the expired-password call is used; otherwise a visitor with
 * no current user is sent to /login. The form model checks the new password against the shared
 * policy and against the confirmation before OnValidSubmit runs ChangePasswordAsync. That method
 * updates busy and errorMessage for the next render, and on success navigates with replace to a
 * return URL that Destination limits to local paths.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelnoro.Shared.Auth;
using Pelnoro.UI.Layout;
using Pelnoro.UI.Services;

namespace Pelnoro.UI.Pages;

[Route("/cambia-password")]
[Layout(typeof(AuthLayout))]
public class CambiaPassword : ComponentBase
{
    public CambiaPassword()
    {
    }
    /// <summary>
    /// One instance is bound to the EditForm for the page's lifetime, and the InputText callbacks
    /// write straight into its properties.
    /// </summary>
    private readonly PasswordChangeFormModel model = new();
    /// <summary>
    /// Set once in OnInitialized. It switches the heading and text, hides the current-password
    /// field, and picks which session call ChangePasswordAsync makes.
    /// </summary>
    private bool forcedChange;
    /// <summary>
    /// True while a submit is in flight, which disables the button. It goes back to false only on
    /// failure, because success navigates away.
    /// </summary>
    private bool busy;
    private string? errorMessage;

    [SupplyParameterFromQuery(Name = "returnUrl")]
    public string? ReturnUrl { get; set; }

    [Inject] private IAuthenticationUiSession AuthState { get; set; } = default!;
    [Inject] private IPelnoroUiNavigation Navigation { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Cambia password - Pelnoro")));
        builder.CloseComponent();

        builder.OpenElement(2, "section");
        builder.AddAttribute(3, "class", "auth-card wide");
        builder.AddAttribute(4, "aria-labelledby", "password-title");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "auth-heading");
        builder.AddMarkupContent(7, "<span class=\"eyebrow\">Pelnoro</span>");
        builder.OpenElement(8, "h1");
        builder.AddAttribute(9, "id", "password-title");
        builder.AddContent(10, forcedChange ? "Rinnova la password" : "Cambia password");
        builder.CloseElement();
        builder.OpenElement(11, "p");
        builder.AddContent(12, forcedChange
            ? "La password è scaduta. Impostane una nuova per continuare."
            : "La nuova password avrà validità di due anni.");
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "alert");
            builder.AddAttribute(15, "role", "alert");
            builder.AddContent(16, errorMessage);
            builder.CloseElement();
        }

        builder.OpenComponent<EditForm>(17);
        builder.AddComponentParameter(18, "Model", model);
        builder.AddComponentParameter(19, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, ChangePasswordAsync));
        // The EditContext argument is ignored, and the method group BuildFormContent converts to
        // the RenderFragment the form renders.
        builder.AddAttribute(20, "ChildContent", (RenderFragment<EditContext>)(_ => BuildFormContent));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void BuildFormContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();
        builder.OpenComponent<ValidationSummary>(1);
        builder.CloseComponent();

        // In forced mode the current password is not asked for. PasswordChangeFormModel never
        // checks PasswordAttuale, so leaving it empty does not block submission.
        if (!forcedChange)
        {
            builder.AddMarkupContent(2, "<label for=\"current-password\">Password attuale</label>");
            AddPasswordInput(builder, 3, "current-password", "current-password",
                model.PasswordAttuale, value => model.PasswordAttuale = value, () => model.PasswordAttuale);
        }

        builder.AddMarkupContent(4, "<label for=\"new-password\">Nuova password</label>");
        AddPasswordInput(builder, 5, "new-password", "new-password",
            model.NuovaPassword, value => model.NuovaPassword = value, () => model.NuovaPassword);

        builder.AddMarkupContent(6, "<label for=\"confirm-password\">Conferma nuova password</label>");
        // This field shares the new-password autocomplete hint with the field above; only the id
        // differs.
        AddPasswordInput(builder, 7, "confirm-password", "new-password",
            model.ConfermaPassword, value => model.ConfermaPassword = value, () => model.ConfermaPassword);

        builder.AddMarkupContent(8, "<div class=\"password-rules\">Almeno 8 caratteri, una maiuscola, una minuscola e un carattere speciale.</div>");

        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "primary-button");
        builder.AddAttribute(11, "type", "submit");
        // Blazor omits the disabled attribute when busy is false, so the button is usable again
        // once a failed attempt resets busy.
        builder.AddAttribute(12, "disabled", busy);
        builder.AddContent(13, busy ? "Salvataggio..." : "Salva password");
        builder.CloseElement();
    }

    private void AddPasswordInput(
        RenderTreeBuilder builder,
        int sequence,
        string id,
        string autocomplete,
        string value,
        Action<string> setValue,
        Expression<Func<string>> valueExpression)
    {
        // The region restarts sequence numbering at 0 inside it, so the three calls with different
        // outer sequence numbers do not clash.
        builder.OpenRegion(sequence);
        builder.OpenComponent<InputText>(0);
        builder.AddComponentParameter(1, "id", id);
        builder.AddComponentParameter(2, "type", "password");
        builder.AddComponentParameter(3, "autocomplete", autocomplete);
        builder.AddComponentParameter(4, "Value", value);
        // The callback is created on this component, so each value change both updates the model
        // and triggers a re-render of the page.
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(6, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override void OnInitialized()
    {
        forcedChange = AuthState.RequiresPasswordChange;
        // Only the non-forced mode needs a signed-in user. Replace keeps this page out of the
        // browser history.
        if (!forcedChange && AuthState.CurrentUser is null)
        {
            Navigation.NavigateTo("/login", forceLoad: false, replace: true);
        }
    }

    private async Task ChangePasswordAsync()
    {
        // errorMessage is cleared before the await, so an earlier message does not stay on screen
        // while the request runs.
        busy = true;
        errorMessage = null;

        if (forcedChange)
        {
            var next = await AuthState.ChangeExpiredPasswordAsync(
                model.NuovaPassword,
                model.ConfermaPassword);
            // PasswordChangeRequired and both MFA steps lead to the MFA page, carrying the checked return URL.
            if (next is LoginNextStep.PasswordChangeRequired or LoginNextStep.MfaSetupRequired or LoginNextStep.MfaVerificationRequired)
            {
                Navigation.NavigateTo(WithReturnUrl("/mfa"), forceLoad: false, replace: true);
            }
            else if (next == LoginNextStep.Authenticated)
            {
                Navigation.NavigateTo(Destination(), forceLoad: false, replace: true);
            }
            else
            {
                // Falls back to a fixed message when the session reports no error text.
                errorMessage = AuthState.LastError ?? "Cambio password non riuscito.";
                busy = false;
            }
            // The forced branch ends here, so the regular ChangePasswordAsync call below never
            // runs for an expired password.
            return;
        }
        var changed = await AuthState.ChangePasswordAsync(
            model.PasswordAttuale,
            model.NuovaPassword,
            model.ConfermaPassword);

        if (changed)
        {
            Navigation.NavigateTo(Destination(), forceLoad: false, replace: true);
        }
        else
        {
            errorMessage = AuthState.LastError ?? "Cambio password non riuscito.";
            busy = false;
        }
    }

    private string Destination() =>
        string.IsNullOrWhiteSpace(ReturnUrl)
        || !ReturnUrl.StartsWith("/", StringComparison.Ordinal)
        || ReturnUrl.StartsWith("//", StringComparison.Ordinal)
        || ReturnUrl.StartsWith("/\\", StringComparison.Ordinal)
            ? "/"
            : ReturnUrl;

    /// <summary>
    /// Appends the escaped return URL unless it is just '/'. For example, ReturnUrl '/agenda' turns
    /// '/mfa' into '/mfa?returnUrl=%2Fagenda', and a missing ReturnUrl leaves '/mfa' unchanged.
    /// </summary>
    private string WithReturnUrl(string path) =>
        Destination() == "/"
            ? path
            : $"{path}?returnUrl={Uri.EscapeDataString(Destination())}";

    /// <summary>
    /// DataAnnotationsValidator checks this model through IValidatableObject. Each result names the
    /// member whose field displays it.
    /// </summary>
    private sealed class PasswordChangeFormModel : IValidatableObject
    {
        public string PasswordAttuale { get; set; } = string.Empty;
        public string NuovaPassword { get; set; } = string.Empty;
        public string ConfermaPassword { get; set; } = string.Empty;

        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // Every policy message is attached to NuovaPassword, so several failures can show at
            // once, alongside a mismatch error.
            foreach (var failure in PasswordPolicy.Validate(NuovaPassword))
                yield return new ValidationResult(failure, [nameof(NuovaPassword)]);

            if (NuovaPassword != ConfermaPassword)
            {
                yield return new ValidationResult(
                    "Le nuove password non coincidono.",
                    [nameof(ConfermaPassword)]);
            }
        }
    }
}
