/*
 * Shows a MudDialog that uploads the file chosen in a plain file input to the admin import
 * endpoint and then reports what was created. Open resets the busy, error and result state and
 * shows the dialog. The import button runs DoImportAsync, which hands the input id and the URL to
 * UploadInterop and keeps either an ImportResultDto or an error message. While _result is null,
 * the body shows the file picker, progress and error, and the actions offer cancel and import.
 * Once a result is set, both switch to a success summary with only a close button, and OnImported
 * is raised.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using AlleNo.Server.Services;

namespace AlleNo.Server.Components.Shared;

/// <summary>
/// Dialog zum Import einer <c>.dcx</c>-Exportdatei: legt daraus ein Paket oder
/// Skript samt Versionen an — das Gegenstück zum Export. Die Datei wird über
/// dieselbe Upload-Funktion wie Pakete an <c>/api/admin/import</c> gesendet.
/// </summary>
public class ImportExchangeDialog : ComponentBase
{
    private const string UploadFileIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M14 2H6c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6zm4 18H6V4h7v5h5v11zM8 15.01l1.41 1.41L11 14.84V19h2v-4.16l1.59 1.59L16 15.01 12.01 11z\"/>";

    /// <summary>
    /// Passed unchanged to UploadInterop together with the id of the file input.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// The dialog shows its own close button and stretches to the full width allowed by the small
    /// maximum width.
    /// </summary>
    private readonly DialogOptions _options = new()
    {
        CloseButton = true,
        MaxWidth = MaxWidth.Small,
        FullWidth = true
    };

    /// <summary>
    /// Mirrors the dialog's Visible parameter and is written by Open, Close and the VisibleChanged
    /// callback.
    /// </summary>
    private bool _open;
    /// <summary>
    /// True only while DoImportAsync runs; it disables the import button and shows the progress bar
    /// and hint.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Message for the red alert; cleared by Open and at the start of each import.
    /// </summary>
    private string? _error;
    /// <summary>
    /// A non-null value switches both body and actions to the success view; only Open clears it
    /// again.
    /// </summary>
    private ImportResultDto? _result;

    /// <summary>Überschrift — über Parameter setzbar (Paket oder Skript).</summary>
    [Parameter] public string Title { get; set; } = "Paket/Skript";

    /// <summary>
    /// Raised only after a successful import, once _result is already set.
    /// </summary>
    [Parameter] public EventCallback OnImported { get; set; }

    /// <summary>
    /// The three fragments use sequence ranges 5–9, 11–60 and 62–80, which do not overlap with each
    /// other or with the dialog's own numbers 0–4, 10 and 61.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Options", _options);
        builder.AddComponentParameter(2, "Visible", _open);
        // Keeps _open in step when the dialog hides itself, for example through its close button.
        builder.AddComponentParameter(3, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, value => _open = value));
        builder.AddAttribute(4, "TitleContent", new RenderFragment(RenderTitle));
        builder.AddAttribute(10, "DialogContent", new RenderFragment(RenderBody));
        builder.AddAttribute(61, "DialogActions", new RenderFragment(RenderActions));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the Title followed by " importieren", so the default gives "Paket/Skript
    /// importieren".
    /// </summary>
    private void RenderTitle(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.h6);
        builder.AddAttribute(7, "ChildContent", new RenderFragment(text =>
        {
            text.AddContent(8, Title);
            text.AddContent(9, " importieren");
        }));
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        // Form view, shown before any successful import.
        if (_result is null)
        {
            builder.OpenComponent<MudText>(11);
            builder.AddComponentParameter(12, "Typo", Typo.body2);
            builder.AddComponentParameter(13, "Class", "mb-3");
            builder.AddAttribute(14, "ChildContent", new RenderFragment(text =>
            {
                text.AddMarkupContent(15, "Wählen Sie eine AlleNo-Exportdatei (");
                text.AddMarkupContent(16, "<b>.dcx</b>). Daraus wird ein Paket oder Skript angelegt. Ein bereits vorhandener Name wird ");
                text.AddMarkupContent(17, "<b>nicht überschrieben</b>, sondern als Kopie („… (importiert)\") angelegt.");
            }));
            builder.CloseComponent();

            // Raw input element; DoImportAsync passes the same id "dc-import-input" to
            // UploadInterop, so both places must change together.
            builder.AddMarkupContent(18, "<input type=\"file\" id=\"dc-import-input\" accept=\".dcx\" class=\"dc-field\">");

            if (_busy)
            {
                builder.OpenComponent<MudProgressLinear>(19);
                builder.AddComponentParameter(20, "Indeterminate", true);
                builder.AddComponentParameter(21, "Color", Color.Primary);
                builder.AddComponentParameter(22, "Class", "mt-3");
                builder.CloseComponent();

                builder.OpenComponent<MudText>(24);
                builder.AddComponentParameter(25, "Typo", Typo.caption);
                builder.AddComponentParameter(26, "Class", "mt-1 dc-kpi-hint");
                builder.AddAttribute(27, "ChildContent", new RenderFragment(text =>
                    text.AddMarkupContent(28, "Importiere … bei großen Paketen kann das einen Moment dauern.")));
                builder.CloseComponent();
            }

            if (_error != null)
            {
                // Copied into a local so the fragment renders the message that was current when
                // the tree was built.
                var error = _error;
                builder.OpenComponent<MudAlert>(29);
                builder.AddComponentParameter(30, "Severity", Severity.Error);
                builder.AddComponentParameter(31, "Dense", true);
                builder.AddComponentParameter(32, "Class", "mt-3");
                builder.AddAttribute(33, "ChildContent", new RenderFragment(text => text.AddContent(34, error)));
                builder.CloseComponent();
            }
            return;
        }

        // Non-null local for the closures below.
        var result = _result;

        builder.OpenComponent<MudAlert>(35);
        builder.AddComponentParameter(36, "Severity", Severity.Success);
        builder.AddComponentParameter(37, "Dense", true);
        builder.AddComponentParameter(38, "Class", "mb-3");
        builder.AddAttribute(39, "ChildContent", new RenderFragment(text =>
        {
            // A Type of "script" gives "Skript"; any other value, including null, gives "Paket".
            text.AddContent(40, result.Type == "script" ? "Skript" : "Paket");
            text.AddContent(41, " ");
            text.OpenElement(42, "b");
            text.AddContent(43, result.Name);
            text.CloseElement();
            text.AddContent(44, " wurde importiert");
            // With VersionsImported = 3 this appends " (3 Version(en))"; with 0 nothing is
            // appended.
            text.AddContent(45, result.VersionsImported > 0 ? $" ({result.VersionsImported} Version(en))" : "");
            text.AddMarkupContent(46, ".");
        }));
        builder.CloseComponent();

        // When Renamed is set, Name holds the name the entry was actually created under.
        if (result.Renamed)
        {
            builder.OpenComponent<MudAlert>(47);
            builder.AddComponentParameter(48, "Severity", Severity.Info);
            builder.AddComponentParameter(49, "Dense", true);
            builder.AddComponentParameter(50, "Class", "mb-3");
            builder.AddAttribute(51, "ChildContent", new RenderFragment(text =>
            {
                text.AddMarkupContent(52, "Ein Eintrag mit dem ursprünglichen Namen existierte bereits — angelegt als „");
                text.AddContent(53, result.Name);
                text.AddMarkupContent(54, "\".");
            }));
            builder.CloseComponent();
        }

        // One warning alert per entry; the sequence numbers repeat on each iteration of the loop.
        foreach (var warning in result.Warnings)
        {
            builder.OpenComponent<MudAlert>(55);
            builder.AddComponentParameter(56, "Severity", Severity.Warning);
            builder.AddComponentParameter(57, "Dense", true);
            builder.AddComponentParameter(58, "Class", "mb-2");
            builder.AddAttribute(59, "ChildContent", new RenderFragment(text => text.AddContent(60, warning)));
            builder.CloseComponent();
        }
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        // Before a result exists: cancel plus import, and import is disabled while _busy is set so
        // a second upload cannot start.
        if (_result is null)
        {
            builder.OpenComponent<MudButton>(62);
            builder.AddComponentParameter(63, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddAttribute(64, "ChildContent", new RenderFragment(text => text.AddContent(65, "Abbrechen")));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(67);
            builder.AddComponentParameter(68, "Variant", Variant.Filled);
            builder.AddComponentParameter(69, "Color", Color.Primary);
            builder.AddComponentParameter(70, "StartIcon", UploadFileIcon);
            builder.AddComponentParameter(71, "Disabled", _busy);
            builder.AddComponentParameter(72, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DoImportAsync));
            builder.AddAttribute(73, "ChildContent", new RenderFragment(text => text.AddMarkupContent(74, "Importieren")));
            builder.CloseComponent();
            return;
        }

        // After success only a close button remains.
        builder.OpenComponent<MudButton>(75);
        builder.AddComponentParameter(76, "Variant", Variant.Filled);
        builder.AddComponentParameter(77, "Color", Color.Primary);
        builder.AddComponentParameter(78, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(79, "ChildContent", new RenderFragment(text => text.AddMarkupContent(80, "Schließen")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Resets everything so a result or error from an earlier import is not shown again.
    /// </summary>
    public void Open()
    {
        _busy = false;
        _error = null;
        _result = null;
        _open = true;
        StateHasChanged();
    }

    /// <summary>
    /// Leaves _result in place; the next Open clears it.
    /// </summary>
    public void Close()
    {
        _open = false;
        StateHasChanged();
    }

    /// <summary>
    /// As an EventCallback handler, Blazor re-renders after the first await, so the busy view
    /// appears during the upload, and it renders again when the handler completes.
    /// </summary>
    private async Task DoImportAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            var (result, error) = await UploadInterop.UploadAsync<ImportResultDto>(
                JS, "dc-import-input", "/api/admin/import", null!);
            // No parsed result: use the error text from the upload call, or the generic message if
            // there is none.
            if (result is null)
            {
                _error = error ?? "Der Import ist fehlgeschlagen.";
            }
            else if (result.Success)
            {
                // Stored before OnImported is raised, so the success view is already in place when
                // the parent reacts.
                _result = result;
                await OnImported.InvokeAsync();
            }
            else
            {
                // The server answered but reported failure: use its Error, or the generic message
                // if that is null.
                _error = result.Error ?? "Der Import ist fehlgeschlagen.";
            }
        }
        catch (JSException ex)
        {
            // Only JS interop failures are caught and shown; any other exception leaves this
            // handler.
            _error = ex.Message;
        }
        finally
        {
            // Runs on every outcome, so the import button is enabled again after an error as well.
            _busy = false;
        }
    }
}
