/*
 * Runs a two-step Blazor wizard that creates a software package, or a new version of an existing
 * package, from either an uploaded MSI/EXE file or a start file on a UNC network share. In step 1,
 * UploadAsync either streams the chosen file to the upload endpoint through JS interop, which
 * returns a temp id, SHA-256 and optional installer analysis, or ContinueWithNetworkPath checks a
 * typed path. Both routes set the installer-type flags and move _step to 2. ApplyAnalysis fills
 * empty fields from the analysis, and SaveAsync packs the component's fields into one
 * CreatePackageVersionRequest for PackageService. The render tree is built by hand, and its
 * branches read the same private fields the handlers change.
 */
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Packaging;
using AlleNo.Shared.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace AlleNo.Server.Components.Pages;

/// <summary>
/// Page at /pakete/neu for authorized users. It implements IDisposable so the DotNetObjectReference
/// handed to JavaScript for progress callbacks is released when the component is torn down.
/// </summary>
[Authorize]
[Route("/pakete/neu")]
public class PackageNew : ComponentBase, IDisposable
{
    /// <summary>
    /// Rendered as the id of the file input and passed to both JS calls, which find the selected
    /// file by this id, so all three uses must carry the same value.
    /// </summary>
    private const string UploadInputId = "dc-upload-input";

    /// <summary>Optional: neue Version zu einem bestehenden Paket anlegen.</summary>
    [SupplyParameterFromQuery(Name = "paketId")]
    public Guid? PackageId { get; set; }

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    /// <summary>
    /// Supplies the group names, the lookup of an existing package and the two save operations used
    /// by this page.
    /// </summary>
    [Inject] private PackageService PackageSvc { get; set; } = null!;

    /// <summary>
    /// Wizard position. Value 1 shows the source choice, and any other value shows the details form
    /// if a source exists. Only a successful upload or a network path that passes its checks sets
    /// it to 2.
    /// </summary>
    private int _step = 1;

    // Schritt 1: Quelle
    private bool _uploading;
    /// <summary>
    /// Bound to the radio group and starts at the enum's default value. It decides which inputs
    /// step 1 shows and, through IsNetworkShare, which source fields go into the save request.
    /// </summary>
    private PackageSourceType _sourceType;
    /// <summary>
    /// Percentage written by OnUploadProgress, always clamped to 0–100 and reset to 0 when each
    /// upload starts.
    /// </summary>
    private int _uploadProgress;
    private string? _networkPath;
    private string? _networkUser;
    /// <summary>
    /// Sent only when the source is a network share. Unlike the user name and the checksum, it is
    /// passed on without trimming.
    /// </summary>
    private string? _networkPassword;
    /// <summary>
    /// Optional expected hash. At save time it is trimmed, and blank input becomes null.
    /// </summary>
    private string? _networkSha256;
    /// <summary>
    /// Created in OnInitializedAsync and handed to the upload script so it can call
    /// OnUploadProgress. Dispose releases it.
    /// </summary>
    private DotNetObjectReference<PackageNew>? _selfRef;

    // Installer-Typ
    private bool _isMsi;
    /// <summary>
    /// Works together with _isMsi. When both are false the installer counts as EXE.
    /// SetInstallerTypeFromFileName sets both flags together, so they are never true at the same
    /// time.
    /// </summary>
    private bool _isBatch;
    /// <summary>
    /// True while SaveAsync runs. It disables the save button so a second click cannot start a
    /// parallel save.
    /// </summary>
    private bool _saving;

    // Schritt 2: Daten
    private UploadJsResult? _upload;
    /// <summary>
    /// Analysis returned with the upload. It stays null for network shares or when the server sent
    /// none, and a non-null Error means the file could not be read.
    /// </summary>
    private AnalysisJs? _analysis;
    /// <summary>
    /// Readable lines describing the values the analysis filled in, shown as a bullet list in step
    /// 2. The list is cleared whenever a new analysis is applied or a network path is chosen.
    /// </summary>
    private readonly List<string> _detectedSummary = new();
    /// <summary>
    /// Silent-argument suggestions from the analysis, rendered as quick-fill buttons only in the
    /// EXE branch of step 2.
    /// </summary>
    private IReadOnlyList<SuggestionJs> _suggestions = [];
    /// <summary>
    /// One value serves all three installer types: batch parameters, extra MSI properties, or the
    /// full EXE silent arguments, depending on which field step 2 shows.
    /// </summary>
    private string? _installArgs;
    /// <summary>
    /// Default list of exit codes treated as success. For an existing package it is replaced by the
    /// template version's value.
    /// </summary>
    private string _successExitCodes = "0,3010,1641";
    /// <summary>
    /// Minutes before the install counts as timed out. The numeric field limits input to 1–1440.
    /// </summary>
    private int _timeoutMinutes = 60;
    /// <summary>
    /// Set only when the paketId query points to a package that exists. It switches the heading,
    /// hides the name, vendor and group fields, and routes SaveAsync to AddVersionAsync.
    /// </summary>
    private Package? _existingPackage;
    private string? _name;
    private string? _vendor;
    private string? _groupName;
    /// <summary>
    /// Loaded once during initialization and then filtered in memory by SearchGroups for every
    /// keystroke in the autocomplete.
    /// </summary>
    private IReadOnlyList<string> _groupSuggestions = [];
    private string? _version;
    private string? _msiProductCode;
    /// <summary>
    /// Filled only from the analysis, because no input field exists for it. It is sent only when
    /// the installer is an MSI.
    /// </summary>
    private string? _msiUpgradeCode;

    /// <summary>
    /// Derived from the radio choice alone, so switching the radio changes both the step 1 layout
    /// and the request built in SaveAsync.
    /// </summary>
    private bool IsNetworkShare => _sourceType == PackageSourceType.NetworkShare;

    /// <summary>
    /// Batch is checked before MSI, and anything that is neither counts as EXE. This is the same
    /// order CurrentInstallerType uses.
    /// </summary>
    private string InstallerTypeLabel => _isBatch ? "Batch-Datei" : _isMsi ? "MSI" : "EXE";

    private InstallerType CurrentInstallerType =>
        _isBatch ? InstallerType.Batch : _isMsi ? InstallerType.Msi : InstallerType.Exe;

    /// <summary>
    /// Recomputed on every render from the current source and arguments. For example, on Windows a
    /// network path \\server\software\Office\install.bat yields the file name install.bat, and
    /// UiHelpers builds the preview for InstallerType.Batch from it.
    /// </summary>
    private string CommandPreview
    {
        get
        {
            // For a share the name comes from the typed path. For an upload it comes from the
            // server result, with an empty string while nothing has been uploaded.
            var fileName = IsNetworkShare
                ? Path.GetFileName(_networkPath ?? "")
                : _upload?.FileName ?? "";
            return UiHelpers.BuildCommandPreview(CurrentInstallerType, fileName, _installArgs, IsNetworkShare);
        }
    }

    /// <summary>
    /// Runs once when the component starts. It prepares the JS callback reference, loads the group
    /// names and, in new-version mode, loads the target package and copies its template values.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // .NET-Referenz im Component-Scope erstellen für JS-Aufrufe
        _selfRef = DotNetObjectReference.Create(this);

        // Loaded before the package lookup, so the autocomplete has data even if the lookup below
        // fails.
        _groupSuggestions = await PackageSvc.GetGroupNamesAsync();

        // The pattern binds id only when the query parameter was present and parsed as a Guid.
        // Without it the page stays in new-package mode.
        if (PackageId is { } id)
        {
            _existingPackage = await PackageSvc.GetPackageAsync(id);
            if (_existingPackage is null)
            {
                // An unknown id sends the user back to the package list with an error message, and
                // the return skips copying template values.
                Snackbar.Add("Das Paket existiert nicht (mehr).", Severity.Error);
                Navigation.NavigateTo("/pakete");
                return;
            }

            // Letzte Version als Vorlage übernehmen
            var lastVersion = _existingPackage.Versions.FirstOrDefault();
            // Copies from the first entry in Versions when the package has any versions. A package
            // without versions keeps the defaults of "0,3010,1641" and 60 minutes.
            if (lastVersion is not null)
            {
                _installArgs = lastVersion.InstallArgs;
                _successExitCodes = lastVersion.SuccessExitCodes;
                // These values are kept later: ApplyAnalysis fills _installArgs only while it is
                // blank, so template arguments win over analysis suggestions.
                _timeoutMinutes = lastVersion.TimeoutMinutes;
            }
        }
    }

    /// <summary>
    /// Search callback for the group autocomplete. Empty or whitespace input returns every known
    /// group.
    /// </summary>
    private Task<IEnumerable<string>> SearchGroups(string? value, CancellationToken cancellationToken)
    {
        IEnumerable<string> groups = _groupSuggestions;
        if (!string.IsNullOrWhiteSpace(value))
        {
            // Case-insensitive substring match. For example, typing "pdf" matches "PDF-Reader".
            groups = groups.Where(g => g.Contains(value, StringComparison.OrdinalIgnoreCase));
        }

        return Task.FromResult(groups);
    }

    // ---------- Markup

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so Blazor's diff can match frames between renders.
        // Keep each one unique and constant within its builder when adding elements.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Neues Paket – AlleNo")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(3);
        builder.AddComponentParameter(4, "Typo", Typo.h4);
        builder.AddComponentParameter(5, "GutterBottom", true);
        // The heading names the target package in new-version mode, so users can see which package
        // the new version will join.
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(heading => heading.AddContent(7,
            _existingPackage is null ? "Neues Paket" : "Neue Version – " + _existingPackage.Name)));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(8);
        builder.AddComponentParameter(9, "Elevation", 2);
        builder.AddComponentParameter(10, "Class", "pa-6");
        builder.AddComponentParameter(11, "Style", "max-width:760px;");
        // The paper's content is a single fragment whose branch depends on _step. Changing _step
        // in a handler swaps the whole form on the next render.
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(paper =>
        {
            if (_step == 1)
            {
                RenderSourceStep(paper);
            }
            else if (_upload is not null || IsNetworkShare)
            {
                // Renders the details step only when a source exists. If _step is 2 but neither an
                // upload nor a share is set, the paper stays empty.
                RenderDetailsStep(paper);
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds step 1: the source radio group, then either the upload controls or the network-share
    /// inputs, and a cancel link shown in both cases.
    /// </summary>
    private void RenderSourceStep(RenderTreeBuilder b)
    {
        b.OpenComponent<MudText>(0);
        b.AddComponentParameter(1, "Typo", Typo.h6);
        b.AddComponentParameter(2, "GutterBottom", true);
        b.AddAttribute(3, "ChildContent", (RenderFragment)(t => t.AddContent(4, "Schritt 1: Quelle wählen")));
        b.CloseComponent();

        // Two-way binding by hand through Value and ValueChanged. Picking a radio updates
        // _sourceType, and the re-render switches the branch below.
        b.OpenComponent<MudRadioGroup<PackageSourceType>>(5);
        b.AddComponentParameter(6, "Class", "mb-4");
        b.AddComponentParameter(7, "Value", _sourceType);
        b.AddComponentParameter(8, "ValueChanged",
            EventCallback.Factory.Create<PackageSourceType>(this, value => _sourceType = value));
        b.AddAttribute(9, "ChildContent", (RenderFragment)(group =>
        {
            group.OpenComponent<MudRadio<PackageSourceType>>(10);
            group.AddComponentParameter(11, "Value", PackageSourceType.Upload);
            group.AddComponentParameter(12, "Color", Color.Primary);
            group.AddAttribute(13, "ChildContent", (RenderFragment)(r => r.AddMarkupContent(14,
                "<b>Datei hochladen</b> — MSI oder EXE, wird auf dem Server abgelegt")));
            group.CloseComponent();

            group.OpenComponent<MudRadio<PackageSourceType>>(15);
            group.AddComponentParameter(16, "Value", PackageSourceType.NetworkShare);
            group.AddComponentParameter(17, "Color", Color.Primary);
            group.AddAttribute(18, "ChildContent", (RenderFragment)(r => r.AddMarkupContent(19,
                "<b>Von Netzwerkfreigabe</b> — für große Pakete wie Office, die auf einer Freigabe liegen")));
            group.CloseComponent();
        }));
        b.CloseComponent();

        // Only an exact Upload choice shows the file input. Every other source value falls through
        // to the network-share inputs.
        if (_sourceType == PackageSourceType.Upload)
        {
            b.OpenComponent<MudText>(20);
            b.AddComponentParameter(21, "Typo", Typo.body2);
            b.AddComponentParameter(22, "Class", "mb-3");
            b.AddAttribute(23, "ChildContent", (RenderFragment)(t => t.AddContent(24,
                "Unterstützt werden MSI- und EXE-Installer (max. 8 GB). Die Datei wird direkt auf den " +
                "Server gestreamt; die Prüfsumme wird dabei serverseitig berechnet und vor jeder " +
                "Installation auf dem PC geprüft.")));
            b.CloseComponent();

            // Plain HTML file input carrying UploadInputId so the upload script can read the
            // chosen file. The accept attribute only filters the browser's picker, and UploadAsync
            // checks the extension again.
            b.OpenElement(25, "input");
            b.AddAttribute(26, "type", "file");
            b.AddAttribute(27, "id", UploadInputId);
            b.AddAttribute(28, "accept", ".msi,.exe");
            b.AddAttribute(29, "style", "display:block; margin-bottom:16px;");
            // Disabled while an upload is running, so the selected file cannot change in the
            // middle of the stream.
            b.AddAttribute(30, "disabled", _uploading);
            b.CloseElement();

            // Progress bar and percentage appear only while _uploading is true. Each
            // OnUploadProgress call triggers a re-render that moves them.
            if (_uploading)
            {
                b.OpenComponent<MudProgressLinear>(31);
                b.AddComponentParameter(32, "Value", (double)_uploadProgress);
                b.AddComponentParameter(33, "Color", Color.Primary);
                b.AddComponentParameter(34, "Class", "mb-2");
                b.CloseComponent();

                b.OpenComponent<MudText>(35);
                b.AddComponentParameter(36, "Typo", Typo.body2);
                b.AddComponentParameter(37, "Class", "mb-3");
                b.AddAttribute(38, "ChildContent", (RenderFragment)(t =>
                {
                    t.AddContent(39, _uploadProgress);
                    t.AddContent(40, " % hochgeladen …");
                }));
                b.CloseComponent();
            }

            b.OpenComponent<MudButton>(41);
            b.AddComponentParameter(42, "Variant", Variant.Filled);
            b.AddComponentParameter(43, "Color", Color.Primary);
            b.AddComponentParameter(44, "Disabled", _uploading);
            b.AddComponentParameter(45, "StartIcon", Icons.Material.Filled.Upload);
            // Starts UploadAsync. The button is disabled while _uploading is true, so two uploads
            // cannot overlap.
            b.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, UploadAsync));
            b.AddAttribute(47, "ChildContent", (RenderFragment)(t => t.AddContent(48, "Hochladen")));
            b.CloseComponent();
        }
        else
        {
            b.OpenComponent<MudText>(50);
            b.AddComponentParameter(51, "Typo", Typo.body2);
            b.AddComponentParameter(52, "Class", "mb-3");
            b.AddAttribute(53, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(54,
                "Die PCs greifen direkt auf die Freigabe zu — es wird nichts auf den Server kopiert. " +
                "Geben Sie den Pfad bis zur <b>Startdatei</b> an (.msi, .exe, .bat oder .cmd).")));
            b.CloseComponent();

            b.OpenComponent<MudTextField<string>>(55);
            b.AddComponentParameter(56, "Label", "Netzwerkpfad zur Startdatei");
            b.AddComponentParameter(57, "Required", true);
            b.AddComponentParameter(58, "Class", "mb-3");
            b.AddComponentParameter(59, "Placeholder", @"\\server\software\Office\install.bat");
            b.AddComponentParameter(60, "HelperText",
                "UNC-Pfad, keine Laufwerksbuchstaben — der Agent läuft als Systemkonto und sieht die Laufwerke des Benutzers nicht.");
            b.AddComponentParameter(61, "Value", _networkPath);
            // Stores the raw text. Trimming and checks happen only when Weiter calls
            // ContinueWithNetworkPath.
            b.AddComponentParameter(62, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _networkPath = value));
            b.CloseComponent();

            b.OpenComponent<MudAlert>(63);
            b.AddComponentParameter(64, "Severity", Severity.Info);
            b.AddComponentParameter(65, "Dense", true);
            b.AddComponentParameter(66, "Class", "mb-3");
            b.AddAttribute(67, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(68,
                "Der Agent läuft als Systemkonto. Ohne Zugangsdaten meldet er sich an der Freigabe " +
                "als <b>Computerkonto</b> an — das klappt nur, wenn die Freigabe das erlaubt " +
                "(in einer Arbeitsgruppe meist nicht). Im Zweifel unten Zugangsdaten hinterlegen.")));
            b.CloseComponent();

            b.OpenComponent<MudTextField<string>>(69);
            b.AddComponentParameter(70, "Label", "Benutzer für die Freigabe");
            b.AddComponentParameter(71, "Class", "mb-3");
            b.AddComponentParameter(72, "Placeholder", @"DOMAENE\benutzer oder server\benutzer");
            b.AddComponentParameter(73, "HelperText", "Optional. Leer lassen, wenn die Freigabe für Computerkonten freigegeben ist.");
            b.AddComponentParameter(74, "Value", _networkUser);
            b.AddComponentParameter(75, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _networkUser = value));
            b.CloseComponent();

            b.OpenComponent<MudTextField<string>>(76);
            b.AddComponentParameter(77, "Label", "Passwort");
            b.AddComponentParameter(78, "InputType", InputType.Password);
            b.AddComponentParameter(79, "Class", "mb-3");
            b.AddComponentParameter(80, "HelperText", "Wird auf dem Server verschlüsselt gespeichert und nie wieder angezeigt.");
            b.AddComponentParameter(81, "Value", _networkPassword);
            // Kept as typed. After saving it is not shown again by this page.
            b.AddComponentParameter(82, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _networkPassword = value));
            b.CloseComponent();

            b.OpenComponent<MudAlert>(83);
            b.AddComponentParameter(84, "Severity", Severity.Warning);
            b.AddComponentParameter(85, "Dense", true);
            b.AddComponentParameter(86, "Class", "mb-3");
            b.AddAttribute(87, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(88,
                "<b>Zur Sicherheit:</b> Bei Dateien auf einer Freigabe kann AlleNo nicht " +
                "garantieren, dass sie unverändert sind — wer dort Schreibrechte hat, kann sie " +
                "austauschen, und sie läuft dann mit Systemrechten auf allen PCs. " +
                "Die Freigabe sollte deshalb nur für Sie beschreibbar sein. " +
                "Optional können Sie unten eine Prüfsumme hinterlegen.")));
            b.CloseComponent();

            b.OpenComponent<MudTextField<string>>(89);
            b.AddComponentParameter(90, "Label", "Erwartete SHA-256-Prüfsumme");
            b.AddComponentParameter(91, "Class", "mb-4");
            b.AddComponentParameter(92, "HelperText",
                "Optional. Wenn angegeben, prüft der Agent die Startdatei vor der Ausführung. Ermitteln mit: certutil -hashfile datei.bat SHA256");
            b.AddComponentParameter(93, "Value", _networkSha256);
            // Stored untrimmed here. SaveAsync turns blank input into null, and in step 2 a
            // non-blank value shows the checksum note.
            b.AddComponentParameter(94, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _networkSha256 = value));
            b.CloseComponent();

            b.OpenComponent<MudButton>(95);
            b.AddComponentParameter(96, "Variant", Variant.Filled);
            b.AddComponentParameter(97, "Color", Color.Primary);
            b.AddComponentParameter(98, "StartIcon", Icons.Material.Filled.ArrowForward);
            // Moves to step 2 only if ContinueWithNetworkPath accepts the path. Otherwise the user
            // stays here with a warning snackbar.
            b.AddComponentParameter(99, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ContinueWithNetworkPath));
            b.AddAttribute(100, "ChildContent", (RenderFragment)(t => t.AddContent(101, "Weiter")));
            b.CloseComponent();
        }

        // Cancel is a plain link back to the list. Nothing has been saved at this point, though an
        // upload may already have finished.
        b.OpenComponent<MudButton>(102);
        b.AddComponentParameter(103, "Variant", Variant.Text);
        b.AddComponentParameter(104, "Class", "ml-2");
        b.AddComponentParameter(105, "Href", "/pakete");
        b.AddAttribute(106, "ChildContent", (RenderFragment)(t => t.AddContent(107, "Abbrechen")));
        b.CloseComponent();
    }

    /// <summary>
    /// Builds step 2: a summary of the source, the analysis results, the name or package fields,
    /// type-specific argument fields, exit codes, timeout, the command preview and the save button.
    /// </summary>
    private void RenderDetailsStep(RenderTreeBuilder b)
    {
        b.OpenComponent<MudText>(0);
        b.AddComponentParameter(1, "Typo", Typo.h6);
        b.AddComponentParameter(2, "GutterBottom", true);
        b.AddAttribute(3, "ChildContent", (RenderFragment)(t => t.AddContent(4, "Schritt 2: Paketdaten festlegen")));
        b.CloseComponent();

        // The summary differs by source: a share shows the path, type, user and checksum, while an
        // upload shows name, size, type and a shortened hash.
        if (IsNetworkShare)
        {
            b.OpenComponent<MudAlert>(5);
            b.AddComponentParameter(6, "Severity", Severity.Info);
            b.AddComponentParameter(7, "Dense", true);
            b.AddComponentParameter(8, "Class", "mb-3");
            b.AddAttribute(9, "ChildContent", (RenderFragment)(t =>
            {
                t.AddContent(10, "Quelle: Netzwerkfreigabe — ");
                t.OpenElement(11, "b");
                // AddContent renders the typed path as text, not markup, so backslashes and other
                // characters appear as entered.
                t.AddContent(12, _networkPath);
                t.CloseElement();
                t.AddMarkupContent(13, "<br>Typ: ");
                t.AddContent(14, InstallerTypeLabel);
                // The user name appears only if one was entered. A share without credentials uses
                // the computer account, as the step 1 alert explains.
                if (!string.IsNullOrWhiteSpace(_networkUser))
                {
                    t.AddContent(15, " · Zugang als ");
                    t.AddContent(16, _networkUser);
                }
                if (!string.IsNullOrWhiteSpace(_networkSha256))
                {
                    t.AddContent(17, " · mit Prüfsummen-Kontrolle");
                }
            }));
            b.CloseComponent();
        }
        else
        {
            b.OpenComponent<MudAlert>(18);
            b.AddComponentParameter(19, "Severity", Severity.Success);
            b.AddComponentParameter(20, "Dense", true);
            b.AddComponentParameter(21, "Class", "mb-3");
            b.AddAttribute(22, "ChildContent", (RenderFragment)(t =>
            {
                t.AddContent(23, "Hochgeladen: ");
                // The null-forgiving operator holds because BuildRenderTree reaches this method
                // only with an upload or a share, and this is the non-share branch.
                t.AddContent(24, _upload!.FileName);
                t.AddContent(25, " (");
                t.AddContent(26, UiHelpers.FormatBytes(_upload.SizeBytes));
                t.AddContent(27, ") — Typ: ");
                // Uploads are limited to .msi and .exe, so only two labels are possible here,
                // unlike InstallerTypeLabel.
                t.AddContent(28, _isMsi ? "MSI" : "EXE");
                t.AddContent(29, " · SHA-256: ");
                // Shows only the first 16 characters of the hash. For example, a 64-character
                // SHA-256 hex string appears as its first 16 characters followed by an ellipsis.
                t.AddContent(30, Truncate(_upload.Sha256, 16));
                t.AddContent(31, "…");
            }));
            b.CloseComponent();
        }

        if (_analysis is not null)
        {
            // Local copy captured by the fragment closures below, so the fragments use the
            // analysis this render saw.
            var analysis = _analysis;
            // A read error replaces the detected-values list. The hints below are still rendered
            // after either alert.
            if (analysis.Error is not null)
            {
                b.OpenComponent<MudAlert>(32);
                b.AddComponentParameter(33, "Severity", Severity.Warning);
                b.AddComponentParameter(34, "Dense", true);
                b.AddComponentParameter(35, "Class", "mb-3");
                b.AddAttribute(36, "ChildContent", (RenderFragment)(t =>
                {
                    t.AddMarkupContent(37, "Die Datei konnte nicht ausgelesen werden — bitte alles manuell eintragen.<br>");
                    t.OpenElement(38, "small");
                    t.AddContent(39, analysis.Error);
                    t.CloseElement();
                }));
                b.CloseComponent();
            }
            else if (_detectedSummary.Count > 0)
            {
                // The detected-values list appears only if ApplyAnalysis added at least one entry,
                // which happens only for an analysis without an error.
                b.OpenComponent<MudAlert>(40);
                b.AddComponentParameter(41, "Severity", Severity.Info);
                b.AddComponentParameter(42, "Dense", true);
                b.AddComponentParameter(43, "Class", "mb-3");
                b.AddAttribute(44, "ChildContent", (RenderFragment)(t =>
                {
                    t.AddMarkupContent(45, "<b>Automatisch erkannt</b> (alle Werte bleiben änderbar):");
                    t.OpenElement(46, "ul");
                    t.AddAttribute(47, "style", "margin:6px 0 0 18px;");
                    foreach (var entry in _detectedSummary)
                    {
                        t.OpenElement(48, "li");
                        t.AddContent(49, entry);
                        t.CloseElement();
                    }
                    t.CloseElement();
                }));
                b.CloseComponent();
            }

            foreach (var hint in analysis.Hints)
            {
                b.OpenComponent<MudAlert>(50);
                // Hints are shown neutrally when the analysis marked the silent arguments as
                // certain, and as warnings otherwise.
                b.AddComponentParameter(51, "Severity", analysis.SilentArgsAreCertain ? Severity.Normal : Severity.Warning);
                b.AddComponentParameter(52, "Dense", true);
                b.AddComponentParameter(53, "Class", "mb-3");
                b.AddAttribute(54, "ChildContent", (RenderFragment)(t => t.AddContent(55, hint)));
                b.CloseComponent();
            }
        }

        // New packages need a name, vendor and group. In new-version mode the package name is
        // shown read-only and is not sent.
        if (_existingPackage is null)
        {
            b.OpenComponent<MudTextField<string>>(56);
            b.AddComponentParameter(57, "Label", "Paketname");
            b.AddComponentParameter(58, "Required", true);
            b.AddComponentParameter(59, "HelperText", "z. B. 7-Zip");
            b.AddComponentParameter(60, "Class", "mb-3");
            b.AddComponentParameter(61, "Value", _name);
            b.AddComponentParameter(62, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _name = value));
            b.CloseComponent();

            b.OpenComponent<MudTextField<string>>(63);
            b.AddComponentParameter(64, "Label", "Hersteller");
            b.AddComponentParameter(65, "HelperText", "optional, z. B. Igor Pavlov");
            b.AddComponentParameter(66, "Class", "mb-3");
            b.AddComponentParameter(67, "Value", _vendor);
            b.AddComponentParameter(68, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _vendor = value));
            b.CloseComponent();

            b.OpenComponent<MudAutocomplete<string>>(69);
            b.AddComponentParameter(70, "Label", "Gruppe (optional)");
            b.AddComponentParameter(71, "Clearable", true);
            // With CoerceValue the typed text becomes the value even if it matches no suggestion.
            // This is what lets a new group name reach SaveAsync.
            b.AddComponentParameter(72, "CoerceValue", true);
            b.AddComponentParameter(73, "CoerceText", false);
            b.AddComponentParameter(74, "MaxItems", 50);
            // Explicit delegate type so the method group matches the autocomplete's search
            // parameter signature.
            b.AddComponentParameter(75, "SearchFunc",
                new Func<string, CancellationToken, Task<IEnumerable<string>>>(SearchGroups));
            b.AddComponentParameter(76, "Class", "mb-3");
            b.AddComponentParameter(77, "HelperText",
                "Ordner in der Paketliste, z. B. Browser oder PDF-Reader. Vorhandene werden vorgeschlagen; ein neuer Name legt die Gruppe an.");
            b.AddComponentParameter(78, "Value", _groupName);
            b.AddComponentParameter(79, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _groupName = value));
            b.CloseComponent();
        }
        else
        {
            b.OpenComponent<MudTextField<string>>(80);
            b.AddComponentParameter(81, "Value", _existingPackage.Name);
            b.AddComponentParameter(82, "Label", "Paket");
            b.AddComponentParameter(83, "ReadOnly", true);
            b.AddComponentParameter(84, "Class", "mb-3");
            b.CloseComponent();
        }

        // Version is asked for in both modes. SaveAsync sends an empty string when it is left
        // null.
        b.OpenComponent<MudTextField<string>>(85);
        b.AddComponentParameter(86, "Label", "Version");
        b.AddComponentParameter(87, "Required", true);
        b.AddComponentParameter(88, "HelperText", "z. B. 24.08");
        b.AddComponentParameter(89, "Class", "mb-3");
        b.AddComponentParameter(90, "Value", _version);
        b.AddComponentParameter(91, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _version = value));
        b.CloseComponent();

        // Only one argument field is shown, chosen by installer type with the same precedence as
        // CurrentInstallerType. All three edit the same _installArgs field.
        if (_isBatch)
        {
            b.OpenComponent<MudTextField<string>>(92);
            b.AddComponentParameter(93, "Label", "Parameter für die Batch-Datei");
            b.AddComponentParameter(94, "HelperText", "Optional — nur falls Ihre Batch-Datei Parameter erwartet.");
            b.AddComponentParameter(95, "Class", "mb-3");
            b.AddComponentParameter(96, "Value", _installArgs);
            b.AddComponentParameter(97, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _installArgs = value));
            b.CloseComponent();

            b.OpenComponent<MudAlert>(98);
            b.AddComponentParameter(99, "Severity", Severity.Info);
            b.AddComponentParameter(100, "Dense", true);
            b.AddComponentParameter(101, "Class", "mb-3");
            b.AddAttribute(102, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(103,
                "Die Batch-Datei wird über <code>cmd.exe /c</code> gestartet. Als Arbeitsordner " +
                "dient ihr eigener Ordner auf der Freigabe — relative Pfade auf Nachbardateien " +
                "funktionieren also wie gewohnt.")));
            b.CloseComponent();
        }
        else if (_isMsi)
        {
            b.OpenComponent<MudTextField<string>>(104);
            b.AddComponentParameter(105, "Label", "Zusätzliche MSI-Parameter");
            b.AddComponentParameter(106, "HelperText",
                "Optional — der Agent baut den msiexec-Aufruf (/qn /norestart) selbst; hier nur Zusatzparameter wie PROPERTY=WERT.");
            b.AddComponentParameter(107, "Class", "mb-3");
            b.AddComponentParameter(108, "Value", _installArgs);
            b.AddComponentParameter(109, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _installArgs = value));
            b.CloseComponent();

            // Filled by the analysis when it finds a code. SaveAsync sends it only for MSI
            // installers.
            b.OpenComponent<MudTextField<string>>(110);
            b.AddComponentParameter(111, "Label", "MSI-ProductCode");
            b.AddComponentParameter(112, "HelperText", "Format {GUID} — befüllt den Deinstallationsbefehl vor.");
            b.AddComponentParameter(113, "Class", "mb-3");
            b.AddComponentParameter(114, "Value", _msiProductCode);
            b.AddComponentParameter(115, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _msiProductCode = value));
            b.CloseComponent();
        }
        else
        {
            // For EXE installers the arguments are the whole silent command line, so this field is
            // marked required and suggestions can fill it.
            b.OpenComponent<MudTextField<string>>(116);
            b.AddComponentParameter(117, "Label", "Silent-Parameter (Pflicht bei EXE)");
            b.AddComponentParameter(118, "Required", true);
            b.AddComponentParameter(119, "HelperText", "Vollständige Parameter für die stille Installation.");
            b.AddComponentParameter(120, "Class", "mb-1");
            b.AddComponentParameter(121, "Value", _installArgs);
            b.AddComponentParameter(122, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _installArgs = value));
            b.CloseComponent();

            b.OpenElement(123, "div");
            b.AddAttribute(124, "style", "display:flex; gap:8px; flex-wrap:wrap; margin-bottom:16px;");

            b.OpenComponent<MudText>(125);
            b.AddComponentParameter(126, "Typo", Typo.caption);
            b.AddComponentParameter(127, "Style", "align-self:center;");
            b.AddAttribute(128, "ChildContent", (RenderFragment)(t => t.AddContent(129, "Vorschläge:")));
            b.CloseComponent();

            // Each button captures its own suggestion, because C# foreach gives every iteration a
            // fresh variable. A click overwrites _installArgs with that suggestion's arguments.
            foreach (var suggestion in _suggestions)
            {
                b.OpenComponent<MudButton>(130);
                b.AddComponentParameter(131, "Size", Size.Small);
                // Recommended suggestions are filled buttons in the primary color, and the rest
                // are outlined.
                b.AddComponentParameter(132, "Variant", suggestion.IsRecommended ? Variant.Filled : Variant.Outlined);
                b.AddComponentParameter(133, "Color", suggestion.IsRecommended ? Color.Primary : Color.Default);
                b.AddComponentParameter(134, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => _installArgs = suggestion.Arguments));
                b.AddAttribute(135, "ChildContent", (RenderFragment)(t => t.AddContent(136, suggestion.Label)));
                b.CloseComponent();
            }

            b.CloseElement();
        }

        // Kept as the raw comma-separated text. It is passed through to the request without
        // parsing here.
        b.OpenComponent<MudTextField<string>>(137);
        b.AddComponentParameter(138, "Label", "Erfolgs-Exit-Codes");
        b.AddComponentParameter(139, "HelperText", "Kommagetrennt. 3010/1641 = Erfolg mit Neustart-Bedarf.");
        b.AddComponentParameter(140, "Class", "mb-3");
        b.AddComponentParameter(141, "Value", _successExitCodes);
        b.AddComponentParameter(142, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _successExitCodes = value));
        b.CloseComponent();

        // Min and Max bound the numeric field to 1–1440 minutes, that is up to one day.
        b.OpenComponent<MudNumericField<int>>(143);
        b.AddComponentParameter(144, "Label", "Timeout (Minuten)");
        b.AddComponentParameter(145, "Min", 1);
        b.AddComponentParameter(146, "Max", 1440);
        b.AddComponentParameter(147, "Class", "mb-4");
        b.AddComponentParameter(148, "Value", _timeoutMinutes);
        b.AddComponentParameter(149, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _timeoutMinutes = value));
        b.CloseComponent();

        b.OpenComponent<MudText>(150);
        b.AddComponentParameter(151, "Typo", Typo.subtitle2);
        b.AddAttribute(152, "ChildContent", (RenderFragment)(t => t.AddContent(153, "So wird auf dem PC installiert")));
        b.CloseComponent();

        b.OpenComponent<MudText>(154);
        b.AddComponentParameter(155, "Typo", Typo.body2);
        b.AddComponentParameter(156, "Class", "mb-1");
        b.AddAttribute(157, "ChildContent", (RenderFragment)(t => t.AddContent(158,
            "Zum Prüfen: Diesen Befehl einmal von Hand auf einem Test-PC in einer administrativen " +
            "Eingabeaufforderung ausführen. Läuft er dort ohne Rückfrage durch, stimmt die Paketierung.")));
        b.CloseComponent();

        b.OpenElement(159, "span");
        b.AddAttribute(160, "class", "dc-code");
        // The preview is rebuilt from the current field values on every render, so edits to
        // arguments update it at once.
        b.AddContent(161, CommandPreview);
        b.CloseElement();

        b.OpenComponent<MudText>(162);
        b.AddComponentParameter(163, "Typo", Typo.caption);
        b.AddComponentParameter(164, "Class", "mb-4");
        b.AddComponentParameter(165, "Style", "display:block;");
        b.AddAttribute(166, "ChildContent", (RenderFragment)(t =>
        {
            // Explains the drive letter in a share preview. The early return keeps the upload text
            // from also being added.
            if (IsNetworkShare)
            {
                t.AddContent(167,
                    "Der Agent verbindet die Freigabe vorher als Laufwerk und trennt sie danach wieder — " +
                    "deshalb steht dort ein Laufwerksbuchstabe statt des UNC-Pfads. Zum Testen von Hand " +
                    "genügt der Aufruf direkt im Freigabeordner.");
                return;
            }

            t.AddContent(168,
                "Der Pfad zeigt auf die Datei im Zwischenspeicher des Agents; beim Testen von Hand " +
                "einfach den Pfad zur heruntergeladenen Datei einsetzen.");
        }));
        b.CloseComponent();

        b.OpenComponent<MudButton>(169);
        b.AddComponentParameter(170, "Variant", Variant.Filled);
        b.AddComponentParameter(171, "Color", Color.Primary);
        // Disabled while _saving is true, which blocks double submission during the await in
        // SaveAsync.
        b.AddComponentParameter(172, "Disabled", _saving);
        b.AddComponentParameter(173, "StartIcon", Icons.Material.Filled.Save);
        b.AddComponentParameter(174, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        b.AddAttribute(175, "ChildContent", (RenderFragment)(t => t.AddContent(176, "Paket speichern")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(177);
        b.AddComponentParameter(178, "Variant", Variant.Text);
        b.AddComponentParameter(179, "Class", "ml-2");
        b.AddComponentParameter(180, "Href", "/pakete");
        b.AddAttribute(181, "ChildContent", (RenderFragment)(t => t.AddContent(182, "Abbrechen")));
        b.CloseComponent();
    }

    // ---------- Schritt 1: Quelle

    private async Task UploadAsync()
    {
        // Asks the script for the selected file's metadata. A null result means nothing was chosen
        // yet.
        var file = await JS.InvokeAsync<SelectedFileInfo?>("alleNo.selectedFile", UploadInputId);
        if (file is null)
        {
            Snackbar.Add("Bitte zuerst eine Datei auswählen.", Severity.Warning);
            return;
        }

        // The extension is lowercased before the check, so SETUP.EXE passes just like setup.exe.
        // Any other extension stops here before any data is sent.
        var extension = Path.GetExtension(file.Name).ToLowerInvariant();
        if (extension is not ".msi" and not ".exe")
        {
            Snackbar.Add("Es werden nur .msi- und .exe-Dateien unterstützt.", Severity.Warning);
            return;
        }

        // Setting _uploading before the first await lets the event-driven re-render disable the
        // input and show the progress bar while the file streams.
        _uploading = true;
        _uploadProgress = 0;

        try
        {
            // Upload mit Fortschrittsanzeige via JS-interop
            // Der Progress-Callback ruft wieder den Server auf → [JSInvokable] nötig
            // The script streams the file to the upload endpoint and calls OnUploadProgress
            // through _selfRef. It returns the server's result, including temp id, hash and
            // analysis.
            var (result, error) = await UploadInterop.UploadAsync<UploadJsResult>(
                JS, UploadInputId, "/api/admin/uploads",
                _selfRef!);
            // A null result means the upload failed. The returned error text is shown if present,
            // otherwise a generic message.
            if (result is null)
            {
                Snackbar.Add(error ?? "Das Hochladen ist fehlgeschlagen.", Severity.Error);
                return;
            }

            _upload = result;
            // The file name from the server result decides the type flags, and ApplyAnalysis
            // relies on _isMsi being set first.
            SetInstallerTypeFromFileName(_upload.FileName);

            ApplyAnalysis(_upload.Analysis);
            // Runs after ApplyAnalysis, so a detected product name wins and the file name without
            // its extension is only a fallback. For example, 7z2408-x64.exe with no detected name
            // becomes 7z2408-x64.
            _name ??= Path.GetFileNameWithoutExtension(_upload.FileName);
            _step = 2;
        }
        catch (JSException ex)
        {
            // Only JS interop failures are turned into a snackbar. Other exceptions propagate out
            // of the handler.
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            // Always re-enables the upload controls, whether the upload succeeded, failed or
            // threw.
            _uploading = false;
        }
    }

    /// <summary>Leitet den Installer-Typ anhand der Dateiendung ab (MSI/EXE/BAT).</summary>
    private void SetInstallerTypeFromFileName(string fileName)
    {
        // Both flags are assigned on every call, so a later source resets the earlier type. For
        // example, .msi sets MSI, .bat or .cmd sets Batch, and anything else, including .exe,
        // leaves both false, which means EXE.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        _isMsi = ext == ".msi";
        _isBatch = ext is ".bat" or ".cmd";
    }

    /// <summary>
    /// Checks the typed UNC path and moves to step 2 without any server analysis. Each failed check
    /// shows a warning and leaves _step unchanged.
    /// </summary>
    private void ContinueWithNetworkPath()
    {
        // The path is trimmed before checking, so surrounding spaces neither cause a failure nor
        // get stored.
        var path = _networkPath?.Trim();
        if (string.IsNullOrWhiteSpace(path))
        {
            Snackbar.Add("Bitte den Netzwerkpfad zur Startdatei angeben.", Severity.Warning);
            return;
        }

        // Ordinal check for a leading double backslash. A path such as Z:\setup.exe is rejected
        // here.
        if (!path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            Snackbar.Add(@"Der Pfad muss mit \\ beginnen (UNC-Pfad). Laufwerksbuchstaben sieht der Agent nicht.", Severity.Warning);
            return;
        }

        var fileName = Path.GetFileName(path);
        // Requires some extension on the last path segment. A path such as \\server\share\setup
        // fails with a warning.
        if (string.IsNullOrEmpty(Path.GetExtension(fileName)))
        {
            Snackbar.Add("Der Pfad muss bis zur Startdatei zeigen (.msi, .exe, .bat oder .cmd).", Severity.Warning);
            return;
        }

        // Stores the trimmed form, so the request and the step 2 summary use the cleaned path.
        _networkPath = path;
        SetInstallerTypeFromFileName(fileName);
        // The file name fills the package name only if it is still empty, so a name the user
        // already entered is kept.
        _name ??= Path.GetFileNameWithoutExtension(fileName);

        // Clears any leftovers from an earlier analysis, so step 2 shows no stale detected values
        // or suggestions for the share.
        _analysis = null; // Keine Analyse bei Netzwerkpfad
        _detectedSummary.Clear();
        _suggestions = [];
        _step = 2;
    }

    // ---------- Analyse-Ergebnis uebernehmen

    private void ApplyAnalysis(AnalysisJs? analysis)
    {
        // Stores the analysis and fills still-empty fields from it, recording each filled value in
        // _detectedSummary. The ??= assignments never overwrite a value that is already set.
        _analysis = analysis;
        _detectedSummary.Clear();
        // Suggestions are taken even from an analysis that reports an error. A null analysis gives
        // an empty list.
        _suggestions = analysis?.SilentArgsSuggestions ?? new List<SuggestionJs>();

        // Without usable data the method stops, and all fields stay as they are for manual input.
        if (analysis is null || analysis.Error is not null) return; // -> manuelle Eingabe

        if (!string.IsNullOrWhiteSpace(analysis.ProductName))
        {
            // The name is filled only if empty, but the summary line is added whenever a product
            // name was found.
            _name ??= analysis.ProductName;
            _detectedSummary.Add($"Name: {analysis.ProductName}");
        }

        if (!string.IsNullOrWhiteSpace(analysis.Manufacturer))
        {
            _vendor ??= analysis.Manufacturer;
            _detectedSummary.Add($"Hersteller: {analysis.Manufacturer}");
        }

        if (!string.IsNullOrWhiteSpace(analysis.ProductVersion))
        {
            _version ??= analysis.ProductVersion;
            _detectedSummary.Add($"Version: {analysis.ProductVersion}");
        }

        if (!string.IsNullOrWhiteSpace(analysis.MsiProductCode))
        {
            _msiProductCode ??= analysis.MsiProductCode;
            _detectedSummary.Add($"ProductCode: {analysis.MsiProductCode}");
        }

        if (!string.IsNullOrWhiteSpace(analysis.MsiUpgradeCode))
        {
            // Stored without a summary line. It only travels into the request for MSI installers.
            _msiUpgradeCode ??= analysis.MsiUpgradeCode;
        }

        // Silent arguments are filled only for non-MSI installers and only while the field is
        // blank, so template arguments from an existing package survive.
        if (!_isMsi && string.IsNullOrWhiteSpace(_installArgs))
        {
            // Only the first suggestion marked as recommended is used, and only if its arguments
            // are non-empty.
            var recommended = _suggestions.FirstOrDefault(s => s.IsRecommended);
            if (recommended is not null && !string.IsNullOrEmpty(recommended.Arguments))
            {
                _installArgs = recommended.Arguments;
                _detectedSummary.Add($"Silent-Parameter: {recommended.Arguments} ({recommended.Label})");
            }
        }
    }

    // ---------- Schritt 2: Paketdaten

    private async Task SaveAsync()
    {
        // Bei Upload muss upload gesetzt sein; bei Netzwerkpfad reicht _networkPath
        if (_upload is null && !IsNetworkShare) return;

        // Set before building the request so the save button is disabled during the await. The
        // finally block always clears it.
        _saving = true;
        try
        {
            // Source fields come from the upload or from the share inputs depending on
            // IsNetworkShare. The MSI-specific fields are null unless the type is MSI, and the MSI
            // version comes from the analysis, not from the editable version field.
            var request = new CreatePackageVersionRequest
            {
                SourceType = _sourceType,
                TempUploadId = _upload?.TempId ?? Guid.Empty,
                OriginalFileName = IsNetworkShare
                    ? Path.GetFileName(_networkPath ?? "")
                    : _upload!.FileName,
                Sha256 = IsNetworkShare
                    ? Trimmed(_networkSha256)
                    : _upload!.Sha256,
                NetworkPath = IsNetworkShare ? _networkPath : null,
                NetworkUser = IsNetworkShare ? Trimmed(_networkUser) : null,
                NetworkPassword = IsNetworkShare ? _networkPassword : null,
                Version = _version ?? "",
                InstallArgs = _installArgs,
                SuccessExitCodes = _successExitCodes,
                TimeoutMinutes = _timeoutMinutes,
                MsiProductCode = _isMsi ? _msiProductCode : null,
                MsiUpgradeCode = _isMsi ? _msiUpgradeCode : null,
                MsiProductVersion = _isMsi ? _analysis?.ProductVersion : null,
                DetectionNameSource = _analysis?.ProductName,
            };

            PackageVersion version;
            // In new-version mode the version is attached to the loaded package. Otherwise the
            // package and its first version are created together with name, vendor and group.
            if (_existingPackage is not null)
            {
                version = await PackageSvc.AddVersionAsync(_existingPackage.Id, request);
            }
            else
            {
                // A null name is passed as an empty string. The null argument fills the parameter
                // between vendor and request.
                version = await PackageSvc.CreatePackageWithVersionAsync(_name ?? "", _vendor, null, request, _groupName);
            }

            // Shown only after the service call returned a version. Navigation back to the list
            // follows, so the wizard state is dropped.
            Snackbar.Add($"Paketversion {version.Version} wurde angelegt und ist zur Verteilung freigegeben.",
                Severity.Success);
            Navigation.NavigateTo("/pakete");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Only argument and invalid-operation errors from the service are shown as messages,
            // and the user stays on step 2 to correct the input.
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            // Runs after success and failure alike, so the save button is usable again if an error
            // kept the user on the page.
            _saving = false;
        }
    }

    /// <summary>
    /// Returns the string unchanged when it is no longer than the limit. For example, "abcdef" with
    /// length 4 becomes "abcd".
    /// </summary>
    private static string Truncate(string value, int length) =>
        value.Length <= length ? value : value[..length];

    /// <summary>
    /// Blank input becomes null and other input is trimmed. For example, "  user  " becomes "user",
    /// and "   " becomes null.
    /// </summary>
    private static string? Trimmed(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // ---------- JsInterop-Hilfsmethoden

    /// <summary>Wird vom JS-Interop für Upload-Progress-Updates aufgerufen</summary>
    [JSInvokable]
    public void OnUploadProgress(int percent)
    {
        // Clamps whatever the script reports. For example, 105 becomes 100 and -3 becomes 0.
        _uploadProgress = Math.Clamp(percent, 0, 100);
        // Called from a JS interop callback, so the re-render is dispatched through InvokeAsync
        // onto the component's renderer context. The returned task is not awaited.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Releasing the reference stops the upload script from calling OnUploadProgress after the
        // component is gone. The null check covers a component disposed before initialization.
        _selfRef?.Dispose();
    }

    // ---------- JS-Rueckgabetypen

    public sealed class SelectedFileInfo
    {
        /// <summary>
        /// Metadata the script reports for the selected file. UploadAsync reads Name for the
        /// extension check.
        /// </summary>
        public long Size { get; set; }
        public string Name { get; set; } = "";
    }

    public sealed class UploadJsResult
    {
        /// <summary>
        /// Server-side id of the stored upload. SaveAsync sends it as TempUploadId to link the new
        /// version to the uploaded file.
        /// </summary>
        public Guid TempId { get; set; }
        public long SizeBytes { get; set; }
        /// <summary>
        /// May be null. ApplyAnalysis then leaves every field for manual input.
        /// </summary>
        public AnalysisJs? Analysis { get; set; }
        public string FileName { get; set; } = "";
        public string Sha256 { get; set; } = "";
    }

    public sealed class AnalysisJs
    {
        public string? ProductName { get; set; }
        public string? Manufacturer { get; set; }
        public string? ProductVersion { get; set; }
        public string? MsiProductCode { get; set; }
        public string? MsiUpgradeCode { get; set; }
        /// <summary>
        /// Decides whether analysis hints appear with neutral or warning severity in step 2.
        /// </summary>
        public bool SilentArgsAreCertain { get; set; }
        /// <summary>
        /// Non-null marks a failed read. ApplyAnalysis stops early, and step 2 shows the message in
        /// a warning alert.
        /// </summary>
        public string? Error { get; set; }
        /// <summary>
        /// Initialized empty so code reading the list never meets null when the payload leaves it
        /// out.
        /// </summary>
        public List<SuggestionJs> SilentArgsSuggestions { get; set; } = new();
        public List<string> Hints { get; set; } = new();
    }

    public sealed class SuggestionJs
    {
        /// <summary>
        /// At most the first recommended entry is used to prefill arguments. It is also highlighted
        /// among the suggestion buttons.
        /// </summary>
        public bool IsRecommended { get; set; }
        public string Arguments { get; set; } = "";
        public string Label { get; set; } = "";
    }
}
