/*
 * Builds the updates page by hand as a render tree. Each table row shows one package summary from
 * UpdateMatrixService: the newest released version, how many PCs have the package, how many of
 * those run an older version, and how the package is detected. LoadDataAsync fills _summaries, and
 * both the header count and the table read from it. After a save or a distribution the page calls
 * LoadDataAsync again, so the rows show the change. Two actions share the _busy flag: the
 * detection-pattern dialog, whose fields OpenPatternDialog fills before SavePatternAsync writes
 * them, and the distribute button, which turns a row's outdated device ids into install jobs
 * through JobService.
 */
using AlleNo.Server.Components.Shared;
using AlleNo.Server.Packaging;
using AlleNo.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace AlleNo.Server.Components.Pages;

/// <summary>
/// Welche PCs nutzen die Neuste Version nicht?
///
/// Gezeigt wird eine Zeile pro Paket statt pro PC und Paket: Verglichen wird
/// die auf den PCs gemeldete Version mit der neuesten freigegebenen
/// Paketversion. Erkannt wird die Software am MSI-Produktcode oder am
/// Erkennungsmuster; ohne beides lässt sich nicht feststellen, ob sie
/// installiert ist.
///
/// Der Button rechts zeigt, was er auslöst: beim ersten PC noch die Endung („auf den
/// veralteten PC verteilen"), bei fünf schon eine Zahl. Verteilt wird über
/// <see cref="JobService.CreateJobsAsync"/>.
/// </summary>
[Authorize]
[Route("/updates")]
public class Updates : LiveComponentBase
{
    /// <summary>
    /// Starts as an empty array rather than null, so TotalOutdated and the Count check in
    /// BuildRenderTree can run before the first load finishes.
    /// </summary>
    private IReadOnlyList<PackageUpdateSummary> _summaries
        = Array.Empty<PackageUpdateSummary>();

    /// <summary>
    /// Set while a save or a distribution is running. The dialog's save button and every row's
    /// distribute button bind their Disabled state to it, so neither can be clicked again during
    /// either action.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Drives the dialog's Visible parameter. VisibleChanged writes it back when the dialog closes
    /// itself, for example through its close button, so this field and the dialog stay in step.
    /// </summary>
    private bool _patternDialogOpen;
    /// <summary>
    /// OpenPatternDialog fills these three fields from the clicked row, and SavePatternAsync reads
    /// them. There is only one dialog instance, so they always describe the package that was opened
    /// most recently.
    /// </summary>
    private Guid _patternPackageId;
    private string _patternPackageName = "";
    private string? _pattern;

    /// <summary>
    /// One options instance is created per component and reused on every render. The dialog gets a
    /// close button and stretches to the medium maximum width.
    /// </summary>
    private readonly DialogOptions _dialogOptions = new()
    {
        CloseButton = true,
        MaxWidth = MaxWidth.Medium,
        FullWidth = true,
    };

    /// <summary>
    /// The dependency injection container sets these services after construction. The null!
    /// initialisers only silence the nullable warning; the values are not meant to be read before
    /// injection.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private JobService JobSvc { get; set; } = null!;
    [Inject] private PackageService PackageSvc { get; set; } = null!;
    [Inject] private UpdateMatrixService Matrix { get; set; } = null!;

    /// <summary>
    /// Neu geladen wird, wenn sich Jobs, Inventar oder Pakete ändern — jede
    /// dieser Änderungen kann verschieben, welche PCs veraltet sind.
    /// </summary>
    protected override bool ShouldReload(UiEvent e) => e.Type is
        UiEventType.JobUpdated or UiEventType.InventoryUpdated or UiEventType.PackageChanged;

    /// <summary>
    /// Replaces the whole summary list in one step. SavePatternAsync and DistributeAsync call it
    /// again after they succeed, so counts and buttons reflect the new state.
    /// </summary>
    protected override async Task LoadDataAsync()
    {
        _summaries = await Matrix.GetSummaryAsync();
    }

    /// <summary>
    /// Adds up the outdated installations across all packages, not distinct PCs. For example,
    /// packages with outdated counts 2 and 3 give 5, even if the same PC appears in both.
    /// </summary>
    private int TotalOutdated => _summaries.Sum(s => s.OutdatedCount);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers in this method and in BuildRow are fixed per source position and are
        // never computed. Blazor's diffing matches elements by these numbers, so reusing a number
        // for a different element at the same level would confuse updates.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(2, "Updates – AlleNo")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "dc-page-head");
        builder.OpenComponent<MudText>(6);
        builder.AddAttribute(7, "Typo", Typo.h5);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(b => b.AddContent(9, "Updates")));
        builder.CloseComponent();
        // The hint is only built after loading, because TotalOutdated would otherwise count the
        // empty initial list and report that everything is up to date.
        if (!IsLoading)
        {
            builder.OpenComponent<MudText>(10);
            builder.AddAttribute(11, "Typo", Typo.body2);
            builder.AddAttribute(12, "Class", "dc-kpi-hint");
            // The text changes with the total. For example, 0 gives the up-to-date text, 1 the
            // singular, and 5 gives "5 veraltete Installationen".
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(b => b.AddContent(14, TotalOutdated switch
            {
                0 => "alles auf dem neuesten Stand",
                1 => "1 veraltete Installation",
                _ => $"{TotalOutdated} veraltete Installationen",
            })));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // Exactly one of three bodies is shown: a progress bar while loading, an empty-state panel
        // with a link to create a package when there are no summaries, or the table.
        if (IsLoading)
        {
            builder.OpenComponent<MudProgressLinear>(15);
            builder.AddAttribute(16, "Indeterminate", true);
            builder.AddAttribute(17, "Color", Color.Primary);
            builder.CloseComponent();
        }
        else if (_summaries.Count == 0)
        {
            builder.OpenComponent<MudPaper>(18);
            builder.AddAttribute(19, "Elevation", 2);
            builder.AddAttribute(20, "Class", "pa-6 mt-2");
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudText>(22);
                b.AddAttribute(23, "Typo", Typo.body1);
                b.AddAttribute(24, "ChildContent", (RenderFragment)(b2 => b2.AddMarkupContent(25,
                    "Es sind noch keine Pakete angelegt. Sobald ein Paket existiert, steht hier, " +
                    "auf welchen PCs es installiert und wo es veraltet ist.")));
                b.CloseComponent();

                b.OpenComponent<MudButton>(27);
                b.AddAttribute(28, "Variant", Variant.Filled);
                b.AddAttribute(29, "Color", Color.Primary);
                b.AddAttribute(30, "Class", "mt-3");
                // The icon is passed as raw SVG path markup, as MudBlazor icon parameters expect.
                b.AddAttribute(31, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>");
                b.AddAttribute(32, "Href", "/pakete/neu");
                b.AddAttribute(33, "ChildContent", (RenderFragment)(b2 => b2.AddMarkupContent(34, "Neues Paket anlegen")));
                b.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudPaper>(35);
            builder.AddAttribute(36, "Elevation", 2);
            builder.AddAttribute(37, "Class", "pa-4 mt-2");
            builder.AddAttribute(38, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudText>(39);
                b.AddAttribute(40, "Typo", Typo.body2);
                b.AddAttribute(41, "Class", "mb-3");
                b.AddAttribute(42, "ChildContent", (RenderFragment)(b2 =>
                {
                    b2.AddMarkupContent(43, "Verglichen wird die auf den PCs gemeldete Version mit der neuesten ");
                    b2.AddMarkupContent(44, "<b>freigegebenen</b> Paketversion. Erkannt wird eine Software am MSI-Produktcode " +
                        "oder am Erkennungsmuster des Pakets.");
                }));
                b.CloseComponent();

                // The table gets the summary list directly. Row markup comes from BuildRow, and
                // the header columns must stay in the same order as the cells BuildRow emits.
                b.OpenComponent<MudTable<PackageUpdateSummary>>(46);
                b.AddAttribute(47, "Items", _summaries);
                b.AddAttribute(48, "Dense", true);
                b.AddAttribute(49, "Hover", true);
                b.AddAttribute(50, "Elevation", 0);
                b.AddAttribute(51, "Class", "dc-compact-table");
                b.AddAttribute(52, "HeaderContent", (RenderFragment)(head =>
                {
                    head.OpenComponent<MudTh>(53);
                    head.AddAttribute(54, "ChildContent", (RenderFragment)(h => h.AddContent(55, "Paket")));
                    head.CloseComponent();
                    head.OpenComponent<MudTh>(57);
                    head.AddAttribute(58, "ChildContent", (RenderFragment)(h => h.AddContent(59, "Neueste Version")));
                    head.CloseComponent();
                    head.OpenComponent<MudTh>(61);
                    head.AddAttribute(62, "ChildContent", (RenderFragment)(h => h.AddContent(63, "Installiert auf")));
                    head.CloseComponent();
                    head.OpenComponent<MudTh>(65);
                    head.AddAttribute(66, "ChildContent", (RenderFragment)(h => h.AddContent(67, "Veraltet")));
                    head.CloseComponent();
                    head.OpenComponent<MudTh>(69);
                    head.AddAttribute(70, "ChildContent", (RenderFragment)(h => h.AddContent(71, "Erkennung")));
                    head.CloseComponent();
                    // This header cell is empty on purpose. It sits above the right-aligned
                    // distribute column, which has no DataLabel.
                    head.OpenComponent<MudTh>(73);
                    head.CloseComponent();
                }));
                // RowTemplate is a RenderFragment of the row item. For each summary, MudTable gets
                // a fragment that calls BuildRow with that summary as context.
                b.AddAttribute(74, "RowTemplate", (RenderFragment<PackageUpdateSummary>)(context => row => BuildRow(row, context)));
                b.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // The dialog stays in the render tree at all times and only its visibility changes. Title,
        // text field and buttons read the shared _pattern fields on every render.
        builder.OpenComponent<MudDialog>(190);
        builder.AddAttribute(191, "Options", _dialogOptions);
        builder.AddAttribute(192, "Visible", _patternDialogOpen);
        builder.AddAttribute(193, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, (Action<bool>)(value => _patternDialogOpen = value)));
        builder.AddAttribute(194, "TitleContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudText>(195);
            b.AddAttribute(196, "Typo", Typo.h6);
            b.AddAttribute(197, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.AddMarkupContent(198, "Erkennungsmuster – ");
                // Uses AddContent rather than markup, so the package name is shown as encoded
                // text.
                b2.AddContent(199, _patternPackageName);
            }));
            b.CloseComponent();
        }));
        builder.AddAttribute(200, "DialogContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudTextField<string>>(201);
            b.AddAttribute(202, "Label", "Anzeigename in der installierten Software");
            b.AddAttribute(203, "AutoFocus", true);
            b.AddAttribute(204, "Variant", Variant.Outlined);
            b.AddAttribute(205, "Class", "mb-2");
            b.AddAttribute(206, "MaxLength", 200);
            b.AddAttribute(207, "Placeholder", "z. B. 7-Zip");
            // Value and ValueChanged form a two-way binding: each edit writes straight into
            // _pattern, and SavePatternAsync sends that value.
            b.AddAttribute(208, "Value", _pattern);
            b.AddAttribute(209, "ValueChanged",
                EventCallback.Factory.Create<string>(this, (Action<string>)(value => _pattern = value)));
            b.CloseComponent();

            b.OpenComponent<MudText>(211);
            b.AddAttribute(212, "Typo", Typo.body2);
            b.AddAttribute(213, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.AddMarkupContent(214, "Ohne Platzhalter gilt „enthält\": ");
                b2.AddMarkupContent(215, "<b>7-Zip</b> trifft auch ");
                b2.AddMarkupContent(216, "<i>7-Zip 24.08 (x64)</i>. Mit ");
                b2.AddMarkupContent(217, "<b>*</b> oder ");
                b2.AddMarkupContent(218, "<b>?</b> muss das Muster auf den ganzen Namen passen (");
                b2.AddMarkupContent(219, "<b>Mozilla Firefox*</b>). Groß-/Kleinschreibung spielt keine Rolle. " +
                    "Leer lassen: Dann wird nur noch über den MSI-Produktcode erkannt — der ändert " +
                    "sich bei fast jeder neuen Herstellerversion und findet dadurch nur genau " +
                    "die Version, die im Paket steckt.");
            }));
            b.CloseComponent();
        }));
        builder.AddAttribute(220, "DialogActions", (RenderFragment)(b =>
        {
            b.OpenComponent<MudButton>(221);
            // Cancel only closes the dialog and leaves _pattern as edited. This is harmless,
            // because OpenPatternDialog reloads it from the row the next time the dialog opens.
            b.AddAttribute(222, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => _patternDialogOpen = false));
            b.AddAttribute(223, "ChildContent", (RenderFragment)(b2 => b2.AddContent(224, "Abbrechen")));
            b.CloseComponent();

            b.OpenComponent<MudButton>(226);
            b.AddAttribute(227, "Variant", Variant.Filled);
            b.AddAttribute(228, "Color", Color.Primary);
            // Bound to _busy, so a second click cannot start another save while one is running.
            b.AddAttribute(229, "Disabled", _busy);
            b.AddAttribute(230, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePatternAsync));
            b.AddAttribute(231, "ChildContent", (RenderFragment)(b2 => b2.AddMarkupContent(232, "Speichern")));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits the six cells of one table row for a single summary. Each cell builds its content in
    /// its own lambda, and those lambdas capture context.
    /// </summary>
    private void BuildRow(RenderTreeBuilder row, PackageUpdateSummary context)
    {
        row.OpenComponent<MudTd>(75);
        row.AddAttribute(76, "DataLabel", "Paket");
        row.AddAttribute(77, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(78, "b");
            cell.AddContent(79, context.PackageName);
            cell.CloseElement();
            // The vendor caption is skipped when the vendor is null, empty or whitespace, so no
            // empty line appears under the package name.
            if (!string.IsNullOrWhiteSpace(context.Vendor))
            {
                cell.OpenComponent<MudText>(80);
                cell.AddAttribute(81, "Typo", Typo.caption);
                cell.AddAttribute(82, "ChildContent", (RenderFragment)(t => t.AddContent(83, context.Vendor)));
                cell.CloseComponent();
            }
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(85);
        row.AddAttribute(86, "DataLabel", "Neueste Version");
        row.AddAttribute(87, "ChildContent", (RenderFragment)(cell =>
        {
            // With no released version the cell shows a warning text inside a tooltip. The return
            // stops the null version from also being added as content.
            if (context.NewestVersion == null)
            {
                cell.OpenComponent<MudTooltip>(88);
                cell.AddAttribute(89, "Text", "Es ist keine Version zur Verteilung freigegeben — ohne sie lässt sich nichts vergleichen und nichts verteilen.");
                cell.AddAttribute(90, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<MudText>(91);
                    tip.AddAttribute(92, "Typo", Typo.body2);
                    tip.AddAttribute(93, "Color", Color.Warning);
                    tip.AddAttribute(94, "ChildContent", (RenderFragment)(t => t.AddContent(95, "keine freigegeben")));
                    tip.CloseComponent();
                }));
                cell.CloseComponent();
                return;
            }
            cell.AddContent(96, context.NewestVersion);
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(98);
        row.AddAttribute(99, "DataLabel", "Installiert auf");
        row.AddAttribute(100, "ChildContent", (RenderFragment)(cell =>
        {
            // The count and the literal " PC(s)" are emitted separately. The unknown-version note
            // follows only when at least one PC reported no readable version.
            cell.AddContent(101, context.InstalledCount);
            cell.AddMarkupContent(102, " PC(s)\n");
            if (context.UnknownVersionCount > 0)
            {
                cell.OpenComponent<MudTooltip>(103);
                cell.AddAttribute(104, "Text", "Auf diesen PCs ist die Software gefunden worden, aber ohne lesbare Versionsangabe — ein Vergleich wäre geraten.");
                cell.AddAttribute(105, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<MudText>(106);
                    tip.AddAttribute(107, "Typo", Typo.caption);
                    tip.AddAttribute(108, "ChildContent", (RenderFragment)(t =>
                    {
                        t.AddMarkupContent(109, " davon ");
                        t.AddContent(110, context.UnknownVersionCount);
                        t.AddMarkupContent(111, " ohne Versionsangabe ");
                    }));
                    tip.CloseComponent();
                }));
                cell.CloseComponent();
            }
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(113);
        row.AddAttribute(114, "DataLabel", "Veraltet");
        row.AddAttribute(115, "ChildContent", (RenderFragment)(cell =>
        {
            // A positive outdated count becomes a warning chip. Otherwise the return is skipped
            // and a dash is shown, which also covers zero.
            if (context.OutdatedCount > 0)
            {
                cell.OpenComponent<MudChip<string>>(116);
                cell.AddAttribute(117, "Size", Size.Small);
                cell.AddAttribute(118, "Color", Color.Warning);
                cell.AddAttribute(119, "ChildContent", (RenderFragment)(t => t.AddContent(120, context.OutdatedCount)));
                cell.CloseComponent();
                return;
            }
            cell.OpenComponent<MudText>(121);
            cell.AddAttribute(122, "Typo", Typo.body2);
            cell.AddAttribute(123, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(124, "—")));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(126);
        row.AddAttribute(127, "DataLabel", "Erkennung");
        row.AddAttribute(128, "ChildContent", (RenderFragment)(cell =>
        {
            // The error chip has no return after it, so the pattern button is rendered in both
            // cases. This lets the user set a pattern straight from a row that cannot be detected
            // yet.
            if (!context.CanDetect)
            {
                cell.OpenComponent<MudTooltip>(129);
                cell.AddAttribute(130, "Text", "Ohne Erkennungsmuster und ohne MSI-Produktcode lässt sich nicht feststellen, ob die Software installiert ist. Bitte ein Muster setzen.");
                cell.AddAttribute(131, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<MudChip<string>>(132);
                    tip.AddAttribute(133, "Size", Size.Small);
                    tip.AddAttribute(134, "Color", Color.Error);
                    tip.AddAttribute(135, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(136, "nicht möglich")));
                    tip.CloseComponent();
                }));
                cell.CloseComponent();
            }
            cell.OpenComponent<MudButton>(137);
            cell.AddAttribute(138, "Size", Size.Small);
            cell.AddAttribute(139, "Variant", Variant.Text);
            cell.AddAttribute(140, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17v2h6v-2H3zM3 5v2h10V5H3zm10 16v-2h8v-2h-8v-2h-2v6h2zM7 9v2H3v2h4v2h2V9H7zm14 4v-2H11v2h10zm-6-4h2V7h4V5h-4V3h-2v6z\"/>");
            cell.AddAttribute(141, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPatternDialog(context)));
            cell.AddAttribute(142, "ChildContent", (RenderFragment)(t => t.AddContent(143,
                string.IsNullOrWhiteSpace(context.DetectionNamePattern) ? "Muster setzen …" : context.DetectionNamePattern)));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(145);
        row.AddAttribute(146, "Style", "text-align:right; white-space:nowrap;");
        row.AddAttribute(147, "ChildContent", (RenderFragment)(cell =>
        {
            // The cell stays empty unless something is outdated and a released version id exists.
            // Both are needed to create install jobs.
            if (context.OutdatedCount <= 0 || !context.NewestVersionId.HasValue) return;

            cell.OpenElement(148, "span");
            cell.AddAttribute(149, "style", "display:inline-flex; align-items:center; gap:4px;");

            cell.OpenComponent<MudTooltip>(150);
            cell.AddAttribute(151, "Placement", Placement.End);
            cell.AddAttribute(152, "ChildContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<MudIcon>(153);
                tip.AddAttribute(154, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 7h2v2h-2zm0 4h2v6h-2zm1-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z\"/>");
                tip.AddAttribute(155, "Size", Size.Small);
                tip.AddAttribute(156, "Style", "opacity:.7; cursor:help;");
                tip.CloseComponent();
            }));
            cell.AddAttribute(157, "TooltipContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<MudPaper>(158);
                tip.AddAttribute(159, "Elevation", 8);
                tip.AddAttribute(160, "Class", "pa-3");
                tip.AddAttribute(161, "Style", "width:320px; max-width:calc(100vw - 40px); text-align:left; background:var(--mud-palette-surface); color:var(--mud-palette-text-primary);");
                tip.AddAttribute(162, "ChildContent", (RenderFragment)(paper =>
                {
                    paper.OpenComponent<MudText>(163);
                    paper.AddAttribute(164, "Typo", Typo.subtitle2);
                    paper.AddAttribute(165, "GutterBottom", true);
                    paper.AddAttribute(166, "Style", "color:var(--mud-palette-text-primary);");
                    paper.AddAttribute(167, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(168, "Wird auf diese PCs installiert:")));
                    paper.CloseComponent();

                    // One line per outdated device, showing its installed version and the newest
                    // version. A device with no reported version shows "?", for example "PC-07  ?
                    // → 2.1".
                    foreach (var device in context.OutdatedDevices)
                    {
                        paper.OpenElement(169, "div");
                        paper.AddAttribute(170, "style", "display:flex; justify-content:space-between; align-items:baseline; " +
                            "gap:16px; padding:3px 0; border-top:1px solid var(--mud-palette-divider);");
                        paper.OpenElement(171, "span");
                        paper.AddAttribute(172, "style", "font-weight:500; overflow:hidden; text-overflow:ellipsis; white-space:nowrap;");
                        paper.AddContent(173, device.Name);
                        paper.CloseElement();
                        paper.OpenElement(175, "span");
                        paper.AddAttribute(176, "style", "opacity:.7; font-size:.78rem; white-space:nowrap;");
                        paper.AddContent(177, device.InstalledVersion ?? "?");
                        paper.AddMarkupContent(178, " → ");
                        paper.AddContent(179, context.NewestVersion);
                        paper.CloseElement();
                        paper.CloseElement();
                    }
                }));
                tip.CloseComponent();
            }));
            cell.CloseComponent();

            cell.OpenComponent<MudButton>(181);
            cell.AddAttribute(182, "Variant", Variant.Filled);
            cell.AddAttribute(183, "Color", Color.Primary);
            cell.AddAttribute(184, "Size", Size.Small);
            cell.AddAttribute(185, "Disabled", _busy);
            cell.AddAttribute(186, "StartIcon", "<path d=\"M0 .5h24v24H0z\" fill=\"none\"/><path d=\"M12 16.5l4-4h-3v-9h-2v9H8l4 4zm9-13h-6v1.99h6v14.03H3V5.49h6V3.5H3c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h18c1.1 0 2-.9 2-2v-14c0-1.1-.9-2-2-2z\"/>");
            cell.AddAttribute(187, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => DistributeAsync(context)));
            // Singular wording for exactly one outdated PC; otherwise the count goes into the
            // label, for example "Auf alle 5 veralteten PCs verteilen".
            cell.AddAttribute(188, "ChildContent", (RenderFragment)(t => t.AddContent(189,
                context.OutdatedCount == 1 ? "Auf den veralteten PC verteilen" : $"Auf alle {context.OutdatedCount} veralteten PCs verteilen")));
            cell.CloseComponent();

            cell.CloseElement();
        }));
        row.CloseComponent();
    }

    /// <summary>Öffnet die Erkennung eines Pakets zum Bearbeiten.</summary>
    private void OpenPatternDialog(PackageUpdateSummary summary)
    {
        // Copies the row's id, name and pattern into the shared dialog fields before making the
        // dialog visible, so the dialog opens with this package's current pattern and not with a
        // previous edit.
        _patternPackageId = summary.PackageId;
        _patternPackageName = summary.PackageName;
        _pattern = summary.DetectionNamePattern;
        _patternDialogOpen = true;
    }

    /// <summary>Speichert das Erkennungsmuster des Pakets.</summary>
    private Task SavePatternAsync() => RunExclusiveAsync(async () =>
    {
        _busy = true;
        try
        {
            // The dialog is closed and the data reloaded only after the save call returns. If it
            // throws, the dialog stays open with the user's input.
            await PackageSvc.SetDetectionPatternAsync(_patternPackageId, _pattern);
            _patternDialogOpen = false;
            Snackbar.Add("Erkennungsmuster gespeichert.", Severity.Success);
            await LoadDataAsync();
        }
        catch (ArgumentException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally { _busy = false; }
    });

    /// <summary>Legt zum Paket Jobs für alle veralteten PCs an.</summary>
    private Task DistributeAsync(PackageUpdateSummary summary) => RunExclusiveAsync(async () =>
    {
        // Stops without doing anything when no released version id exists or the summary lists no
        // outdated device ids. The pattern match also unwraps the nullable id into versionId for
        // the call below.
        if (summary.NewestVersionId is not Guid versionId || summary.OutdatedDeviceIds.Count == 0) return;

        _busy = true;
        try
        {
            // Requests one install job of the newest released version for each outdated device id
            // in this summary.
            var result = await JobSvc.CreateJobsAsync(summary.OutdatedDeviceIds, versionId, AlleNo.Shared.Enums.JobAction.Install);
            // The snackbar text comes from UiHelpers.JobCreateSummary, labelled with package name
            // and version. It is green only when at least one job was created; when none were
            // created, it is shown as info.
            Snackbar.Add(UiHelpers.JobCreateSummary(result, summary.PackageName + " " + summary.NewestVersion),
                result.Created > 0 ? Severity.Success : Severity.Info);
            // Reloading afterwards lets the matrix reflect the new jobs, and the row's outdated
            // count and button update with it.
            await LoadDataAsync();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally { _busy = false; }
    });
}
