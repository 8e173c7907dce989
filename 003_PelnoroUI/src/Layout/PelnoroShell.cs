/*
 * Renders the app shell as a manual render tree: a header with the brand link and, once a user is
 * logged in, a menu toggle; the page content; and, while the menu is open, a navigation drawer
 * over a backdrop. Navigation runs in one of two modes. If the host binds NavigationRequested,
 * each link's default is prevented and the destination goes to the host. Otherwise the browser
 * follows the href and the shell only closes the drawer. Session supplies the current user, roles
 * and demo flag that decide which entries appear, and ActiveClass highlights the entry matching
 * the current path.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Pelnoro.UI.Services;

namespace Pelnoro.UI.Layout;

// Shell applicativo: barra superiore con brand, toggle menu e drawer di navigazione.
public class PelnoroShell : ComponentBase, IDisposable
{
    /// <summary>
    /// Drawer visibility. ToggleMenu flips it; the backdrop, the close button, Escape, every
    /// navigation, configuration and logout set it back to false.
    /// </summary>
    private bool menuOpen;
    /// <summary>
    /// Last destination sent to the host. ActiveClass falls back to it when CurrentDestination is
    /// null, so the highlight follows the click even if the host never reports its path.
    /// </summary>
    private string? hostDestination;

    [Parameter] public RenderFragment? ChildContent { get; set; }
    /// <summary>
    /// Binding this switches the shell to host navigation: link clicks are cancelled in the browser
    /// and the path is passed here instead.
    /// </summary>
    [Parameter] public EventCallback<string> NavigationRequested { get; set; }
    /// <summary>
    /// The "Connessione Firebird" entry is rendered only when this has a delegate.
    /// </summary>
    [Parameter] public EventCallback OnConfigureDatabase { get; set; }
    /// <summary>
    /// Has an effect only for administrators and outside demo mode.
    /// </summary>
    [Parameter] public bool ShowBackup { get; set; }
    /// <summary>
    /// In host mode this takes priority over hostDestination when working out the active entry.
    /// </summary>
    [Parameter] public string? CurrentDestination { get; set; }
    [Parameter] public string Version { get; set; } = "non disponibile";
    [Parameter] public string BrandImageUrl { get; set; } = "icon-192.png";
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IPelnoroUiSession Session { get; set; } = default!;

    private bool UseHostNavigation => NavigationRequested.HasDelegate;

    /// <summary>
    /// False when no user is logged in; the role match ignores case, so "admin" also counts.
    /// </summary>
    private bool IsAdministrator => Session.CurrentUser?.Ruoli.Contains("ADMIN", StringComparer.OrdinalIgnoreCase) == true;

    /// <summary>
    /// The module is imported once, after the first render, because JS interop is not available
    /// before the component has rendered.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
            await JS.InvokeVoidAsync("import", "./_content/Pelnoro.UI/editor-escape.js");
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Sequence numbers mark each frame's source position for render diffing, so each call site
        // keeps a constant number and the numbers rise in order; reusing or reordering them makes
        // updates less efficient.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "app-shell");
        // The handler is on the root element, so Escape pressed anywhere inside the shell closes
        // the drawer.
        __builder.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
        __builder.OpenElement(3, "header");
        __builder.AddAttribute(4, "class", "app-header");
        __builder.OpenElement(5, "a");
        __builder.AddAttribute(6, "class", "brand");
        __builder.AddAttribute(7, "href", "/");
        // The handler always runs. The next attribute prevents the default only in host mode, so
        // without a host the browser follows href and NavigateAsync just closes the menu.
        __builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await NavigateAsync("/")));
        __builder.AddEventPreventDefaultAttribute(9, "onclick", UseHostNavigation);
        __builder.OpenElement(10, "img");
        __builder.AddAttribute(11, "class", "brand-mark");
        __builder.AddAttribute(12, "src", BrandImageUrl);
        __builder.AddAttribute(13, "alt");
        __builder.CloseElement();
        __builder.AddMarkupContent(14, "\r\n            ");
        __builder.AddMarkupContent(15, "<span>Pelnoro</span>");
        __builder.CloseElement();
        // Without a logged-in user there is no toggle, and the drawer below is not rendered
        // either.
        if (Session.CurrentUser is not null)
        {
            __builder.OpenElement(16, "button");
            __builder.AddAttribute(17, "type", "button");
            __builder.AddAttribute(18, "class", "menu-toggle");
            __builder.AddAttribute(19, "aria-label", "Apri menu");
            // Mirrors menuOpen as the string "true" or "false" so assistive technology can read
            // the drawer state.
            __builder.AddAttribute(20, "aria-expanded", menuOpen ? "true" : "false");
            __builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMenu));
            __builder.OpenComponent<global::Pelnoro.UI.Components.Navigation.AppIcon>(22);
            __builder.AddComponentParameter(23, "Name", "menu");
            __builder.AddComponentParameter(24, "Size", 28);
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(25, "\r\n\r\n    ");
        __builder.OpenElement(26, "main");
        __builder.AddAttribute(27, "class", "page-content");
        __builder.AddContent(28, ChildContent);
        __builder.CloseElement();
        // Both conditions are required: a drawer left open would disappear if the session lost its
        // user.
        if (Session.CurrentUser is not null && menuOpen)
        {
            __builder.OpenElement(29, "div");
            __builder.AddAttribute(30, "class", "menu-backdrop");
            // A click on the dimmed area outside the drawer closes it.
            __builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
            __builder.OpenElement(32, "aside");
            __builder.AddAttribute(33, "class", "navigation-drawer");
            __builder.AddAttribute(34, "aria-label", "Menu principale");
            // Stops clicks inside the drawer from bubbling to the backdrop, whose handler would
            // otherwise close the menu on every click.
            __builder.AddEventStopPropagationAttribute(35, "onclick", true);
            __builder.OpenElement(36, "header");
            __builder.AddAttribute(37, "class", "drawer-header");
            __builder.OpenElement(38, "div");
            __builder.AddMarkupContent(39, "<span class=\"eyebrow\">Area riservata</span>\r\n                        ");
            __builder.OpenElement(40, "strong");
            __builder.AddContent(41, DisplayName);
            __builder.CloseElement();
            if (Session.IsDemoMode)
                __builder.AddMarkupContent(42, "<span class=\"demo-mode-badge\">DEMO</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(43, "\r\n                    ");
            __builder.OpenElement(44, "button");
            __builder.AddAttribute(45, "type", "button");
            __builder.AddAttribute(46, "class", "drawer-close");
            __builder.AddAttribute(47, "aria-label", "Chiudi menu");
            __builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
            __builder.OpenComponent<global::Pelnoro.UI.Components.Navigation.AppIcon>(49);
            __builder.AddComponentParameter(50, "Name", "close");
            __builder.AddComponentParameter(51, "Size", 26);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(52, "\r\n\r\n                ");
            __builder.OpenElement(53, "nav");
            __builder.AddAttribute(54, "class", "drawer-navigation");
            __builder.AddMarkupContent(55, "<span class=\"drawer-section-label\">Anagrafiche</span>\r\n                    ");
            __builder.OpenElement(56, "a");
            // Prefix match, so "/anagrafiche/42" also highlights this entry, but "/anagrafiche-x"
            // does not.
            __builder.AddAttribute(57, "class", ActiveClass("/anagrafiche"));
            __builder.AddAttribute(58, "href", "/anagrafiche");
            __builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await NavigateAsync("/anagrafiche")));
            __builder.AddEventPreventDefaultAttribute(60, "onclick", UseHostNavigation);
            __builder.OpenComponent<global::Pelnoro.UI.Components.Navigation.AppIcon>(61);
            __builder.AddComponentParameter(62, "Name", "users");
            __builder.CloseComponent();
            __builder.AddMarkupContent(63, "\r\n                        ");
            __builder.AddMarkupContent(64, "<span>Anagrafiche</span>");
            __builder.CloseElement();
            if (IsAdministrator)
            {
                __builder.AddMarkupContent(65, "<span class=\"drawer-section-label\">Gestione</span>\r\n                        ");
                __builder.OpenElement(66, "a");
                // Exact match, so the backup page under this path does not light up this entry as
                // well.
                __builder.AddAttribute(67, "class", ActiveClass("/amministrazione", true));
                __builder.AddAttribute(68, "href", "/amministrazione");
                __builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await NavigateAsync("/amministrazione")));
                __builder.AddEventPreventDefaultAttribute(70, "onclick", UseHostNavigation);
                __builder.OpenComponent<global::Pelnoro.UI.Components.Navigation.AppIcon>(71);
                __builder.AddComponentParameter(72, "Name", "settings");
                __builder.CloseComponent();
                __builder.AddMarkupContent(73, "\r\n                            ");
                __builder.AddMarkupContent(74, "<span>Amministrazione</span>");
                __builder.CloseElement();
                // Backup is hidden in demo mode even when the host enables it.
                if (ShowBackup && !Session.IsDemoMode)
                {
                    __builder.OpenElement(75, "a");
                    __builder.AddAttribute(76, "class", ActiveClass("/amministrazione/backup", true));
                    __builder.AddAttribute(77, "href", "/amministrazione/backup");
                    __builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await NavigateAsync("/amministrazione/backup")));
                    __builder.AddEventPreventDefaultAttribute(79, "onclick", UseHostNavigation);
                    __builder.OpenComponent<global::Pelnoro.UI.Components.Navigation.AppIcon>(80);
                    __builder.AddComponentParameter(81, "Name", "archive");
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(82, "\r\n                                ");
                    __builder.AddMarkupContent(83, "<span>Backup database</span>");
                    __builder.CloseElement();
                }
            }
            __builder.AddMarkupContent(84, "<span class=\"drawer-section-label\">Account</span>");
            if (OnConfigureDatabase.HasDelegate)
            {
                __builder.OpenElement(85, "a");
                __builder.AddAttribute(86, "href", "/configura-database");
                __builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfigureDatabaseAsync));
                // Always cancelled, in either navigation mode, because the href is never followed:
                // ConfigureDatabaseAsync hands control to the host callback.
                __builder.AddEventPreventDefaultAttribute(88, "onclick", true);
                __builder.OpenComponent<global::Pelnoro.UI.Components.Navigation.AppIcon>(89);
                __builder.AddComponentParameter(90, "Name", "settings");
                __builder.CloseComponent();
                __builder.AddMarkupContent(91, "\r\n                            ");
                __builder.AddMarkupContent(92, "<span>Connessione Firebird</span>");
                __builder.CloseElement();
            }
            __builder.OpenElement(93, "a");
            __builder.AddAttribute(94, "class", ActiveClass("/impostazioni", true));
            __builder.AddAttribute(95, "href", "/impostazioni");
            __builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await NavigateAsync("/impostazioni")));
            __builder.AddEventPreventDefaultAttribute(97, "onclick", UseHostNavigation);
            __builder.OpenComponent<global::Pelnoro.UI.Components.Navigation.AppIcon>(98);
            __builder.AddComponentParameter(99, "Name", "settings");
            __builder.CloseComponent();
            __builder.AddMarkupContent(100, "\r\n                        ");
            __builder.AddMarkupContent(101, "<span>Impostazioni</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(102, "\r\n                    ");
            __builder.OpenElement(103, "a");
            __builder.AddAttribute(104, "class", ActiveClass("/cambia-password", true));
            __builder.AddAttribute(105, "href", "/cambia-password");
            __builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await NavigateAsync("/cambia-password")));
            __builder.AddEventPreventDefaultAttribute(107, "onclick", UseHostNavigation);
            __builder.OpenComponent<global::Pelnoro.UI.Components.Navigation.AppIcon>(108);
            __builder.AddComponentParameter(109, "Name", "key");
            __builder.CloseComponent();
            __builder.AddMarkupContent(110, "\r\n                        ");
            __builder.AddMarkupContent(111, "<span>Cambia password</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(112, "\r\n                    ");
            __builder.OpenElement(113, "button");
            __builder.AddAttribute(114, "type", "button");
            __builder.AddAttribute(115, "class", "drawer-logout");
            __builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LogoutAsync));
            __builder.OpenComponent<global::Pelnoro.UI.Components.Navigation.AppIcon>(117);
            __builder.AddComponentParameter(118, "Name", "logout");
            __builder.CloseComponent();
            __builder.AddMarkupContent(119, "\r\n                        ");
            __builder.AddMarkupContent(120, "<span>Esci</span>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(121, "\r\n\r\n                ");
            __builder.OpenElement(122, "footer");
            __builder.AddAttribute(123, "class", "drawer-version");
            __builder.AddMarkupContent(124, "\r\n                    Versione ");
            __builder.AddContent(125, Version);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Fallback order: Alias, then "Nome Cognome", then NomeUtente, then empty. With Nome set and
    /// Cognome null the concatenation ends in a space that Trim removes; with both null it trims to
    /// empty and falls to NomeUtente.
    /// </summary>
    private string DisplayName
    {
        get
        {
            var user = Session.CurrentUser;
            if (!string.IsNullOrWhiteSpace(user?.Alias)) return user.Alias;
            var full = (user?.Nome + " " + user?.Cognome).Trim();
            return string.IsNullOrWhiteSpace(full) ? user?.NomeUtente ?? string.Empty : full;
        }
    }

    private void ToggleMenu() => menuOpen = !menuOpen;
    private void CloseMenu() => menuOpen = false;
    private void HandleKeyDown(KeyboardEventArgs args) { if (args.Key == "Escape") CloseMenu(); }

    /// <summary>
    /// Closes the menu first so the drawer is gone whatever the host does. Without a host delegate
    /// nothing else happens here, because the anchor's own href performs the navigation.
    /// </summary>
    private async Task NavigateAsync(string destination)
    {
        CloseMenu();
        if (NavigationRequested.HasDelegate)
        {
            // Recorded before the call so a re-render during the host's handling already
            // highlights the new entry.
            hostDestination = destination;
            await NavigationRequested.InvokeAsync(destination);
        }
    }

    private async Task ConfigureDatabaseAsync()
    {
        CloseMenu();
        await OnConfigureDatabase.InvokeAsync();
    }

    /// <summary>
    /// Returns "active" or null; a null value makes the renderer leave the class attribute out. The
    /// query string and trailing slashes are stripped, and an empty result becomes "/". For
    /// example, "/amministrazione/backup/?t=1" becomes "/amministrazione/backup". That matches the
    /// exact backup entry but not the exact "/amministrazione" entry.
    /// </summary>
    private string? ActiveClass(string destination, bool exact = false)
    {
        // Host mode reads the path from parameters and falls back to "/". Otherwise the path comes
        // from the browser URI, made base-relative with a leading slash added.
        var current = (UseHostNavigation ? CurrentDestination ?? hostDestination ?? "/" : "/" + Navigation.ToBaseRelativePath(Navigation.Uri))
            .Split('?', 2)[0].TrimEnd('/');

        var normalized = destination.TrimEnd('/');
        if (current.Length == 0) current = "/";
        if (normalized.Length == 0) normalized = "/";

        var active = exact
            ? current.Equals(normalized, StringComparison.OrdinalIgnoreCase)
            : current.Equals(normalized, StringComparison.OrdinalIgnoreCase) || current.StartsWith(normalized + "/", StringComparison.OrdinalIgnoreCase);

        return active ? "active" : null;
    }

    /// <summary>
    /// The session is logged out before redirecting, so the login page renders with no current
    /// user.
    /// </summary>
    private async Task LogoutAsync()
    {
        CloseMenu();
        await Session.LogoutAsync();
        if (NavigationRequested.HasDelegate)
            await NavigationRequested.InvokeAsync("/login");
        else
            Navigation.NavigateTo("/login", forceLoad: false, replace: true);
    }

    /// <summary>
    /// Resets only the drawer flag; the component holds nothing else to release.
    /// </summary>
    public void Dispose() => menuOpen = false;
}
