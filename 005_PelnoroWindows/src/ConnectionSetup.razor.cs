/*
 * Collects Firebird connection settings and the inputs for restoring a backup into a new database
 * file, and hands both to the parent component through callbacks. The connection form is an
 * EditForm whose inputs write straight into the parent's FirebirdClientSettings object, so edits
 * change that object before any submit. A valid submit raises OnSaveAndTest. The import fields
 * live in private fields of this component and are packed into a DatabaseImportRequest for
 * OnImportDatabase. The parent controls Busy, which disables inputs and buttons and swaps the
 * button captions while work is running.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelnoro.Windows.Configuration;
using Pelnoro.Windows.Services;

namespace Pelnoro.Windows;

public class ConnectionSetup : ComponentBase
{
    /// <summary>
    /// Only set through SelectBackupFile, because the input that shows it is read-only.
    /// </summary>
    private string backupPath = string.Empty;
    private string databasePath = "C:\\Pelnoro\\Database\\pelnoro.fdb";
    private string adminUser = "SYSDBA";
    private string adminPassword = string.Empty;

    [Inject] private DatabaseImportService DatabaseImporter { get; set; } = default!;

    [Parameter, EditorRequired] public FirebirdClientSettings Model { get; set; } = default!;
    [Parameter] public bool Busy { get; set; }
    [Parameter] public bool CanCancel { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }
    [Parameter] public EventCallback OnSaveAndTest { get; set; }
    [Parameter]
    public EventCallback<DatabaseImportRequest> OnImportDatabase { get; set; }

    /// <summary>
    /// Drives the import button's disabled state: all four import values must hold non-whitespace
    /// text and no work may be running. For example, a password of three spaces keeps the button
    /// disabled.
    /// </summary>
    private bool CanImport => !Busy
        && !string.IsNullOrWhiteSpace(backupPath)
        && !string.IsNullOrWhiteSpace(databasePath)
        && !string.IsNullOrWhiteSpace(adminUser)
        && !string.IsNullOrWhiteSpace(adminPassword);

    /// <summary>
    /// Sequence numbers are fixed constants so the renderer can match frames between renders. Each
    /// number must stay unique within its builder scope and unchanged when branches appear or
    /// disappear.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "connection-panel");
        builder.OpenComponent<EditForm>(2);
        builder.AddComponentParameter(3, nameof(EditForm.Model), Model);
        builder.AddComponentParameter(4, nameof(EditForm.OnValidSubmit), EventCallback.Factory.Create<EditContext>(this, SubmitAsync));
        builder.AddComponentParameter(5, nameof(EditForm.FormName), "firebird-connection");
        // The EditContext argument is ignored. EditForm renders BuildConnectionForm inside its own
        // subtree, which is why that method's sequence numbers start again at 0.
        builder.AddComponentParameter(6, nameof(EditForm.ChildContent), (RenderFragment<EditContext>)(_ => BuildConnectionForm));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(7, "section");
        builder.AddAttribute(8, "class", "connection-panel database-import-panel");
        builder.AddMarkupContent(9, "<div class=\"database-import-heading\"><div><h3>Importa database</h3>\r\n<p>Seleziona un backup Firebird e ripristinalo in un nuovo file locale.</p></div></div>");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "form-grid");
        // Each helper opens a region at the given sequence (12 to 15), so the numbering inside
        // each call starts at 0 without colliding with the others.
        BuildBackupFilePicker(builder, 12);
        BuildImportField(builder, 13, "field field-full", "database-path", "Percorso del nuovo database",
            null, "off", true, databasePath, value => databasePath = value);
        BuildImportField(builder, 14, "field", "admin-user", "Amministratore Firebird",
            null, "username", true, adminUser, value => adminUser = value);
        // The password field gets type "password" and keeps spellcheck, unlike the two text fields
        // above it.
        BuildImportField(builder, 15, "field field-wide", "admin-password", "Password amministratore Firebird",
            "password", "off", false, adminPassword, value => adminPassword = value);
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "form-actions");
        builder.AddMarkupContent(18, "<span>Il database esistente non verrà sovrascritto.</span>");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "class", "primary-button");
        // A false bool makes the renderer leave the attribute out, so the button is enabled
        // whenever CanImport is true.
        builder.AddAttribute(22, "disabled", !CanImport);
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportAsync));
        builder.AddContent(24, Busy ? "Importazione in corso…" : "Importa database");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildConnectionForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "form-grid");

        // The dictionary entries are spread onto InputText as plain HTML attributes. Busy is
        // passed as a bool, so the "disabled" attribute disappears when Busy is false.
        BuildTextField(builder, 3, "field field-wide", "server", "Server Firebird",
            new Dictionary<string, object>
            {
                ["id"] = "server",
                ["disabled"] = Busy,
                ["autocomplete"] = "off",
                ["placeholder"] = "Nome del PC server o indirizzo IP",
            },
            Model.Server, value => Model.Server = value, () => Model.Server);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "field field-port");
        builder.AddMarkupContent(6, "<label for=\"port\">Porta</label>");
        // Written inline rather than through BuildTextField, because that helper only handles
        // string values. Value, ValueChanged and ValueExpression together form the two-way
        // binding. ValueExpression tells the validator and ValidationMessage which model member
        // the field belongs to.
        builder.OpenComponent<InputNumber<int>>(7);
        builder.AddComponentParameter(8, "id", "port");
        builder.AddComponentParameter(9, "disabled", Busy);
        builder.AddComponentParameter(10, nameof(InputNumber<int>.Value), Model.Port);
        builder.AddComponentParameter(11, nameof(InputNumber<int>.ValueChanged), EventCallback.Factory.Create<int>(this, value => Model.Port = value));
        builder.AddComponentParameter(12, nameof(InputNumber<int>.ValueExpression), (Expression<Func<int>>)(() => Model.Port));
        builder.CloseComponent();
        builder.OpenComponent<ValidationMessage<int>>(13);
        builder.AddComponentParameter(14, nameof(ValidationMessage<int>.For), (Expression<Func<int>>)(() => Model.Port));
        builder.CloseComponent();
        builder.CloseElement();

        BuildTextField(builder, 15, "field", "database", "Alias o database",
            new Dictionary<string, object>
            {
                ["id"] = "database",
                ["disabled"] = Busy,
                ["autocomplete"] = "off",
                ["placeholder"] = "pelnoro",
            },
            Model.Database, value => Model.Database = value, () => Model.Database);

        BuildTextField(builder, 16, "field", "user", "Utente tecnico Firebird",
            new Dictionary<string, object>
            {
                ["id"] = "user",
                ["disabled"] = Busy,
                ["autocomplete"] = "username",
                ["spellcheck"] = "false",
            },
            Model.User, value => Model.User = value, () => Model.User);

        BuildTextField(builder, 17, "field field-full", "password", "Password Firebird",
            new Dictionary<string, object>
            {
                ["id"] = "password",
                ["type"] = "password",
                ["disabled"] = Busy,
                ["autocomplete"] = "current-password",
            },
            Model.Password, value => Model.Password = value, () => Model.Password);

        builder.CloseElement();

        builder.OpenComponent<ValidationSummary>(18);
        builder.CloseComponent();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "form-actions");
        builder.AddMarkupContent(21, "<span>Connessione cifrata richiesta tramite Firebird WireCrypt.</span>");
        // When CanCancel is false, sequences 22 to 27 are skipped. The fixed numbers let the
        // renderer treat the button as a simple insertion or removal.
        if (CanCancel)
        {
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "type", "button");
            builder.AddAttribute(24, "class", "secondary-button");
            builder.AddAttribute(25, "disabled", Busy);
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
            builder.AddContent(27, "Annulla");
            builder.CloseElement();
        }
        builder.OpenElement(28, "button");
        // A submit button makes EditForm run the DataAnnotationsValidator first. OnValidSubmit,
        // and through it SubmitAsync, fires only when the model passes validation.
        builder.AddAttribute(29, "type", "submit");
        builder.AddAttribute(30, "class", "primary-button");
        builder.AddAttribute(31, "disabled", Busy);
        builder.AddContent(32, Busy ? "Verifica in corso…" : "Salva e verifica");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps one labelled InputText and its ValidationMessage in a region, so the caller spends
    /// only one sequence number. The same valueExpression binds the input and targets the message,
    /// so errors appear under the right field.
    /// </summary>
    private void BuildTextField(
        RenderTreeBuilder builder,
        int sequence,
        string fieldClass,
        string id,
        string label,
        Dictionary<string, object> inputAttributes,
        string value,
        Action<string> setValue,
        Expression<Func<string>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", fieldClass);
        builder.AddMarkupContent(2, $"<label for=\"{id}\">{label}</label>");
        builder.OpenComponent<InputText>(3);
        builder.AddMultipleAttributes(4, inputAttributes);
        builder.AddComponentParameter(5, nameof(InputText.Value), value);
        builder.AddComponentParameter(6, nameof(InputText.ValueChanged), EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(7, nameof(InputText.ValueExpression), valueExpression);
        builder.CloseComponent();
        builder.OpenComponent<ValidationMessage<string>>(8);
        builder.AddComponentParameter(9, nameof(ValidationMessage<string>.For), valueExpression);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The path box has no binding and is read-only. The button is the only way to change
    /// backupPath, and it is disabled while Busy.
    /// </summary>
    private void BuildBackupFilePicker(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "field field-full");
        builder.AddMarkupContent(2, "<label for=\"backup-file\">Backup Firebird</label>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "file-picker-row");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "id", "backup-file");
        builder.AddAttribute(7, "value", backupPath);
        builder.AddAttribute(8, "readonly");
        builder.CloseElement();
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "class", "secondary-button");
        builder.AddAttribute(12, "disabled", Busy);
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectBackupFile));
        builder.AddContent(14, "Scegli file");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildImportField(
        RenderTreeBuilder builder,
        int sequence,
        string fieldClass,
        string id,
        string label,
        string? type,
        string autocomplete,
        bool disableSpellcheck,
        string value,
        Action<string> setValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", fieldClass);
        builder.AddMarkupContent(2, $"<label for=\"{id}\">{label}</label>");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "id", id);
        // With no type given, the browser falls back to its default text input.
        if (type != null)
        {
            builder.AddAttribute(5, "type", type);
        }
        builder.AddAttribute(6, "disabled", Busy);
        builder.AddAttribute(7, "autocomplete", autocomplete);
        if (disableSpellcheck)
        {
            builder.AddAttribute(8, "spellcheck", "false");
        }
        builder.AddAttribute(9, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Reached only after validation passes, and by then Model already holds the edited values
    /// through the ValueChanged callbacks.
    /// </summary>
    private Task SubmitAsync()
    {
        return OnSaveAndTest.InvokeAsync();
    }

    /// <summary>
    /// A null or blank result from the service leaves the earlier path in place instead of clearing
    /// it.
    /// </summary>
    private void SelectBackupFile()
    {
        string? selected = DatabaseImporter.SelectBackupFile();
        if (!string.IsNullOrWhiteSpace(selected))
        {
            backupPath = selected;
        }
    }

    /// <summary>
    /// Takes a snapshot of the current field values. The fields are not cleared afterwards, so the
    /// admin password stays in this component's state.
    /// </summary>
    private Task ImportAsync()
    {
        DatabaseImportRequest request = new(
            backupPath,
            databasePath,
            adminUser,
            adminPassword);
        return OnImportDatabase.InvokeAsync(request);
    }
}
