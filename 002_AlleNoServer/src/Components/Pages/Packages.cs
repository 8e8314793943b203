/*
 * Renders the package administration page as a Blazor component whose render tree is built by hand
 * with MudBlazor components. It shows packages grouped in a table, and each row can expand to show
 * its versions. Four dialogs cover delete, distribute, edit and uninstall, and a separate import
 * dialog brings in exchange files. Each dialog is driven by an open flag plus fields holding its
 * subject and selection. Row buttons fill those fields, in some cases after loading per-device
 * install states, and then set the flag. The confirm handlers call the package or job services
 * inside RunExclusiveAsync, report the outcome in a snackbar, and refresh the lists through
 * LoadDataAsync.
 */
#nullable enable
using System.Linq;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using MudBlazor;

namespace AlleNo.Server.Components.Pages;

/// <summary>
/// The Authorize attribute carries no policy, so the app's default authorization policy applies to
/// the /pakete route.
/// </summary>
[Microsoft.AspNetCore.Authorization.Authorize]
[Route("/pakete")]
public class Packages : LiveComponentBase
{
    /// <summary>
    /// The injected services are set by the framework before the component's lifecycle runs; the
    /// null-forgiving initialisers only silence nullable warnings.
    /// </summary>
    [Inject]
    private MudBlazor.ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private Microsoft.AspNetCore.Components.NavigationManager Navigation { get; set; } = null!;
    [Inject]
    private AlleNo.Server.Services.UpdateMatrixService Matrix { get; set; } = null!;

    [Inject]
    private AlleNo.Server.Services.JobService JobSvc { get; set; } = null!;

    [Inject]
    private AlleNo.Server.Services.DeviceService DeviceSvc { get; set; } = null!;

    [Inject]
    private AlleNo.Server.Packaging.PackageService PackageSvc { get; set; } = null!;

    /// <summary>
    /// One options instance is shared by all four inline dialogs, so they all get the same close
    /// button, small maximum width and full-width layout.
    /// </summary>
    private readonly MudBlazor.DialogOptions _dialogOptions = new()
    {
        CloseButton = true,
        MaxWidth = MudBlazor.MaxWidth.Small,
        FullWidth = true
    };

    /// <summary>
    /// Filled by the component reference capture in BuildRenderTree, so it stays null until the
    /// first render has completed.
    /// </summary>
    private AlleNo.Server.Components.Shared.ImportExchangeDialog? _importDialog;

    /// <summary>
    /// Packages as returned by the package service; each package's Versions list is read in service
    /// order, and the first entry is treated as the newest.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<AlleNo.Server.Data.Entities.Package> _packages = [];
    /// <summary>
    /// Every device known to the device service; the dialogs filter it through SelectableDevices
    /// instead of using it directly.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<AlleNo.Server.Services.DeviceListItem> _devices = [];
    /// <summary>
    /// Device ids ticked in the distribute dialog; as a set, a repeated tick or quick-select cannot
    /// add the same device twice.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<System.Guid> _selectedDeviceIds = [];
    /// <summary>
    /// Install state per device id for the package whose dialog was opened last; it stays empty
    /// when the package has no way to be detected.
    /// </summary>
    private System.Collections.Generic.IReadOnlyDictionary<System.Guid, AlleNo.Server.Services.PackageStateOnDevice> _statesByDevice = new System.Collections.Generic.Dictionary<System.Guid, AlleNo.Server.Services.PackageStateOnDevice>();
    /// <summary>
    /// Device ids ticked in the uninstall dialog; this set is kept apart from the distribute
    /// selection so the two dialogs never share ticks.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<System.Guid> _uninstallDeviceIds = [];
    /// <summary>
    /// Read through lambdas by the dialog confirm buttons, which disables them while a save, delete
    /// or job creation is running.
    /// </summary>
    private bool _busy;
    private bool _distributeDialogOpen;
    /// <summary>
    /// The package the distribute dialog was opened for; DistributableVersions and the dialog title
    /// both read it.
    /// </summary>
    private AlleNo.Server.Data.Entities.Package? _distributePackage;
    /// <summary>
    /// Null means no version is chosen, which keeps the distribute confirm button disabled.
    /// </summary>
    private System.Guid? _distributeVersionId;
    /// <summary>
    /// True when the opened package has a detection pattern or any version with an MSI product
    /// code; it gates the state chips and the missing/outdated quick-selects.
    /// </summary>
    private bool _packageCanDetect;
    private bool _uninstallDialogOpen;
    private AlleNo.Server.Data.Entities.Package? _uninstallPackage;
    private bool _packageEditOpen;
    /// <summary>
    /// Id of the package being edited, passed to UpdatePackageAsync when saving.
    /// </summary>
    private System.Guid _editPackageId;
    private string _editName = "";
    private string? _editVendor;
    private string? _editDescription;
    private string? _editPattern;
    private string? _editGroupName;
    /// <summary>
    /// Group names loaded with the packages and filtered by SearchGroups for the autocomplete.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<string> _groupSuggestions = [];
    /// <summary>
    /// Packages with a blank group name fall into a shared "Ohne Gruppe" bucket; every group starts
    /// collapsed and can be expanded.
    /// </summary>
    private readonly MudBlazor.TableGroupDefinition<AlleNo.Server.Data.Entities.Package> _packageGroups = new()
    {
        Selector = p => string.IsNullOrWhiteSpace(p.GroupName) ? "Ohne Gruppe" : p.GroupName,
        Indentation = false,
        Expandable = true,
        IsInitiallyExpanded = false
    };
    /// <summary>
    /// Guid.Empty marks a package without versions; it hides the version block in the editor and
    /// makes SavePackageAsync skip the version update.
    /// </summary>
    private System.Guid _editVersionId;
    private bool _editVersionIsMsi;
    private bool _editVersionIsShare;
    private string _editVersionFileName = "";
    private string? _editInstallArgs;
    private string? _editUninstallCommand;
    /// <summary>
    /// These defaults only apply until LoadVersionIntoEditor copies the values of a real version
    /// over them.
    /// </summary>
    private string? _editExitCodes = "0,3010,1641";
    private int _editTimeoutMinutes = 60;
    private string? _editNotes;
    /// <summary>
    /// A copy of the edited package's versions; OnEditVersionChanged looks up the chosen id here.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<AlleNo.Server.Data.Entities.PackageVersion> _editVersions = [];
    /// <summary>
    /// At most one package shows its version rows at a time; null means all rows are collapsed.
    /// </summary>
    private System.Guid? _expandedPackageId;
    private bool _deleteDialogOpen;
    /// <summary>
    /// With _deleteVersion null the delete dialog works on the whole package; otherwise it works on
    /// that single version of _deletePackage.
    /// </summary>
    private AlleNo.Server.Data.Entities.Package? _deletePackage;
    private AlleNo.Server.Data.Entities.PackageVersion? _deleteVersion;

    /// <summary>
    /// The four dialogs and the import dialog are always emitted, whatever the loading state; their
    /// Visible parameters come from the open flags, so hiding a dialog never removes it from the
    /// tree.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", TextContent("Pakete – AlleNo"));
        builder.CloseComponent();

        // The page head is drawn in every state; its counter only appears once loading is done and
        // at least one package exists.
        RenderPageHead(builder);

        // IsLoading comes from the base class; while it is true an indeterminate progress bar
        // replaces both the table and the empty hint.
        if (IsLoading)
        {
            builder.OpenComponent<MudProgressLinear>(2);
            builder.AddComponentParameter(3, "Indeterminate", true);
            builder.AddComponentParameter(4, "Color", Color.Primary);
            builder.CloseComponent();
        }
        else if (!_packages.Any())
        {
            // With no packages the table is replaced by a hint that links to the create page.
            RenderEmptyHint(builder);
        }
        else
        {
            RenderPackageTable(builder);
        }

        // Each dialog gets its own top-level sequence number (10 to 13), and AddDialog opens a
        // region under it, so the inner numbering can start at 0 in every dialog.
        AddDialog(builder, 10, _deleteDialogOpen, value => _deleteDialogOpen = value,
            DialogTitle(_deleteVersion is null ? "Paket löschen" : "Version löschen"),
            RenderDeleteContent,
            DialogActions(() => _deleteDialogOpen = false, Color.Error, () => _busy, null, DeleteAsync,
                () => "Endgültig löschen"));

        // The confirm label counts the selected devices; for example, 1 gives "Auf 1 PC verteilen"
        // and 3 gives "Auf 3 PCs verteilen".
        AddDialog(builder, 11, _distributeDialogOpen, value => _distributeDialogOpen = value,
            DialogTitle("Verteilen – " + _distributePackage?.Name),
            RenderDistributeContent,
            DialogActions(() => _distributeDialogOpen = false, Color.Primary,
                () => _distributeVersionId is null || _selectedDeviceIds.Count == 0 || _busy, null, DistributeAsync,
                () => $"Auf {_selectedDeviceIds.Count} PC{(_selectedDeviceIds.Count == 1 ? "" : "s")} verteilen"));

        // Only _busy disables saving here, so an empty name still reaches the service, which may
        // reject it with an ArgumentException that SavePackageAsync shows.
        AddDialog(builder, 12, _packageEditOpen, value => _packageEditOpen = value,
            DialogTitle("Paket bearbeiten – " + _editName),
            RenderEditContent,
            DialogActions(() => _packageEditOpen = false, Color.Primary, () => _busy, Icons.Material.Filled.Save,
                SavePackageAsync, () => "Speichern"));

        // Confirmation stays disabled until at least one detected device is ticked; the label
        // pluralises the same way as the distribute dialog.
        AddDialog(builder, 13, _uninstallDialogOpen, value => _uninstallDialogOpen = value,
            DialogTitle("Deinstallieren – " + _uninstallPackage?.Name),
            RenderUninstallContent,
            DialogActions(() => _uninstallDialogOpen = false, Color.Warning,
                () => _uninstallDeviceIds.Count == 0 || _busy, Icons.Material.Filled.DeleteSweep, UninstallAsync,
                () => $"Auf {_uninstallDeviceIds.Count} PC{(_uninstallDeviceIds.Count == 1 ? "" : "s")} deinstallieren"));

        // After a successful import the dialog calls OnImportedAsync, which reloads the page data
        // through the base class.
        builder.OpenComponent<AlleNo.Server.Components.Shared.ImportExchangeDialog>(14);
        builder.AddComponentParameter(15, "Title", "Paket");
        builder.AddComponentParameter(16, "OnImported", EventCallback.Factory.Create(this, OnImportedAsync));
        // Stores the rendered instance so OpenImportDialog can call Open on it later.
        builder.AddComponentReferenceCapture(17,
            component => _importDialog = (AlleNo.Server.Components.Shared.ImportExchangeDialog)component);
        builder.CloseComponent();
    }

    /// <summary>
    /// Wrapping the head in a region lets its sequence numbers restart at 0 without clashing with
    /// the caller's numbering.
    /// </summary>
    private void RenderPageHead(RenderTreeBuilder builder)
    {
        builder.OpenRegion(20);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dc-page-head");

        builder.OpenComponent<MudText>(2);
        builder.AddComponentParameter(3, "Typo", Typo.h5);
        builder.AddAttribute(4, "ChildContent", TextContent("Pakete"));
        builder.CloseComponent();

        // Same condition as the table branch: the KPI line is shown only when the table itself is
        // shown.
        if (!IsLoading && _packages.Any())
        {
            builder.OpenComponent<MudText>(5);
            builder.AddComponentParameter(6, "Typo", Typo.body2);
            builder.AddComponentParameter(7, "Class", "dc-kpi-hint");
            // Versions are summed over all packages; for example, two packages with 3 and 1
            // versions give "2 Paket(e), 4 Version(en)".
            builder.AddAttribute(8, "ChildContent",
                TextContent($"{_packages.Count} Paket(e), {_packages.Sum(p => p.Versions.Count)} Version(en)"));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudSpacer>(9);
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(10);
        builder.AddComponentParameter(11, "Variant", Variant.Outlined);
        builder.AddComponentParameter(12, "Color", Color.Primary);
        builder.AddComponentParameter(13, "StartIcon", Icons.Material.Filled.Download);
        builder.AddComponentParameter(14, "OnClick", Click(OpenImportDialog));
        builder.AddComponentParameter(15, "Class", "mr-2");
        builder.AddAttribute(16, "ChildContent", TextContent("Importieren"));
        builder.CloseComponent();

        // The plain space between the two buttons is emitted as markup so it stays a literal text
        // node.
        builder.AddMarkupContent(17, " ");

        builder.OpenComponent<MudButton>(18);
        builder.AddComponentParameter(19, "Variant", Variant.Filled);
        builder.AddComponentParameter(20, "Color", Color.Primary);
        builder.AddComponentParameter(21, "StartIcon", Icons.Material.Filled.Add);
        // The new-package button navigates with Href rather than a click handler.
        builder.AddComponentParameter(22, "Href", "/pakete/neu");
        builder.AddAttribute(23, "ChildContent", TextContent("Neues Paket"));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Static because it reads no component state and always shows the same text and button.
    /// </summary>
    private static void RenderEmptyHint(RenderTreeBuilder builder)
    {
        builder.OpenRegion(30);
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddComponentParameter(2, "Class", "pa-6 mt-2");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(4);
            paper.AddComponentParameter(5, "Typo", Typo.body1);
            paper.AddComponentParameter(6, "GutterBottom", true);
            paper.AddAttribute(7, "ChildContent", TextContent(
                "Noch keine Pakete vorhanden. Legen Sie hier das erste Softwarepaket an: " +
                "MSI- oder EXE-Installer hochladen, Silent-Parameter festlegen, verteilen."));
            paper.CloseComponent();

            paper.OpenComponent<MudButton>(8);
            paper.AddComponentParameter(9, "Variant", Variant.Filled);
            paper.AddComponentParameter(10, "Color", Color.Primary);
            paper.AddComponentParameter(11, "Class", "mt-3");
            paper.AddComponentParameter(12, "StartIcon", Icons.Material.Filled.Add);
            paper.AddComponentParameter(13, "Href", "/pakete/neu");
            paper.AddAttribute(14, "ChildContent", TextContent("Neues Paket anlegen"));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The table receives the grouping definition plus templates for headers, group headers, rows
    /// and child rows; all of them are closures over this component, so they read its current
    /// fields each time they run.
    /// </summary>
    private void RenderPackageTable(RenderTreeBuilder builder)
    {
        builder.OpenRegion(40);
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddComponentParameter(2, "Class", "pa-4 mt-2");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudTable<Package>>(4);
            paper.AddComponentParameter(5, "Items", _packages);
            paper.AddComponentParameter(6, "Dense", true);
            paper.AddComponentParameter(7, "Hover", true);
            paper.AddComponentParameter(8, "Elevation", 0);
            paper.AddComponentParameter(9, "Class", "dc-grouped-table");
            // The same TableGroupDefinition instance is passed on every render, so the grouping
            // selector and the collapsed default stay stable.
            paper.AddComponentParameter(10, "GroupBy", _packageGroups);
            paper.AddAttribute(11, "HeaderContent", (RenderFragment)RenderTableHeader);
            // MudTable hands over each group as TableGroupData with object keys; the key is the
            // string returned by the _packageGroups selector.
            paper.AddAttribute(12, "GroupHeaderTemplate",
                (RenderFragment<TableGroupData<object, Package>>)(group => header => RenderGroupHeader(header, group)));
            paper.AddAttribute(13, "RowTemplate",
                (RenderFragment<Package>)(package => row => RenderPackageRow(row, package)));
            // Child row content is requested for every package, but RenderVersionRows emits
            // nothing unless that package is the expanded one.
            paper.AddAttribute(14, "ChildRowContent",
                (RenderFragment<Package>)(package => row => RenderVersionRows(row, package)));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// There are five header cells: four titled ones and an empty one above the action buttons,
    /// which is why the group header and version rows span 5 columns.
    /// </summary>
    private static void RenderTableHeader(RenderTreeBuilder builder)
    {
        // Each title uses two sequence numbers from the loop counter: "Name" gets 0 and 1,
        // "Hersteller" 2 and 3, "Versionen" 4 and 5, "Neueste Version" 6 and 7. The empty cell
        // then uses the fixed number 100.
        var sequence = 0;
        foreach (var title in new[] { "Name", "Hersteller", "Versionen", "Neueste Version" })
        {
            builder.OpenComponent<MudTh>(sequence++);
            builder.AddAttribute(sequence++, "ChildContent", TextContent(title));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudTh>(100);
        builder.CloseComponent();
    }

    private static void RenderGroupHeader(RenderTreeBuilder builder, TableGroupData<object, Package> group)
    {
        builder.OpenComponent<MudTh>(0);
        builder.AddComponentParameter(1, "Class", "mud-table-cell-custom-group");
        // Spans all five table columns so the group header fills the whole row.
        builder.AddComponentParameter(2, "colspan", "5");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudIcon>(4);
            cell.AddComponentParameter(5, "Icon", Icons.Material.Filled.Folder);
            cell.AddComponentParameter(6, "Size", Size.Small);
            cell.AddComponentParameter(7, "Style", "vertical-align:text-bottom; margin-right:6px; opacity:.7;");
            cell.CloseComponent();
            cell.AddMarkupContent(8, " ");
            cell.OpenElement(9, "b");
            // The key is the group label from _packageGroups, either the package's group name or
            // "Ohne Gruppe".
            cell.AddContent(10, group.Key);
            cell.CloseElement();
            cell.AddMarkupContent(11, " ");
            cell.OpenElement(12, "span");
            cell.AddAttribute(13, "style", "opacity:.6; font-weight:normal;");
            // Counts the packages in this group; for example, a group of three renders " · 3
            // Paket(e)".
            cell.AddContent(14, $" · {group.Items.Count()} Paket(e)");
            cell.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits the four data cells and the action cell of one package row, in the same order as
    /// RenderTableHeader.
    /// </summary>
    private void RenderPackageRow(RenderTreeBuilder builder, Package package)
    {
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "DataLabel", "Name");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(3);
            cell.AddComponentParameter(4, "Typo", Typo.body1);
            cell.AddAttribute(5, "ChildContent", (RenderFragment)(text =>
            {
                text.OpenElement(6, "b");
                text.AddContent(7, package.Name);
                text.CloseElement();
            }));
            cell.CloseComponent();
            // The caption line under the name is only added for a non-blank description, so
            // packages without one get a single-line name cell.
            if (!string.IsNullOrWhiteSpace(package.Description))
            {
                cell.OpenComponent<MudText>(8);
                cell.AddComponentParameter(9, "Typo", Typo.caption);
                cell.AddAttribute(10, "ChildContent", TextContent(package.Description));
                cell.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(11);
        builder.AddComponentParameter(12, "DataLabel", "Hersteller");
        // A null vendor shows a dash; an empty string would still be shown as is.
        builder.AddAttribute(13, "ChildContent", TextContent(package.Vendor ?? "—"));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(14);
        builder.AddComponentParameter(15, "DataLabel", "Versionen");
        builder.AddAttribute(16, "ChildContent", TextContent(package.Versions.Count.ToString()));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(17);
        builder.AddComponentParameter(18, "DataLabel", "Neueste Version");
        // The newest-version cell and the action cell are passed as fragments, so they are rebuilt
        // with the package captured in this row.
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(cell => RenderNewestVersion(cell, package)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(20);
        builder.AddComponentParameter(21, "Style", "text-align:right; white-space:nowrap;");
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(cell => RenderPackageActions(cell, package)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows the first version's number, its installer type as a chip, and a warning chip when that
    /// version is withdrawn.
    /// </summary>
    private static void RenderNewestVersion(RenderTreeBuilder builder, Package package)
    {
        var newest = NewestVersion(package);
        // A package with no versions gets a dash instead of a number and chips.
        if (newest is null)
        {
            builder.AddMarkupContent(0, "<span>—</span>");
            return;
        }

        builder.OpenElement(1, "span");
        builder.AddContent(2, newest.Version);
        builder.CloseElement();
        builder.AddMarkupContent(3, " ");

        builder.OpenComponent<MudChip<string>>(4);
        builder.AddComponentParameter(5, "Size", Size.Small);
        // MSI installers get the info colour; every other installer type falls back to the default
        // colour.
        builder.AddComponentParameter(6, "Color",
            newest.InstallerType == AlleNo.Shared.Enums.InstallerType.Msi ? Color.Info : Color.Default);
        // Upper-casing the enum name turns Msi into "MSI" and Exe into "EXE".
        builder.AddAttribute(7, "ChildContent", TextContent(newest.InstallerType.ToString().ToUpperInvariant()));
        builder.CloseComponent();

        // Only the newest version is checked here, so a package whose older versions are withdrawn
        // shows no warning chip.
        if (!newest.IsEnabled)
        {
            builder.OpenComponent<MudChip<string>>(8);
            builder.AddComponentParameter(9, "Size", Size.Small);
            builder.AddComponentParameter(10, "Color", Color.Warning);
            builder.AddAttribute(11, "ChildContent", TextContent("zurückgezogen"));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Builds the row's actions: distribute, add a version, edit, uninstall, export, expand
    /// versions and delete, separated by plain spaces.
    /// </summary>
    private void RenderPackageActions(RenderTreeBuilder builder, Package package)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "Color", Color.Primary);
        builder.AddComponentParameter(3, "Size", Size.Small);
        builder.AddComponentParameter(4, "Class", "mr-2");
        builder.AddComponentParameter(5, "StartIcon", Icons.Material.Filled.Send);
        // Distribution is possible only if at least one version is enabled; for example, a package
        // whose two versions are both withdrawn gets a disabled button.
        builder.AddComponentParameter(6, "Disabled", !package.Versions.Any(v => v.IsEnabled));
        builder.AddComponentParameter(7, "OnClick", Click(() => OpenDistributeDialogAsync(package)));
        builder.AddAttribute(8, "ChildContent", TextContent("Verteilen…"));
        builder.CloseComponent();
        builder.AddMarkupContent(9, " ");

        builder.OpenComponent<MudButton>(10);
        builder.AddComponentParameter(11, "Variant", Variant.Outlined);
        builder.AddComponentParameter(12, "Color", Color.Default);
        builder.AddComponentParameter(13, "Size", Size.Small);
        builder.AddComponentParameter(14, "Class", "mr-2");
        builder.AddComponentParameter(15, "StartIcon", Icons.Material.Outlined.UploadFile);
        // Opens the create page with the package id in the query string, so the upload there adds
        // a version to this package instead of creating a new one.
        builder.AddComponentParameter(16, "OnClick",
            Click(() => Navigation.NavigateTo($"/pakete/neu?paketId={package.Id}")));
        builder.AddAttribute(17, "ChildContent", TextContent("Neue Version…"));
        builder.CloseComponent();
        builder.AddMarkupContent(18, " ");

        AddTooltipIconButton(builder, 19, "Paket bearbeiten (Name, Hersteller, Erkennungsmuster)",
            Icons.Material.Filled.Edit, "Paket bearbeiten", Color.Default,
            Click(() => OpenPackageEditor(package)));
        builder.AddMarkupContent(20, " ");

        AddTooltipIconButton(builder, 21, "Von PCs deinstallieren",
            Icons.Material.Filled.DeleteSweep, "Von PCs deinstallieren", Color.Warning,
            Click(() => OpenUninstallDialogAsync(package)));
        builder.AddMarkupContent(22, " ");

        // Passes default for the click callback together with an href, so AddTooltipIconButton
        // renders a link that opens the export route in a new tab instead of a handler.
        AddTooltipIconButton(builder, 23, "Als .dcx exportieren (für den Import bei anderen Kunden)",
            Icons.Material.Filled.Download, "Paket exportieren", Color.Default, default,
            AlleNo.Shared.ApiRoutes.AdminExportPackage(package.Id));
        builder.AddMarkupContent(24, " ");

        // The icon reflects whether this row is the expanded one; clicking again collapses it
        // through ToggleVersions.
        AddTooltipIconButton(builder, 25, "Versionen anzeigen",
            _expandedPackageId == package.Id ? Icons.Material.Filled.ExpandLess : Icons.Material.Filled.ExpandMore,
            "Versionen anzeigen", Color.Default,
            Click(() => ToggleVersions(package.Id)));
        builder.AddMarkupContent(26, " ");

        // This only opens the confirmation dialog; the actual deletion happens in DeleteAsync.
        AddTooltipIconButton(builder, 27, "Paket löschen",
            Icons.Material.Filled.Delete, "Paket löschen", Color.Error,
            Click(() => AskDeletePackage(package)));
    }

    /// <summary>
    /// Renders the extra row holding the version table of the expanded package, and nothing for
    /// every other package.
    /// </summary>
    private void RenderVersionRows(RenderTreeBuilder builder, Package package)
    {
        if (_expandedPackageId != package.Id)
        {
            return;
        }

        builder.OpenComponent<MudTr>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenElement(2, "td");
            // Spans the table's five columns so the nested version table uses the full row width.
            row.AddAttribute(3, "colspan", "5");
            row.AddAttribute(4, "class", "pa-4");
            row.AddAttribute(5, "style", "background-color:rgba(125,140,190,.06);");

            row.OpenComponent<MudText>(6);
            row.AddComponentParameter(7, "Typo", Typo.subtitle2);
            row.AddComponentParameter(8, "GutterBottom", true);
            row.AddAttribute(9, "ChildContent", TextContent($"Versionen von {package.Name}"));
            row.CloseComponent();

            row.OpenComponent<MudSimpleTable>(10);
            row.AddComponentParameter(11, "Dense", true);
            row.AddComponentParameter(12, "Hover", true);
            row.AddComponentParameter(13, "Class", "dc-compact-table");
            row.AddAttribute(14, "ChildContent", (RenderFragment)(table => RenderVersionTable(table, package)));
            row.CloseComponent();

            row.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Writes the static header as a single markup block, then one body row per version in the
    /// order of package.Versions.
    /// </summary>
    private void RenderVersionTable(RenderTreeBuilder builder, Package package)
    {
        // The header lists seven columns, and each loop iteration below emits exactly seven cells
        // to match.
        builder.AddMarkupContent(0,
            "<thead><tr><th>Version</th><th>Typ</th><th>Quelle</th><th>Größe</th><th>Angelegt</th>" +
            "<th>Status</th><th></th></tr></thead>");
        builder.OpenElement(1, "tbody");
        // All rows share the same sequence numbers because they come from one source location
        // inside the loop, which is how Blazor expects loops to be numbered.
        foreach (var version in package.Versions)
        {
            // Versions from a network share have no uploaded file, so their source and size cells
            // show a share label and a dash instead of a byte count.
            var isShare = version.SourceType == AlleNo.Shared.Enums.PackageSourceType.NetworkShare;

            builder.OpenElement(2, "tr");

            builder.OpenElement(3, "td");
            builder.OpenElement(4, "b");
            builder.AddContent(5, version.Version);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(6, "td");
            builder.AddContent(7, version.InstallerType.ToString().ToUpperInvariant());
            builder.CloseElement();

            builder.OpenElement(8, "td");
            builder.AddContent(9, isShare ? "Netzwerkfreigabe" : "hochgeladen");
            builder.CloseElement();

            builder.OpenElement(10, "td");
            builder.AddContent(11, isShare ? "—" : UiHelpers.FormatBytes(version.FileSizeBytes));
            builder.CloseElement();

            builder.OpenElement(12, "td");
            builder.AddContent(13, UiHelpers.RelativeTime(version.CreatedAtUtc));
            builder.CloseElement();

            builder.OpenElement(14, "td");
            builder.OpenComponent<MudChip<string>>(15);
            builder.AddComponentParameter(16, "Size", Size.Small);
            // Green "freigegeben" for enabled versions and orange "zurückgezogen" for withdrawn
            // ones; the button text next to it offers the opposite action.
            builder.AddComponentParameter(17, "Color", version.IsEnabled ? Color.Success : Color.Warning);
            builder.AddAttribute(18, "ChildContent", TextContent(version.IsEnabled ? "freigegeben" : "zurückgezogen"));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(19, "td");
            builder.AddAttribute(20, "style", "text-align:right; white-space:nowrap;");
            builder.OpenComponent<MudButton>(21);
            builder.AddComponentParameter(22, "Size", Size.Small);
            builder.AddComponentParameter(23, "Variant", Variant.Text);
            // The version id and the inverted flag are captured when the row renders; for example,
            // an enabled version's button calls SetVersionEnabledAsync(id, false).
            builder.AddComponentParameter(24, "OnClick",
                Click(() => SetVersionEnabledAsync(version.Id, !version.IsEnabled)));
            builder.AddAttribute(25, "ChildContent", TextContent(version.IsEnabled ? "Zurückziehen" : "Freigeben"));
            builder.CloseComponent();
            builder.AddMarkupContent(26, " ");
            // Deleting a version only opens the shared delete dialog, with both the package and
            // this version stored.
            AddTooltipIconButton(builder, 27, "Version löschen", Icons.Material.Filled.Delete,
                "Version löschen", Color.Error, Click(() => AskDeleteVersion(package, version)));
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The question text depends on _deleteVersion: null asks about the whole package and its
    /// version count, while a set version asks about that version of the package.
    /// </summary>
    private void RenderDeleteContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.body2);
        builder.AddComponentParameter(2, "Class", "mb-2");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(text =>
        {
            // The package branch returns early so the version sentence below is not added as well.
            if (_deleteVersion is null)
            {
                text.AddContent(4, "Paket ");
                text.OpenElement(5, "b");
                text.AddContent(6, _deletePackage?.Name);
                text.CloseElement();
                // The count falls back to 0 if no package is set; for example, a package with 4
                // versions reads "mit allen 4 Version(en) löschen?".
                text.AddContent(7, $" mit allen {_deletePackage?.Versions.Count ?? 0} Version(en) löschen?");
                return;
            }

            text.AddContent(8, "Version ");
            text.OpenElement(9, "b");
            text.AddContent(10, _deleteVersion.Version);
            text.CloseElement();
            text.AddContent(11, " von ");
            text.OpenElement(12, "b");
            text.AddContent(13, _deletePackage?.Name);
            text.CloseElement();
            text.AddContent(14, " löschen?");
        }));
        builder.CloseComponent();

        // The bullet list is the same for package and version deletion and only states what the
        // dialog tells the user; the service decides what actually happens.
        builder.AddMarkupContent(15,
            "<ul style=\"margin:0 0 12px 20px; font-size:.86rem;\">" +
            "<li>Die hochgeladene Installerdatei wird vom Server entfernt (schafft Platz).</li>" +
            "<li>Auf den PCs installierte Software bleibt unberührt.</li>" +
            "<li>Die Auftragshistorie bleibt lesbar; erneut verteilen lässt sich das Paket nicht mehr.</li>" +
            "<li>Offene Aufträge verhindern das Löschen — die zuerst abbrechen.</li></ul>");
    }

    /// <summary>
    /// Builds the distribute dialog: version select, quick-select buttons, the scrollable device
    /// list with chips, and up to three notices computed from the current selection.
    /// </summary>
    private void RenderDistributeContent(RenderTreeBuilder builder)
    {
        // The select is bound by hand through Value and ValueChanged; choosing a version writes
        // _distributeVersionId, which then drives the confirm button and UpToDateSelectedCount.
        builder.OpenComponent<MudSelect<System.Guid?>>(0);
        builder.AddComponentParameter(1, "Label", "Version");
        builder.AddComponentParameter(2, "Class", "mb-3");
        builder.AddComponentParameter(3, "Value", _distributeVersionId);
        builder.AddComponentParameter(4, "ValueChanged",
            EventCallback.Factory.Create<System.Guid?>(this, value => _distributeVersionId = value));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(items =>
        {
            // Only enabled versions are offered; the default picked in OpenDistributeDialogAsync
            // is the first of these.
            foreach (var version in DistributableVersions)
            {
                items.OpenComponent<MudSelectItem<System.Guid?>>(6);
                items.AddComponentParameter(7, "Value", (System.Guid?)version.Id);
                items.AddAttribute(8, "ChildContent",
                    TextContent($"{version.Version} ({UiHelpers.FormatBytes(version.FileSizeBytes)})"));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(9);
        builder.AddComponentParameter(10, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(11, "Class", "mb-1");
        builder.AddAttribute(12, "ChildContent", TextContent($"Ziel-PCs ({_selectedDeviceIds.Count} ausgewählt)"));
        builder.CloseComponent();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "style", "display:flex; gap:8px; margin-bottom:8px; flex-wrap:wrap;");
        // The missing and outdated shortcuts need install states, so they appear only for packages
        // that can be detected.
        if (_packageCanDetect)
        {
            AddSmallButton(builder, 15, "Alle, auf denen es fehlt", Color.Primary, Click(SelectMissing));
            AddSmallButton(builder, 16, "Alle mit älterer Version", Color.Primary, Click(SelectOutdated));
        }

        AddSmallButton(builder, 17, "Alle online", Color.Default, Click(SelectAllOnline));
        AddSmallButton(builder, 18, "Alle", Color.Default, Click(SelectAll));
        // The laptop and desktop shortcuts only appear when at least one selectable device has
        // that kind.
        if (SelectableDevices.Any(d => d.Kind == AlleNo.Shared.Enums.DeviceKind.Laptop))
        {
            AddSmallButton(builder, 19, "Nur Laptops", Color.Default,
                Click(() => SelectKind(AlleNo.Shared.Enums.DeviceKind.Laptop)));
        }

        if (SelectableDevices.Any(d => d.Kind == AlleNo.Shared.Enums.DeviceKind.Desktop))
        {
            AddSmallButton(builder, 20, "Nur PCs", Color.Default,
                Click(() => SelectKind(AlleNo.Shared.Enums.DeviceKind.Desktop)));
        }

        // Clearing the set is enough; the checkboxes read _selectedDeviceIds on the next render.
        AddSmallButton(builder, 21, "Keine", Color.Default, Click(() => _selectedDeviceIds.Clear()));
        builder.CloseElement();

        // With no active or pending devices the list and notices are skipped, but the quick-select
        // buttons above are still rendered.
        if (!SelectableDevices.Any())
        {
            AddAlert(builder, 22, Severity.Info, false, null, "Keine verteilbaren Computer vorhanden.");
            return;
        }

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "style",
            "max-height:280px; overflow-y:auto; border:1px solid rgba(0,0,0,0.12); border-radius:4px; padding:4px 8px;");
        // Each device gets a checkbox, its name, an online chip, an optional install-state chip
        // and a pending-approval chip.
        foreach (var device in SelectableDevices)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "style", "display:flex; align-items:center; gap:8px;");

            builder.OpenComponent<MudCheckBox<bool>>(27);
            builder.AddComponentParameter(28, "Dense", true);
            // The checkbox value is derived from the set on every render, and changes go back
            // through ToggleDevice rather than being stored on the checkbox.
            builder.AddComponentParameter(29, "Value", _selectedDeviceIds.Contains(device.Id));
            builder.AddComponentParameter(30, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, value => ToggleDevice(device.Id, value)));
            builder.CloseComponent();

            builder.OpenElement(31, "span");
            builder.AddContent(32, device.Name);
            builder.CloseElement();

            builder.OpenComponent<MudChip<string>>(33);
            builder.AddComponentParameter(34, "Size", Size.Small);
            builder.AddComponentParameter(35, "Color", UiHelpers.OnlineColor(device.IsOnline, device.LastSeenUtc));
            builder.AddAttribute(36, "ChildContent",
                TextContent(UiHelpers.OnlineLabel(device.IsOnline, device.LastSeenUtc)));
            builder.CloseComponent();

            // Without detection _statesByDevice is empty anyway; the check also keeps the chip out
            // for packages that cannot be detected.
            if (_packageCanDetect)
            {
                var stateLabel = StateChipLabel(device.Id);
                if (stateLabel is not null)
                {
                    builder.OpenComponent<MudChip<string>>(37);
                    builder.AddComponentParameter(38, "Size", Size.Small);
                    builder.AddComponentParameter(39, "Color", StateChipColor(device.Id));
                    builder.AddAttribute(40, "ChildContent", TextContent(stateLabel));
                    builder.CloseComponent();
                }
            }

            // Pending devices can be selected and distributed to, but they are flagged so the
            // admin sees they still wait for approval.
            if (device.Status == AlleNo.Shared.Enums.DeviceStatus.PendingApproval)
            {
                builder.OpenComponent<MudChip<string>>(41);
                builder.AddComponentParameter(42, "Size", Size.Small);
                builder.AddComponentParameter(43, "Color", Color.Warning);
                builder.AddAttribute(44, "ChildContent", TextContent("Wartet auf Freigabe"));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        // The three notices are independent and each appears only when its count is positive; a
        // selection of offline devices, for example, shows just the offline notice.
        if (LoggedOnSelectedCount > 0)
        {
            AddAlert(builder, 45, Severity.Warning, true, "mt-2",
                $"Auf {LoggedOnSelectedCount} der ausgewählten PCs ist gerade ein Benutzer " +
                "angemeldet — die Installation läuft dort im Hintergrund.");
        }

        // This count is 0 unless detection works and the chosen version is the first distributable
        // one; see UpToDateSelectedCount.
        if (UpToDateSelectedCount > 0)
        {
            AddAlert(builder, 46, Severity.Info, true, "mt-2",
                $"Auf {UpToDateSelectedCount} der ausgewählten PCs ist die Software bereits " +
                "aktuell oder neuer — dort wird sie erneut installiert.");
        }

        // The verb follows the count: 1 gives "1 der ausgewählten PCs ist offline", while 2 gives
        // "sind".
        if (OfflineSelectedCount > 0)
        {
            AddAlert(builder, 47, Severity.Info, true, "mt-2",
                $"{OfflineSelectedCount} der ausgewählten PCs {(OfflineSelectedCount == 1 ? "ist" : "sind")} offline — " +
                "die Aufträge werden ausgeführt, sobald die PCs Kontakt aufnehmen.");
        }
    }

    /// <summary>
    /// Package master data is always editable; the version parameter block below appears only when
    /// the package has at least one version.
    /// </summary>
    private void RenderEditContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(2, "Class", "mb-2");
        builder.AddAttribute(3, "ChildContent", TextContent("Stammdaten"));
        builder.CloseComponent();

        // All text fields go through AddTextField, which binds them with Immediate so each
        // keystroke updates the backing field.
        AddTextField(builder, 4, "Name", _editName, value => _editName = value, cssClass: "mb-3");

        // The group field is free text with suggestions: CoerceValue keeps typed text as the
        // value, so a name not in the list becomes a new group when saved.
        builder.OpenComponent<MudAutocomplete<string>>(5);
        builder.AddComponentParameter(6, "Label", "Gruppe (optional)");
        builder.AddComponentParameter(7, "Variant", Variant.Outlined);
        builder.AddComponentParameter(8, "Class", "mb-3");
        builder.AddComponentParameter(9, "Clearable", true);
        builder.AddComponentParameter(10, "CoerceValue", true);
        builder.AddComponentParameter(11, "CoerceText", false);
        builder.AddComponentParameter(12, "MaxItems", 50);
        // SearchGroups runs in memory and returns a completed task; MaxItems caps the dropdown at
        // 50 entries.
        builder.AddComponentParameter(13, "SearchFunc",
            new System.Func<string, System.Threading.CancellationToken,
                System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<string>>>(SearchGroups));
        builder.AddComponentParameter(14, "HelperText",
            "Ordnet das Paket in der Liste ein, z. B. Browser oder PDF-Reader. Vorhandene werden vorgeschlagen; ein neuer Name legt die Gruppe an.");
        builder.AddComponentParameter(15, "Value", _editGroupName);
        builder.AddComponentParameter(16, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _editGroupName = value));
        builder.CloseComponent();

        AddTextField(builder, 17, "Hersteller", _editVendor, value => _editVendor = value, cssClass: "mb-3");
        AddTextField(builder, 18, "Beschreibung", _editDescription, value => _editDescription = value,
            cssClass: "mb-3");
        // The detection pattern feeds _packageCanDetect after a reload, so clearing it can remove
        // the state chips unless a version has an MSI product code.
        AddTextField(builder, 19, "Erkennungsmuster", _editPattern, value => _editPattern = value,
            helperText: "Woran die Update-Erkennung diese Software im Inventar erkennt. Ohne Platzhalter gilt „enthält“; leer = nur über den MSI-Produktcode.",
            maxLength: 200);

        // A package without versions has _editVersionId set to Guid.Empty, so the dialog ends
        // after the master data fields.
        if (_editVersionId == System.Guid.Empty)
        {
            return;
        }

        builder.OpenComponent<MudDivider>(20);
        builder.AddComponentParameter(21, "Class", "my-4");
        builder.CloseComponent();

        builder.OpenComponent<MudText>(22);
        builder.AddComponentParameter(23, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(24, "Class", "mb-2");
        builder.AddAttribute(25, "ChildContent", TextContent("Parameter der Version"));
        builder.CloseComponent();

        // The version picker is shown only when there is a choice; with a single version the
        // editor stays on that version.
        if (_editVersions.Count > 1)
        {
            builder.OpenComponent<MudSelect<System.Guid>>(26);
            builder.AddComponentParameter(27, "Value", _editVersionId);
            builder.AddComponentParameter(28, "ValueChanged",
                EventCallback.Factory.Create<System.Guid>(this, OnEditVersionChanged));
            builder.AddComponentParameter(29, "Label", "Version");
            builder.AddComponentParameter(30, "Variant", Variant.Outlined);
            builder.AddComponentParameter(31, "Class", "mb-3");
            builder.AddAttribute(32, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var version in _editVersions)
                {
                    items.OpenComponent<MudSelectItem<System.Guid>>(33);
                    items.AddComponentParameter(34, "Value", version.Id);
                    items.AddAttribute(35, "ChildContent",
                        TextContent($"{version.Version} ({version.InstallerType.ToString().ToUpper()})"));
                    items.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        AddAlert(builder, 36, Severity.Info, true, "mb-3",
            "Datei, Prüfsumme, Versionsnummer und Installer-Art bleiben fest — geändert werden " +
            "nur die Angaben, mit denen der Agent die Version ausführt. Für eine andere Datei " +
            "bitte „Neue Version…“ verwenden. Offene Aufträge auf diese Version blockieren die " +
            "Parameteränderung (die Stammdaten oben lassen sich trotzdem speichern).");

        // The label and helper text switch on the installer type; for MSI the agent builds the
        // msiexec call, so only extra properties go here.
        AddTextField(builder, 37,
            _editVersionIsMsi ? "Zusätzliche msiexec-Parameter" : "Silent-Parameter",
            _editInstallArgs, value => _editInstallArgs = value, cssClass: "mb-1",
            helperText: _editVersionIsMsi
                ? "Der Agent baut msiexec /i … /qn /norestart selbst; hier nur Zusätze wie ALLUSERS=1."
                : "Vollständige Parameter für den stillen Lauf, z. B. /VERYSILENT /NORESTART.");

        // EditCommandPreview is recomputed on each render, so with Immediate text fields the
        // preview follows the install arguments as they are typed.
        if (!string.IsNullOrWhiteSpace(EditCommandPreview))
        {
            builder.OpenComponent<MudText>(38);
            builder.AddComponentParameter(39, "Typo", Typo.caption);
            builder.AddComponentParameter(40, "Class", "mb-3");
            builder.AddComponentParameter(41, "Style", "display:block;");
            builder.AddAttribute(42, "ChildContent", TextContent("So wird der Aufruf auf dem PC aussehen:"));
            builder.CloseComponent();
            builder.OpenElement(43, "code");
            builder.AddAttribute(44, "class", "dc-code mb-3");
            builder.AddContent(45, EditCommandPreview);
            builder.CloseElement();
        }

        // The uninstall command is stored per version and edited as free text without further
        // checks here.
        AddTextField(builder, 46, "Deinstallationsbefehl", _editUninstallCommand,
            value => _editUninstallCommand = value, cssClass: "mb-3",
            helperText: "Vollständiger Befehl, z. B. msiexec /x {GUID} /qn /norestart. Gepflegt hier, gilt er als vertrauenswürdig — sonst müsste der Registry-Befehl des PCs einzeln bestätigt werden.");

        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "style", "display:flex; gap:12px; flex-wrap:wrap;");
        AddTextField(builder, 49, "Erfolgs-Exit-Codes", _editExitCodes, value => _editExitCodes = value,
            style: "max-width:240px;", helperText: "Kommagetrennt. Standard: 0,3010,1641");

        // Min 1 and Max 720 bound the numeric field to between one minute and twelve hours in the
        // UI.
        builder.OpenComponent<MudNumericField<int>>(50);
        builder.AddComponentParameter(51, "Immediate", true);
        builder.AddComponentParameter(52, "Variant", Variant.Outlined);
        builder.AddComponentParameter(53, "Label", "Zeitlimit (Minuten)");
        builder.AddComponentParameter(54, "Min", 1);
        builder.AddComponentParameter(55, "Max", 720);
        builder.AddComponentParameter(56, "Style", "max-width:200px;");
        builder.AddComponentParameter(57, "HelperText", "Danach wird der Vorgang beendet.");
        builder.AddComponentParameter(58, "Value", _editTimeoutMinutes);
        builder.AddComponentParameter(59, "ValueChanged",
            EventCallback.Factory.Create<int>(this, value => _editTimeoutMinutes = value));
        builder.CloseComponent();
        builder.CloseElement();

        AddTextField(builder, 60, "Notiz (optional)", _editNotes, value => _editNotes = value, cssClass: "mt-3");
    }

    /// <summary>
    /// The dialog content is driven entirely by DetectedForUninstall, which filters the current
    /// devices against the states loaded when the dialog opened.
    /// </summary>
    private void RenderUninstallContent(RenderTreeBuilder builder)
    {
        // An empty list happens when the package cannot be detected (so no states were loaded) or
        // when no active device reports it installed.
        if (DetectedForUninstall.Count == 0)
        {
            AddAlert(builder, 0, Severity.Info, false, null,
                $"„{_uninstallPackage?.Name}“ wird derzeit auf keinem PC erkannt.");
            return;
        }

        builder.OpenComponent<MudText>(1);
        builder.AddComponentParameter(2, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(3, "Class", "mb-1");
        builder.AddAttribute(4, "ChildContent",
            TextContent($"Erkannt auf {DetectedForUninstall.Count} PC(s) — {_uninstallDeviceIds.Count} ausgewählt"));
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "style", "display:flex; gap:8px; margin-bottom:8px; flex-wrap:wrap;");
        // "Alle erkannten" replaces the selection with every device in the detected list.
        AddSmallButton(builder, 7, "Alle erkannten", Color.Default, Click(SelectAllDetected));
        AddSmallButton(builder, 8, "Keine", Color.Default, Click(() => _uninstallDeviceIds.Clear()));
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "style",
            "max-height:280px; overflow-y:auto; border:1px solid rgba(0,0,0,0.12); border-radius:4px; padding:4px 8px;");
        // DetectedForUninstall is a computed property, so each access here rebuilds the list from
        // _devices and _statesByDevice.
        foreach (var entry in DetectedForUninstall)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "style", "display:flex; align-items:center; gap:8px;");

            builder.OpenComponent<MudCheckBox<bool>>(13);
            builder.AddComponentParameter(14, "Dense", true);
            builder.AddComponentParameter(15, "Value", _uninstallDeviceIds.Contains(entry.Device.Id));
            builder.AddComponentParameter(16, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, value => ToggleUninstallDevice(entry.Device.Id, value)));
            builder.CloseComponent();

            builder.OpenElement(17, "span");
            builder.AddContent(18, entry.Device.Name);
            builder.CloseElement();

            builder.OpenComponent<MudText>(19);
            builder.AddComponentParameter(20, "Typo", Typo.caption);
            // States with an unknown version carry no version text, so they show "Version
            // unbekannt".
            builder.AddAttribute(21, "ChildContent", TextContent(entry.State.InstalledVersion ?? "Version unbekannt"));
            builder.CloseComponent();

            builder.CloseElement();
        }

        builder.CloseElement();

        // Notes that the uninstall uses the command stored with the installed version; the result
        // counts shown later by UninstallAsync include the devices skipped for lack of one.
        AddAlert(builder, 22, Severity.Info, true, "mt-2",
            "Deinstalliert wird über den im Paket hinterlegten Befehl der jeweils " +
            "installierten Version. PCs, bei denen nur der Deinstallationsbefehl aus der " +
            "Registry bliebe, werden übersprungen — der braucht eine ausdrückliche " +
            "Bestätigung und geht einzeln über die PC-Seite.");
    }

    /// <summary>
    /// Every text child in this page goes through this helper; it writes the string at sequence 0
    /// inside its own fragment.
    /// </summary>
    private static RenderFragment TextContent(string? text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// Wraps a synchronous handler as a click callback with this component as receiver.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(System.Action action) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, action);

    /// <summary>
    /// The Task overload lets async handlers such as OpenDistributeDialogAsync be awaited by the
    /// event system.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(System.Func<System.Threading.Tasks.Task> action) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, action);

    /// <summary>
    /// Builds an inline MudDialog whose visibility is bound in both directions, so closing it with
    /// the X button writes back through setVisible.
    /// </summary>
    private void AddDialog(RenderTreeBuilder builder, int sequence, bool visible, System.Action<bool> setVisible,
        RenderFragment title, RenderFragment content, RenderFragment actions)
    {
        // The region isolates the dialog's fixed inner numbering from the caller's per-dialog
        // sequence.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Options", _dialogOptions);
        builder.AddComponentParameter(2, "Visible", visible);
        // setVisible is the lambda assigning the matching open flag, such as _deleteDialogOpen.
        builder.AddComponentParameter(3, "VisibleChanged", EventCallback.Factory.Create<bool>(this, setVisible));
        builder.AddAttribute(4, "TitleContent", title);
        builder.AddAttribute(5, "DialogContent", content);
        builder.AddAttribute(6, "DialogActions", actions);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Static title fragment; the text is captured when BuildRenderTree runs, so titles such as the
    /// package name reflect the state of that render.
    /// </summary>
    private static RenderFragment DialogTitle(string? text) => builder =>
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h6);
        builder.AddAttribute(2, "ChildContent", TextContent(text));
        builder.CloseComponent();
    };

    // Disabled state and text are read when the actions render: MudBlazor's inline dialog keeps the
    // fragments it was opened with, so values captured here would go stale.
    private RenderFragment DialogActions(System.Action cancel, Color confirmColor, System.Func<bool> confirmDisabled,
        string? confirmIcon, System.Func<System.Threading.Tasks.Task> confirm, System.Func<string> confirmText) => builder =>
    {
        // Cancel only resets the open flag through the passed action; it does not clear the
        // dialog's subject fields.
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "OnClick", Click(cancel));
        builder.AddAttribute(2, "ChildContent", TextContent("Abbrechen"));
        builder.CloseComponent();
        builder.AddMarkupContent(3, " ");
        builder.OpenComponent<MudButton>(4);
        builder.AddComponentParameter(5, "Variant", Variant.Filled);
        builder.AddComponentParameter(6, "Color", confirmColor);
        // The delegate is invoked while the actions render, so the button follows the current
        // selection and busy flag.
        builder.AddComponentParameter(7, "Disabled", confirmDisabled());
        if (confirmIcon is not null)
        {
            builder.AddComponentParameter(8, "StartIcon", confirmIcon);
        }

        builder.AddComponentParameter(9, "OnClick", Click(confirm));
        // The label delegate is also evaluated at this point, which keeps device counts in the
        // label current.
        builder.AddAttribute(10, "ChildContent", TextContent(confirmText()));
        builder.CloseComponent();
    };

    /// <summary>
    /// Wraps an icon button in a tooltip; with an href it becomes a link opening in a new tab, and
    /// without one it uses the click callback.
    /// </summary>
    private static void AddTooltipIconButton(RenderTreeBuilder builder, int sequence, string tooltip, string icon,
        string ariaLabel, Color color, EventCallback<MouseEventArgs> onClick, string? href = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTooltip>(0);
        builder.AddComponentParameter(1, "Text", tooltip);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudIconButton>(3);
            content.AddComponentParameter(4, "Size", Size.Small);
            content.AddComponentParameter(5, "Color", color);
            content.AddComponentParameter(6, "Icon", icon);
            // Click and link are exclusive: only one branch runs, and each branch has its own
            // sequence numbers so the diff can tell them apart.
            if (href is null)
            {
                content.AddComponentParameter(7, "OnClick", onClick);
            }
            else
            {
                content.AddComponentParameter(8, "Href", href);
                content.AddComponentParameter(9, "Target", "_blank");
            }

            // The aria-label gives screen readers a name for the icon-only button, separate from
            // the tooltip text.
            content.AddComponentParameter(10, "aria-label", ariaLabel);
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Small outlined button used for the quick-select rows in the distribute and uninstall
    /// dialogs.
    /// </summary>
    private static void AddSmallButton(RenderTreeBuilder builder, int sequence, string text, Color color,
        EventCallback<MouseEventArgs> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Size", Size.Small);
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "Color", color);
        builder.AddComponentParameter(4, "OnClick", onClick);
        builder.AddAttribute(5, "ChildContent", TextContent(text));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Alert helper; Dense and Class are only set when requested, so otherwise MudAlert's own
    /// defaults apply.
    /// </summary>
    private static void AddAlert(RenderTreeBuilder builder, int sequence, Severity severity, bool dense,
        string? cssClass, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudAlert>(0);
        builder.AddComponentParameter(1, "Severity", severity);
        // A false dense flag adds no parameter at all instead of passing false explicitly.
        if (dense)
        {
            builder.AddComponentParameter(2, "Dense", true);
        }

        if (cssClass is not null)
        {
            builder.AddComponentParameter(3, "Class", cssClass);
        }

        builder.AddAttribute(4, "ChildContent", TextContent(text));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Text field helper: the optional parameters are only passed when non-null, so the component
    /// keeps its defaults for those that are left out.
    /// </summary>
    private void AddTextField(RenderTreeBuilder builder, int sequence, string label, string? value,
        System.Action<string> onChanged, string? cssClass = null, string? style = null,
        string? helperText = null, int? maxLength = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Label", label);
        // Immediate pushes every keystroke into the bound field instead of waiting for blur, which
        // the live command preview depends on.
        builder.AddComponentParameter(2, "Immediate", true);
        builder.AddComponentParameter(3, "Variant", Variant.Outlined);
        if (cssClass is not null)
        {
            builder.AddComponentParameter(4, "Class", cssClass);
        }

        if (style is not null)
        {
            builder.AddComponentParameter(5, "Style", style);
        }

        if (maxLength is not null)
        {
            builder.AddComponentParameter(6, "MaxLength", maxLength.Value);
        }

        if (helperText is not null)
        {
            builder.AddComponentParameter(7, "HelperText", helperText);
        }

        // Value is the current field content, and ValueChanged hands the new text to onChanged,
        // which writes it back to the matching edit field.
        builder.AddComponentParameter(8, "Value", value);
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, onChanged));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The null-conditional call does nothing if the dialog reference has not been captured yet.
    /// </summary>
    private void OpenImportDialog() => _importDialog?.Open();

    /// <summary>
    /// Delegates to the base class's reload, so imported packages show up in the list.
    /// </summary>
    private System.Threading.Tasks.Task OnImportedAsync() => ReloadAsync();

    /// <summary>
    /// Filters the cached group names without any service call; the cancellation token is not
    /// needed for this in-memory work.
    /// </summary>
    private System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<string>> SearchGroups(
        string? value, System.Threading.CancellationToken ct)
    {
        System.Collections.Generic.IEnumerable<string> result = _groupSuggestions;
        // A blank search returns all suggestions, so opening the dropdown with no input lists
        // every known group.
        if (!string.IsNullOrWhiteSpace(value))
        {
            // The match is a case-insensitive substring test; for example, typing "pdf" matches
            // "PDF-Reader".
            result = result.Where(g => g.Contains(value, System.StringComparison.OrdinalIgnoreCase));
        }

        return System.Threading.Tasks.Task.FromResult(result);
    }

    /// <summary>
    /// The preview uses the selected version's installer type, file name and share flag together
    /// with the args being edited, so switching versions changes all inputs at once.
    /// </summary>
    private string? EditCommandPreview => UiHelpers.BuildCommandPreview(
        _editVersionIsMsi ? AlleNo.Shared.Enums.InstallerType.Msi : AlleNo.Shared.Enums.InstallerType.Exe,
        _editVersionFileName, _editInstallArgs, _editVersionIsShare);

    /// <summary>
    ///     Neueste Version eines Pakets (Sortierung im Service: neueste zuerst).
    /// </summary>
    private static AlleNo.Server.Data.Entities.PackageVersion? NewestVersion(
        AlleNo.Server.Data.Entities.Package package) =>
        package.Versions.FirstOrDefault();

    /// <summary>
    ///     Nur freigegebene Versionen sind zur Verteilung wählbar.
    /// </summary>
    private System.Collections.Generic.IEnumerable<AlleNo.Server.Data.Entities.PackageVersion> DistributableVersions =>
        _distributePackage?.Versions.Where(v => v.IsEnabled) ?? System.Linq.Enumerable.Empty<AlleNo.Server.Data.Entities.PackageVersion>();

    /// <summary>
    /// Only active devices and those pending approval can be targeted; devices in any other status
    /// are left out of lists, quick-selects and counts.
    /// </summary>
    private System.Collections.Generic.IEnumerable<AlleNo.Server.Services.DeviceListItem> SelectableDevices =>
        _devices.Where(d => d.Status is AlleNo.Shared.Enums.DeviceStatus.Active
            or AlleNo.Shared.Enums.DeviceStatus.PendingApproval);

    /// <summary>
    ///     Ausgewählte, zurzeit offline melden Geräte — die Aufträge werden
    ///     ausgeliefert, sobald sie wieder online sind (kein Fehler).
    /// </summary>
    private int OfflineSelectedCount => SelectableDevices.Count(d =>
        _selectedDeviceIds.Contains(d.Id) && !d.IsOnline);

    /// <summary>
    ///     Ausgewählte Online-PCs, auf denen gerade ein Benutzer angemeldet ist —
    ///     dort läuft die Installation still im SYSTEM-Kontext mit.
    /// </summary>
    private int LoggedOnSelectedCount => SelectableDevices.Count(d =>
        _selectedDeviceIds.Contains(d.Id) && d.IsOnline
        && !string.IsNullOrWhiteSpace(d.LastLoggedOnUser));

    /// <summary>
    ///     Ausgewählte PCs, auf denen die Zielversion bereits aktuell oder neuer
    ///     ist — ohne Block: erneutes Installieren repariert bzw. stellt zurück.
    /// </summary>
    private int UpToDateSelectedCount
    {
        // The notice only applies when detection works and the chosen version is the first
        // distributable one; picking an older version in the select gives 0.
        get
        {
            // Comparing with the first enabled version's id also yields 0 while no version is
            // selected, because null never equals a real id.
            if (!_packageCanDetect
                || _distributeVersionId != System.Linq.Enumerable.FirstOrDefault(DistributableVersions)?.Id)
            {
                return 0;
            }

            // Counts the selected ids whose state is up to date or newer; for example, 5 selected
            // devices with 2 UpToDate and 1 NewerThanPackage give 3.
            return _selectedDeviceIds.Count(id =>
                _statesByDevice.TryGetValue(id, out var state)
                && (state.State == AlleNo.Server.Services.InstallState.UpToDate
                    || state.State == AlleNo.Server.Services.InstallState.NewerThanPackage));
        }
    }

    /// <summary>
    /// Devices missing from the map get no label and therefore no chip; an outdated device shows
    /// its installed version, for example "veraltet (1.2)".
    /// </summary>
    private string? StateChipLabel(System.Guid deviceId) => _statesByDevice.TryGetValue(deviceId, out var state)
        ? state.State switch
        {
            AlleNo.Server.Services.InstallState.NotInstalled => "fehlt",
            AlleNo.Server.Services.InstallState.UpdateAvailable => $"veraltet ({state.InstalledVersion})",
            AlleNo.Server.Services.InstallState.UpToDate => "aktuell",
            AlleNo.Server.Services.InstallState.NewerThanPackage => "neuer",
            AlleNo.Server.Services.InstallState.InstalledUnknownVersion => "Version unbekannt",
            _ => null
        }
        : null;

    /// <summary>
    /// Only outdated, current and newer states are coloured; missing, unknown and unmapped devices
    /// keep the default chip colour.
    /// </summary>
    private MudBlazor.Color StateChipColor(System.Guid deviceId) => _statesByDevice.TryGetValue(deviceId, out var state)
        ? state.State switch
        {
            AlleNo.Server.Services.InstallState.UpdateAvailable => MudBlazor.Color.Warning,
            AlleNo.Server.Services.InstallState.UpToDate => MudBlazor.Color.Success,
            AlleNo.Server.Services.InstallState.NewerThanPackage => MudBlazor.Color.Info,
            _ => MudBlazor.Color.Default
        }
        : MudBlazor.Color.Default;

    /// <summary>
    /// Returns true only for package, device status and job events; any other event type gives
    /// false.
    /// </summary>
    protected override bool ShouldReload(AlleNo.Server.Services.UiEvent uiEvent) =>
        uiEvent.Type is AlleNo.Server.Services.UiEventType.PackageChanged
            or AlleNo.Server.Services.UiEventType.DeviceStatusChanged
            or AlleNo.Server.Services.UiEventType.JobUpdated;

    /// <summary>
    /// The three loads run one after another; the per-device install states are not refreshed here
    /// and stay as they were when a dialog last opened.
    /// </summary>
    protected override async System.Threading.Tasks.Task LoadDataAsync()
    {
        // Package versions arrive in the service's order, which NewestVersion and the editor rely
        // on.
        _packages = await PackageSvc.GetPackagesAsync();
        _devices = await DeviceSvc.GetDevicesAsync();
        _groupSuggestions = await PackageSvc.GetGroupNamesAsync();
    }

    /// <summary>
    /// Clicking the expanded package collapses it; clicking another package switches the expansion
    /// to that one.
    /// </summary>
    private void ToggleVersions(System.Guid packageId) =>
        _expandedPackageId = _expandedPackageId == packageId ? null : packageId;

    /// <summary>
    ///     Einzelne Versionen bewusst freigeben/zurückziehen —
    ///     unabhängig von der globalen Freigabe des Paketes.
    /// </summary>
    private System.Threading.Tasks.Task SetVersionEnabledAsync(System.Guid versionId, bool enabled) =>
        RunExclusiveAsync(async () =>
        {
            // On success a snackbar names the new state; when the service returns false no message
            // is shown, but the data is reloaded anyway.
            var ok = await PackageSvc.SetVersionEnabledAsync(versionId, enabled);
            if (ok)
            {
                Snackbar.Add(enabled
                    ? "Version freigegeben — sie kann wieder verteilt werden."
                    : "Version zurückgezogen — sie wird nicht mehr zur Verteilung angeboten.",
                    MudBlazor.Severity.Success);
            }

            // The reload updates the row chips and the enabled state of the distribute button.
            await LoadDataAsync();
        });

    /// <summary>
    ///     Öffnet den Bestätigungsdialog zum Löschen des ganzen Pakets.
    /// </summary>
    private void AskDeletePackage(AlleNo.Server.Data.Entities.Package package)
    {
        // Clearing _deleteVersion switches the dialog into package mode, even if a version was
        // chosen for deletion before.
        _deletePackage = package;
        _deleteVersion = null;
        _deleteDialogOpen = true;
    }

    /// <summary>
    /// Both fields are set so the dialog can name the version and its package.
    /// </summary>
    private void AskDeleteVersion(AlleNo.Server.Data.Entities.Package package, AlleNo.Server.Data.Entities.PackageVersion version)
    {
        _deletePackage = package;
        _deleteVersion = version;
        _deleteDialogOpen = true;
    }

    /// <summary>
    /// Deletes the version when one is set, otherwise the package; the dialog closes only on
    /// success, so a refusal message leaves it open.
    /// </summary>
    private System.Threading.Tasks.Task DeleteAsync() => RunExclusiveAsync(async () =>
    {
        // Without a subject there is nothing to delete; this also covers confirming before any
        // delete button was used.
        if (_deletePackage is null)
        {
            return;
        }

        // Setting _busy disables the confirm button through its delegate while the service call
        // runs.
        _busy = true;
        try
        {
            // Both service calls return an ok flag plus an optional error text used in the
            // snackbar.
            var (ok, error) = _deleteVersion is null
                ? await PackageSvc.DeletePackageAsync(_deletePackage.Id)
                : await PackageSvc.DeleteVersionAsync(_deleteVersion.Id);
            Snackbar.Add(ok
                    ? (_deleteVersion is null ? "Paket gelöscht." : "Version gelöscht.")
                    : (error ?? "Löschen nicht möglich."),
                ok ? MudBlazor.Severity.Success : MudBlazor.Severity.Warning);
            // On failure the dialog stays open with the warning, so the admin can cancel the open
            // jobs it mentions and try again.
            if (ok)
            {
                _deleteDialogOpen = false;
            }
        }
        finally
        {
            _busy = false;
        }

        // The reload runs after the finally block whatever the outcome, so the list reflects the
        // current state.
        await LoadDataAsync();
    });

    /// <summary>
    /// Prepares the distribute dialog for one package and opens it only after its install states
    /// have been loaded.
    /// </summary>
    private System.Threading.Tasks.Task OpenDistributeDialogAsync(
        AlleNo.Server.Data.Entities.Package package) =>
        RunExclusiveAsync(async () =>
        {
            // The package must be set first because DistributableVersions, used on the next line,
            // reads it.
            _distributePackage = package;
            // Preselects the first enabled version, or null when none is enabled, which keeps the
            // confirm button disabled.
            _distributeVersionId = System.Linq.Enumerable.FirstOrDefault(DistributableVersions)?.Id;
            // A fresh selection for every opening, so ticks from another package never carry over.
            _selectedDeviceIds.Clear();
            // Loading states before setting the open flag means the chips and quick-selects
            // already have data on the first visible render.
            await LoadPackageStatesAsync(package);
            _distributeDialogOpen = true;
        });

    /// <summary>
    ///     Matrix nur laden, wenn das Paket überhaupt erkennbar ist (sonst
    ///     „Version unbekannt“ für jeden PC) — über das Erkennungsmuster oder
    ///     den MSI-Produktcode irgendeiner Version.
    /// </summary>
    private async System.Threading.Tasks.Task LoadPackageStatesAsync(AlleNo.Server.Data.Entities.Package package)
    {
        // Detection is possible through the package's name pattern or through any version's MSI
        // product code; for example, a package with a blank pattern but one MSI version still
        // counts.
        _packageCanDetect = !string.IsNullOrWhiteSpace(package.DetectionNamePattern)
            || package.Versions.Any(v => !string.IsNullOrWhiteSpace(v.MsiProductCode));
        // Keys the matrix rows by device id; ToDictionary throws if two rows share a DeviceId.
        // Undetectable packages get an empty map instead of a service call.
        _statesByDevice = _packageCanDetect
            ? (await Matrix.GetForPackageAsync(package.Id))
            .ToDictionary(s => s.DeviceId)
            : new System.Collections.Generic.Dictionary<System.Guid, AlleNo.Server.Services.PackageStateOnDevice>();
    }

    /// <summary>
    ///     Auswahlhilfen: „Alle, auf denen es fehlt“ / „Alle mit älterer Version“
    ///     (jeweils nur bei erkennbaren Software) sowie online/alle/keine.
    /// </summary>
    private void SelectMissing()
    {
        // Replaces the current selection; devices without a state entry are never picked.
        _selectedDeviceIds.Clear();
        // Only selectable devices are considered, so inactive devices are skipped even if the
        // matrix lists them.
        foreach (var device in SelectableDevices.Where(d =>
            _statesByDevice.TryGetValue(d.Id, out var state)
            && state.State == AlleNo.Server.Services.InstallState.NotInstalled))
        {
            _selectedDeviceIds.Add(device.Id);
        }
    }

    /// <summary>
    /// Same as SelectMissing but picks devices whose state is UpdateAvailable.
    /// </summary>
    private void SelectOutdated()
    {
        _selectedDeviceIds.Clear();
        foreach (var device in SelectableDevices.Where(d =>
            _statesByDevice.TryGetValue(d.Id, out var state)
            && state.State == AlleNo.Server.Services.InstallState.UpdateAvailable))
        {
            _selectedDeviceIds.Add(device.Id);
        }
    }

    /// <summary>
    /// Called from each checkbox; adding an id that is already present or removing one that is
    /// absent changes nothing.
    /// </summary>
    private void ToggleDevice(System.Guid deviceId, bool selected)
    {
        if (selected)
        {
            _selectedDeviceIds.Add(deviceId);
        }
        else
        {
            _selectedDeviceIds.Remove(deviceId);
        }
    }

    /// <summary>
    /// Replaces the selection with the selectable devices that are currently online.
    /// </summary>
    private void SelectAllOnline()
    {
        _selectedDeviceIds.Clear();
        foreach (var device in SelectableDevices.Where(d => d.IsOnline))
        {
            _selectedDeviceIds.Add(device.Id);
        }
    }

    /// <summary>
    /// Selects every active or pending device, and nothing outside SelectableDevices.
    /// </summary>
    private void SelectAll()
    {
        _selectedDeviceIds.Clear();
        foreach (var device in SelectableDevices)
        {
            _selectedDeviceIds.Add(device.Id);
        }
    }

    /// <summary>
    ///     Wählt alle verteilbaren Geräte eines Typs (Laptops/PCs) —
    ///     spart das Ankreuzen im Großbetrieb.
    /// </summary>
    private void SelectKind(AlleNo.Shared.Enums.DeviceKind kind)
    {
        // Replaces the selection rather than adding to it, so "Nur Laptops" followed by "Nur PCs"
        // leaves only desktops ticked.
        _selectedDeviceIds.Clear();
        foreach (var device in SelectableDevices.Where(d => d.Kind == kind))
        {
            _selectedDeviceIds.Add(device.Id);
        }
    }

    /// <summary>
    ///     Paket-Editor vorbefüllen — inkl. der zu bearbeitenden Version. Gibt es
    ///     mehrere Versionen, wählt der Admin im Dialog die zu ändernde.
    /// </summary>
    private void OpenPackageEditor(AlleNo.Server.Data.Entities.Package package)
    {
        // Copies the package's master data into the edit fields, so typing in the dialog does not
        // touch the listed entity until saving.
        _editPackageId = package.Id;
        _editName = package.Name;
        _editVendor = package.Vendor;
        _editDescription = package.Description;
        _editPattern = package.DetectionNamePattern;
        _editGroupName = package.GroupName;
        // Kopie der Versionen in der Sortierung des Service.
        _editVersions = [.. package.Versions];
        // The first version in service order is the one preselected in the editor.
        var initial = _editVersions.FirstOrDefault();
        if (initial is not null)
        {
            LoadVersionIntoEditor(initial);
        }
        else
        {
            // Without versions Guid.Empty marks that there is no parameter block; the other
            // version fields keep their previous values but are neither shown nor saved.
            _editVersionId = System.Guid.Empty;
        }

        // The flag is set last, after every field the dialog reads has been filled.
        _packageEditOpen = true;
    }

    /// <summary>
    ///     Bearbeiter-Felder einer Version laden (der MudSelect im Dialog bindet
    ///     _editVersionId und holt die Parameter von hier nach).
    /// </summary>
    private void LoadVersionIntoEditor(AlleNo.Server.Data.Entities.PackageVersion version)
    {
        // Every version field is overwritten, so unsaved parameter edits are lost when the admin
        // switches to another version.
        _editVersionId = version.Id;
        _editVersionIsMsi = version.InstallerType == AlleNo.Shared.Enums.InstallerType.Msi;
        _editVersionFileName = version.OriginalFileName;
        _editVersionIsShare = version.SourceType == AlleNo.Shared.Enums.PackageSourceType.NetworkShare;
        _editInstallArgs = version.InstallArgs;
        _editUninstallCommand = version.UninstallCommand;
        _editExitCodes = version.SuccessExitCodes;
        _editTimeoutMinutes = version.TimeoutMinutes;
        _editNotes = version.Notes;
    }

    /// <summary>
    /// Handles the version picker: it looks the id up in the copied list and loads that version's
    /// values.
    /// </summary>
    private void OnEditVersionChanged(System.Guid versionId)
    {
        // An id not found in _editVersions is ignored, and the editor keeps the current version.
        var version = _editVersions.FirstOrDefault(v => v.Id == versionId);
        if (version is not null)
        {
            LoadVersionIntoEditor(version);
        }
    }

    /// <summary>
    /// Saves master data first and version parameters second; the two are separate service calls,
    /// so the first can succeed while the second is refused.
    /// </summary>
    private System.Threading.Tasks.Task SavePackageAsync() => RunExclusiveAsync(async () =>
    {
        // Set inside the exclusive run so the save button stays disabled until the finally block
        // resets it.
        _busy = true;
        try
        {
            // If this throws an ArgumentException, the version update is skipped, the error is
            // shown and the dialog stays open without a reload.
            await PackageSvc.UpdatePackageAsync(_editPackageId, _editName,
                _editVendor, _editDescription, _editPattern, _editGroupName);

            // Packages without versions are finished after the master data update.
            if (_editVersionId == System.Guid.Empty)
            {
                // Kein Parameter-Block (z. B. Paket ohne Version).
                _packageEditOpen = false;
                Snackbar.Add("Paket gespeichert.", MudBlazor.Severity.Success);
                await LoadDataAsync();
                return;
            }

            // The version update returns an ok flag and an error text, for example when open jobs
            // on this version block the change.
            var (ok, error) = await PackageSvc.UpdateVersionAsync(_editVersionId,
                _editInstallArgs, _editUninstallCommand, _editExitCodes,
                _editTimeoutMinutes, _editNotes);
            // Only full success closes the dialog; a refused parameter change keeps it open with a
            // warning.
            if (ok)
            {
                _packageEditOpen = false;
                Snackbar.Add("Paket und Parameter gespeichert — die Änderung gilt ab dem nächsten Auftrag.",
                    MudBlazor.Severity.Success);
            }
            else
            {
                // Stammdaten sind trotzdem gespeichert — Dialog bleibt für einen
                // zweiten Anlauf (oder die Neue-Version-Strecke) offen.
                Snackbar.Add("Stammdaten gespeichert. Parameter NICHT geändert: " +
                             (error ?? "unbekannter Grund") + " Der Dialog bleibt offen.",
                    MudBlazor.Severity.Warning);
            }

            // Reloads after both the success and the refused case so the list shows the saved
            // master data.
            await LoadDataAsync();
        }
        catch (System.ArgumentException ex)
        {
            // Argument errors from either service call are shown as the exception message; other
            // exception types are not caught here.
            Snackbar.Add(ex.Message, MudBlazor.Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    });

    /// <summary>
    ///     Freigegebene Geräte, auf denen das Paket erkannt wird, mit ihrem
    ///     Zustand — Grundlage der Auswahl im Deinstallationsdialog.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<(AlleNo.Server.Services.DeviceListItem Device,
        AlleNo.Server.Services.PackageStateOnDevice State)> DetectedForUninstall {
        // Narrower than SelectableDevices: pending devices are dropped, and only active devices
        // with a state other than NotInstalled remain.
        get {
            // Devices missing from the state map get a null state and are filtered out, so for an
            // undetectable package the list is empty.
            return SelectableDevices.Where(d =>
                    d.Status == AlleNo.Shared.Enums.DeviceStatus.Active)
                .Select(d => (Device: d,
                    State: _statesByDevice.TryGetValue(d.Id, out var s) ? s : null))
                .Where(x => x.State is not null
                    && x.State.State != AlleNo.Server.Services.InstallState.NotInstalled)
                .Select(x => (x.Device, x.State!)).ToList();
        }
    }

    /// <summary>
    /// Sets up the uninstall dialog like the distribute one: subject first, then a cleared
    /// selection, then the states, then the open flag.
    /// </summary>
    private System.Threading.Tasks.Task OpenUninstallDialogAsync(
        AlleNo.Server.Data.Entities.Package package) =>
        RunExclusiveAsync(async () =>
        {
            // Stored before the states load so the dialog title and the empty-state text can name
            // the package.
            _uninstallPackage = package;
            _uninstallDeviceIds.Clear();
            // Refreshes _packageCanDetect and _statesByDevice, which are shared with the
            // distribute dialog and therefore always hold the last opened package.
            await LoadPackageStatesAsync(package);
            _uninstallDialogOpen = true;
        });

    /// <summary>
    /// Checkbox handler for the uninstall list; the set ignores repeated adds and removals of
    /// absent ids.
    /// </summary>
    private void ToggleUninstallDevice(System.Guid deviceId, bool selected)
    {
        if (selected)
        {
            _uninstallDeviceIds.Add(deviceId);
        }
        else
        {
            _uninstallDeviceIds.Remove(deviceId);
        }
    }

    /// <summary>
    /// Replaces the selection with every device currently in DetectedForUninstall.
    /// </summary>
    private void SelectAllDetected()
    {
        _uninstallDeviceIds.Clear();
        foreach (var entry in DetectedForUninstall)
        {
            _uninstallDeviceIds.Add(entry.Device.Id);
        }
    }

    /// <summary>
    /// Creates uninstall jobs for the ticked devices and reports created and skipped counts in a
    /// single snackbar.
    /// </summary>
    private System.Threading.Tasks.Task UninstallAsync() => RunExclusiveAsync(async () =>
    {
        // Guards against a missing package or an empty selection, which the disabled button
        // normally already prevents.
        if (_uninstallPackage is null || _uninstallDeviceIds.Count == 0)
        {
            return;
        }

        _busy = true;
        try
        {
            // The set is copied into a new collection, so later ticks do not change what the
            // service received.
            var result = await JobSvc.CreateUninstallJobsForPackageAsync(
                _uninstallPackage.Id, [.. _uninstallDeviceIds]);
            // Starts with the created count; each skip category adds a sentence only when it is
            // positive.
            var lines = new System.Collections.Generic.List<string>
            {
                $"{result.Created} Deinstallationsauftrag/-aufträge angelegt.",
            };
            // Devices with only a registry uninstall command are reported separately because they
            // need a per-device confirmation elsewhere.
            if (result.NoCommand > 0)
            {
                lines.Add($"{result.NoCommand} PC(s) übersprungen — dort bliebe nur der " +
                          "Registry-Befehl, bitte einzeln über die PC-Seite.");
            }

            if (result.NotInstalled > 0)
            {
                lines.Add($"{result.NotInstalled} PC(s) ohne Erkennung übersprungen.");
            }

            if (result.Skipped > 0)
            {
                lines.Add($"{result.Skipped} PC(s) übersprungen (läuft bereits oder gesperrt).");
            }

            // Sentences are joined with spaces; for example, Created 3 and NoCommand 1 give the
            // created sentence followed by the skip sentence, with Success severity. If nothing
            // was created, the severity is Warning.
            Snackbar.Add(string.Join(" ", lines),
                result.Created > 0 ? MudBlazor.Severity.Success : MudBlazor.Severity.Warning);
            // The dialog closes after any result from the service, even one where nothing was
            // created.
            _uninstallDialogOpen = false;
        }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.InvalidOperationException)
        {
            // Only argument and invalid-operation errors are shown; the dialog then stays open,
            // and other exceptions propagate after _busy is reset.
            Snackbar.Add(ex.Message, MudBlazor.Severity.Error);
        }
        finally
        {
            _busy = false;
        }

        // Reached only when no uncaught exception escaped, and reloads packages and devices after
        // the jobs were created.
        await LoadDataAsync();
    });

    /// <summary>
    /// Creates install jobs for the chosen version on every selected device and summarises the
    /// result.
    /// </summary>
    private System.Threading.Tasks.Task DistributeAsync() => RunExclusiveAsync(async () =>
    {
        // A missing version or an empty selection ends the run without a service call.
        if (_distributeVersionId is null || _selectedDeviceIds.Count == 0)
        {
            return;
        }

        _busy = true;
        try
        {
            // Passes a copy of the selected ids, the non-null version id and the Install action to
            // the job service.
            var result = await JobSvc.CreateJobsAsync([.. _selectedDeviceIds], _distributeVersionId.Value,
                AlleNo.Shared.Enums.JobAction.Install);
            // Three messages: nothing created means every target already had an open job (Info
            // severity); otherwise, for example, Created 4 with SkippedAlreadyOpen 2 mentions both
            // counts, and with no skips only the created count is shown.
            Snackbar.Add(result.Created == 0
                    ? "Für die ausgewählten PCs ist bereits ein Auftrag offen — nichts Neues angelegt."
                    : result.SkippedAlreadyOpen > 0
                        ? $"{result.Created} Auftrag/Aufträge angelegt, {result.SkippedAlreadyOpen} bereits offen — Details unter „Aufträge“."
                        : $"{result.Created} Auftrag/Aufträge angelegt — Details unter „Aufträge“.",
                result.Created > 0 ? MudBlazor.Severity.Success : MudBlazor.Severity.Info);
            // The dialog closes after any service result, including the case where nothing new was
            // created.
            _distributeDialogOpen = false;
        }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.InvalidOperationException)
        {
            // As in UninstallAsync, only argument and invalid-operation errors are turned into an
            // error snackbar, and the dialog stays open.
            Snackbar.Add(ex.Message, MudBlazor.Severity.Error);
        }
        finally
        {
            _busy = false;
        }

        // Reloading afterwards brings in the updated job state on the next render.
        await LoadDataAsync();
    });
}
