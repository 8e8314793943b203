/*
 * Renders the plan page by hand through a RenderTreeBuilder and drives three workflows: listing
 * plans and recent runs, editing a plan's ordered step list, and starting a plan on selected PCs.
 * Plans and runs come from PlanService in LoadDataAsync and are reloaded when a matching UiEvent
 * arrives. Packages, scripts and devices are fetched only when the editor or the run dialog opens.
 * Both dialogs stay in the render tree at all times, and the _editorOpen and _runDialogOpen flags
 * set by the event handlers show or hide them. Every handler that calls a service goes through
 * RunExclusiveAsync, and the writing handlers set _busy so the matching buttons are disabled until
 * the call returns.
 */
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Packaging;
using AlleNo.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace AlleNo.Server.Components.Pages;

/// <summary>
///     Die Ablaufpläne — der wichtigste Workflow der Verwendung: Liste mit Schrittzahl,
///     Bearbeiten-/Löschen-Dialog mit sortierbarer Schrittliste, und der Ausführen-Dialog
///     mit dem PC-Auswahlmuster der anderen Seiten (Alle / Alle online / Auswahl leeren,
///     Online-Chips). Der Live-Teil zeigt laufende Durchläufe mit Fortschritt.
/// </summary>
[Authorize]
[Route("/ablaufplaene")]
public partial class Plans : LiveComponentBase
{
    // Der Ablaufplan-Editor und das Ausführen-Dialog im breiteren Standard-Dialog
    // (Skript-Bearbeiten-Layout).
    private readonly DialogOptions _wideDialog = new()
    {
        CloseButton = true,
        MaxWidth = MaxWidth.ExtraLarge,
        FullWidth = true
    };

    /// <summary>
    /// Snapshot of all plans for the table. Only LoadDataAsync assigns it, always replacing the
    /// whole list and never editing it in place.
    /// </summary>
    private IReadOnlyList<PlanListItem> _plans = [];
    /// <summary>
    /// Recent runs for the lower table and for the running count in the page header. Like the plan
    /// list, only LoadDataAsync replaces it.
    /// </summary>
    private IReadOnlyList<PlanRunListItem> _runs = [];
    /// <summary>
    /// Choices for the step selector. They are filled only when the editor opens, so a package
    /// added later appears only after the editor is opened again.
    /// </summary>
    private IReadOnlyList<Data.Entities.Package> _packages = [];
    private IReadOnlyList<Data.Entities.Script> _scripts = [];
    /// <summary>
    /// Candidate PCs for the run dialog, already filtered to Active status in OpenRunDialogAsync.
    /// Live reloads do not refresh them.
    /// </summary>
    private IReadOnlyList<DeviceListItem> _devices = [];

    // Ablaufplan-Editor (anlegen/bearbeiten) — öffnet asynchron (lädt Pakete/Skripte).
    private bool _busy;
    /// <summary>
    /// _editorOpen drives the editor dialog's Visible parameter. The fields below hold the unsaved
    /// draft until SavePlanAsync sends it.
    /// </summary>
    private bool _editorOpen;
    private Guid? _editPlanId; // null = neuer Ablaufplan
    private string _editName = "";
    private string? _editDescription;
    /// <summary>
    /// Draft steps in execution order. The list index is the order SavePlanAsync sends, and
    /// MoveStep reorders the list by swapping neighbours.
    /// </summary>
    private readonly List<StepDraft> _editSteps = [];
    /// <summary>
    /// An empty string means nothing is selected and disables the add button. AddStep resets it to
    /// empty after each successful add.
    /// </summary>
    private string _newStepKey = ""; // "p:<PackageId>" oder "s:<ScriptId>"

    // Ausführen-Dialog.
    private bool _runDialogOpen;
    /// <summary>
    /// Plan chosen for the run dialog. It is set together with _runPlanName in OpenRunDialogAsync
    /// and read by StartRunAsync.
    /// </summary>
    private Guid _runPlanId;
    private string _runPlanName = "";
    /// <summary>
    /// Selected device ids. Being a set, it holds each PC at most once, however often the bulk
    /// buttons and checkboxes select it.
    /// </summary>
    private readonly HashSet<Guid> _runDeviceIds = [];

    [Inject] private ILoggerFactory LoggerFactory { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private DeviceService DeviceSvc { get; set; } = default!;
    [Inject] private ScriptService ScriptSvc { get; set; } = default!;
    [Inject] private PackageService PackageSvc { get; set; } = default!;
    [Inject] private PlanService PlanSvc { get; set; } = default!;

    /// <summary>
    /// Logger with a fixed category name. The factory is asked for it again on each access.
    /// </summary>
    private ILogger Log => LoggerFactory.CreateLogger("AlleNo.Plans");

    /// <summary>
    /// Fetches plans first and then runs, one after the other. Packages, scripts and devices are
    /// not part of this reload and keep whatever the dialogs last loaded. Save, delete, start and
    /// cancel also call this directly so the tables show the change at once.
    /// </summary>
    protected override async Task LoadDataAsync()
    {
        _plans = await PlanSvc.GetPlansAsync();
        // The run list is requested with the argument 100. The header's running count is taken
        // from this list alone.
        _runs = await PlanSvc.GetRunsAsync(100);
    }

    /// <summary>
    /// Only job, script, package and plan events trigger a reload; this page ignores every other
    /// UiEventType. Script and package events count because the plan table shows step summaries and
    /// broken-step counts.
    /// </summary>
    protected override bool ShouldReload(UiEvent e) =>
        e.Type is UiEventType.JobUpdated or UiEventType.ScriptChanged or UiEventType.PackageChanged
            or UiEventType.PlanChanged;

    // ------------------------------------------------------------------ Seite

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers passed to the builder are fixed literals that rise in source order.
        // Blazor's diffing matches frames by them, so a newly added frame needs its own unused
        // number.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Ablaufpläne – AlleNo")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "dc-page-head");
        builder.OpenComponent<MudText>(6);
        builder.AddComponentParameter(7, "Typo", Typo.h5);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(b => b.AddContent(9, "Ablaufpläne")));
        builder.CloseComponent();
        // The counts appear only once loading has finished. Example: 3 plans and 2 runs with
        // status Running render "3 Plan/Pläne, 2 laufend".
        if (!IsLoading)
        {
            builder.OpenComponent<MudText>(10);
            builder.AddComponentParameter(11, "Typo", Typo.body2);
            builder.AddComponentParameter(12, "Class", "dc-kpi-hint");
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(14, _plans.Count);
                b.AddContent(15, " Plan/Pläne, ");
                b.AddContent(16, _runs.Count(r => r.Status == PlanRunStatus.Running));
                b.AddContent(17, " laufend");
            }));
            builder.CloseComponent();
        }
        builder.OpenComponent<MudSpacer>(18);
        builder.CloseComponent();
        builder.OpenComponent<MudButton>(20);
        builder.AddComponentParameter(21, "Variant", Variant.Filled);
        builder.AddComponentParameter(22, "Color", Color.Primary);
        builder.AddComponentParameter(23, "StartIcon", Icons.Material.Filled.Add);
        // Null means a new plan. OpenEditorAsync loads packages and scripts before the dialog
        // becomes visible.
        builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditorAsync(null)));
        builder.AddAttribute(25, "ChildContent", (RenderFragment)(b => b.AddContent(26, "Neuer Ablaufplan")));
        builder.CloseComponent();
        builder.CloseElement();

        // While loading, a progress bar takes the place of the tables. The header's new-plan
        // button stays usable.
        if (IsLoading)
        {
            builder.OpenComponent<MudProgressLinear>(27);
            builder.AddComponentParameter(28, "Indeterminate", true);
            builder.AddComponentParameter(29, "Color", Color.Primary);
            builder.CloseComponent();
        }
        else
        {
            // An empty plan list shows an explanatory card instead of an empty table. The run
            // table is checked independently of the plan list.
            if (_plans.Count == 0)
                BuildEmptyState(builder);
            else
                BuildPlanTable(builder);

            if (_runs.Count > 0)
                BuildRunTable(builder);
        }

        // Both dialogs are added on every render, even while loading. Their Visible parameters
        // keep them hidden until a handler sets the flags.
        BuildEditorDialog(builder);
        BuildRunDialog(builder);
    }

    /// <summary>
    /// Card shown when no plan exists. It gives a second way into the editor for a new plan.
    /// </summary>
    private void BuildEmptyState(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(30);
        builder.AddComponentParameter(31, "Elevation", 2);
        builder.AddComponentParameter(32, "Class", "pa-6 mt-2");
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudText>(34);
            b.AddComponentParameter(35, "Typo", Typo.body1);
            b.AddComponentParameter(36, "GutterBottom", true);
            b.AddAttribute(37, "ChildContent", (RenderFragment)(t => t.AddContent(38,
                "Noch keine Ablaufpläne. Ein Ablaufplan fasst mehrere Schritte zusammen, die " +
                "nacheinander auf einem PC laufen — zum Beispiel „Neuer Arbeitsplatz\": " +
                "erst 7-Zip, dann Firefox, dann das Einrichtungsskript. Einmal angelegt, " +
                "lässt er sich auf beliebig viele PCs anwenden.")));
            b.CloseComponent();
            b.OpenComponent<MudButton>(40);
            b.AddComponentParameter(41, "Variant", Variant.Filled);
            b.AddComponentParameter(42, "Color", Color.Primary);
            b.AddComponentParameter(43, "Class", "mt-3");
            b.AddComponentParameter(44, "StartIcon", Icons.Material.Filled.Add);
            b.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditorAsync(null)));
            b.AddAttribute(46, "ChildContent", (RenderFragment)(t => t.AddContent(47, "Ersten Ablaufplan anlegen")));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Plan list with one MudTable row per PlanListItem: name with an optional description, step
    /// count with summary, running count, and the three action buttons.
    /// </summary>
    private void BuildPlanTable(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(48);
        builder.AddComponentParameter(49, "Elevation", 2);
        builder.AddComponentParameter(50, "Class", "pa-4 mt-2");
        builder.AddAttribute(51, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudTable<PlanListItem>>(52);
            b.AddComponentParameter(53, "Items", _plans);
            b.AddComponentParameter(54, "Dense", true);
            b.AddComponentParameter(55, "Hover", true);
            b.AddComponentParameter(56, "Elevation", 0);
            b.AddComponentParameter(57, "Class", "dc-compact-table");
            b.AddAttribute(58, "HeaderContent", (RenderFragment)(h =>
            {
                // AddHeader uses three sequence numbers per header (cell, child content, text), so
                // the calls are spaced four apart: 59, 63, 67, 71. The last call passes null and
                // uses only 71, leaving 72 free for the row template.
                AddHeader(h, 59, "Name");
                AddHeader(h, 63, "Schritte");
                AddHeader(h, 67, "Läuft gerade");
                AddHeader(h, 71, null);
            }));
            // MudTable calls this RenderFragment<PlanListItem> once per item with that item as
            // context. Every lambda inside closes over that same context.
            b.AddAttribute(72, "RowTemplate", (RenderFragment<PlanListItem>)(context => row =>
            {
                row.OpenComponent<MudTd>(73);
                row.AddComponentParameter(74, "DataLabel", "Name");
                row.AddAttribute(75, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenElement(76, "b");
                    c.AddContent(77, context.Name);
                    c.CloseElement();
                    if (!string.IsNullOrWhiteSpace(context.Description))
                    {
                        c.OpenComponent<MudText>(78);
                        c.AddComponentParameter(79, "Typo", Typo.caption);
                        c.AddAttribute(80, "ChildContent", (RenderFragment)(t => t.AddContent(81, context.Description)));
                        c.CloseComponent();
                    }
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(83);
                row.AddComponentParameter(84, "DataLabel", "Schritte");
                row.AddAttribute(85, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<MudText>(86);
                    c.AddComponentParameter(87, "Typo", Typo.body2);
                    c.AddAttribute(88, "ChildContent", (RenderFragment)(t =>
                    {
                        t.AddContent(89, context.StepCount);
                        t.AddContent(90, ": ");
                        t.AddContent(91, context.StepSummary);
                    }));
                    c.CloseComponent();
                    // The red chip appears only when at least one step points to something that
                    // can no longer be deployed. Its count comes straight from BrokenStepCount.
                    if (context.BrokenStepCount > 0)
                    {
                        c.OpenComponent<MudTooltip>(92);
                        c.AddComponentParameter(93, "Text",
                            "Zu diesen Schritten gibt es kein verteilbares Paket bzw. Skript mehr (gelöscht oder keine freigegebene Version). Der Plan hält dort an.");
                        c.AddAttribute(94, "ChildContent", (RenderFragment)(t =>
                        {
                            t.OpenComponent<MudChip<string>>(95);
                            t.AddComponentParameter(96, "Size", Size.Small);
                            t.AddComponentParameter(97, "Color", Color.Error);
                            t.AddAttribute(98, "ChildContent", (RenderFragment)(chip =>
                            {
                                chip.AddContent(99, context.BrokenStepCount);
                                chip.AddContent(100, " Schritt(e) nicht ausführbar");
                            }));
                            t.CloseComponent();
                        }));
                        c.CloseComponent();
                    }
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(102);
                row.AddComponentParameter(103, "DataLabel", "Läuft gerade");
                // Zero shows a dash; otherwise, for example, RunningCount 4 shows "4 PC(s)".
                row.AddAttribute(104, "ChildContent", (RenderFragment)(c =>
                    c.AddContent(105, context.RunningCount == 0 ? "—" : $"{context.RunningCount} PC(s)")));
                row.CloseComponent();

                row.OpenComponent<MudTd>(107);
                row.AddComponentParameter(108, "Style", "text-align:right; white-space:nowrap;");
                row.AddAttribute(109, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<MudTooltip>(110);
                    c.AddComponentParameter(111, "Text", "Auf PCs anwenden");
                    c.AddAttribute(112, "ChildContent", (RenderFragment)(t =>
                    {
                        t.OpenComponent<MudIconButton>(113);
                        t.AddComponentParameter(114, "Icon", Icons.Material.Filled.PlayArrow);
                        t.AddComponentParameter(115, "Size", Size.Small);
                        t.AddComponentParameter(116, "Color", Color.Primary);
                        // Run and delete are disabled while _busy is set. The edit button below
                        // has no Disabled binding and stays clickable.
                        t.AddComponentParameter(117, "Disabled", _busy);
                        // The run dialog loads the device list again on each open, so the PC
                        // choice reflects the state at the moment of the click.
                        t.AddComponentParameter(118, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenRunDialogAsync(context)));
                        t.CloseComponent();
                    }));
                    c.CloseComponent();

                    c.OpenComponent<MudTooltip>(120);
                    c.AddComponentParameter(121, "Text", "Bearbeiten");
                    c.AddAttribute(122, "ChildContent", (RenderFragment)(t =>
                    {
                        t.OpenComponent<MudIconButton>(123);
                        t.AddComponentParameter(124, "Icon", Icons.Material.Filled.Edit);
                        t.AddComponentParameter(125, "Size", Size.Small);
                        t.AddComponentParameter(126, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditorAsync(context.Id)));
                        t.CloseComponent();
                    }));
                    c.CloseComponent();

                    c.OpenComponent<MudTooltip>(128);
                    c.AddComponentParameter(129, "Text", "Löschen");
                    c.AddAttribute(130, "ChildContent", (RenderFragment)(t =>
                    {
                        t.OpenComponent<MudIconButton>(131);
                        t.AddComponentParameter(132, "Icon", Icons.Material.Filled.Delete);
                        t.AddComponentParameter(133, "Size", Size.Small);
                        t.AddComponentParameter(134, "Color", Color.Error);
                        t.AddComponentParameter(135, "Disabled", _busy);
                        // The click calls DeletePlanAsync directly. The service's result tuple
                        // decides whether a success or a warning is shown.
                        t.AddComponentParameter(136, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeletePlanAsync(context)));
                        t.CloseComponent();
                    }));
                    c.CloseComponent();
                }));
                row.CloseComponent();
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Run list with one row per PlanRunListItem: plan, PC link, step progress, status chip with an
    /// optional note, relative start time and, for running entries, a cancel button.
    /// </summary>
    private void BuildRunTable(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(137);
        builder.AddComponentParameter(138, "Elevation", 2);
        builder.AddComponentParameter(139, "Class", "pa-4 mt-3");
        builder.AddAttribute(140, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudText>(141);
            b.AddComponentParameter(142, "Typo", Typo.h6);
            b.AddComponentParameter(143, "GutterBottom", true);
            b.AddAttribute(144, "ChildContent", (RenderFragment)(t => t.AddContent(145, "Durchläufe")));
            b.CloseComponent();

            b.OpenComponent<MudTable<PlanRunListItem>>(147);
            b.AddComponentParameter(148, "Items", _runs);
            b.AddComponentParameter(149, "Dense", true);
            b.AddComponentParameter(150, "Hover", true);
            b.AddComponentParameter(151, "Elevation", 0);
            b.AddComponentParameter(152, "Class", "dc-compact-table");
            b.AddAttribute(153, "HeaderContent", (RenderFragment)(h =>
            {
                // The headers are again spaced four sequence numbers apart, from 154 to 170. The
                // final null header uses only 174.
                AddHeader(h, 154, "Plan");
                AddHeader(h, 158, "PC");
                AddHeader(h, 162, "Fortschritt");
                AddHeader(h, 166, "Stand");
                AddHeader(h, 170, "Gestartet");
                AddHeader(h, 174, null);
            }));
            b.AddAttribute(175, "RowTemplate", (RenderFragment<PlanRunListItem>)(context => row =>
            {
                row.OpenComponent<MudTd>(176);
                row.AddComponentParameter(177, "DataLabel", "Plan");
                row.AddAttribute(178, "ChildContent", (RenderFragment)(c => c.AddContent(179, context.PlanName)));
                row.CloseComponent();

                row.OpenComponent<MudTd>(181);
                row.AddComponentParameter(182, "DataLabel", "PC");
                row.AddAttribute(183, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<MudLink>(184);
                    // The PC cell links to that device's page, built from its id.
                    c.AddComponentParameter(185, "Href", $"/computer/{context.DeviceId}");
                    c.AddComponentParameter(186, "Typo", Typo.body2);
                    c.AddAttribute(187, "ChildContent", (RenderFragment)(t => t.AddContent(188, context.DeviceName)));
                    c.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(190);
                row.AddComponentParameter(191, "DataLabel", "Fortschritt");
                row.AddAttribute(192, "ChildContent", (RenderFragment)(c =>
                {
                    // Progress reads "Schritt 2 von 5" for CurrentStepOrder 2 and TotalSteps 5. A
                    // caption with the failed count follows only when FailedSteps is above zero.
                    c.AddContent(193, "Schritt ");
                    c.AddContent(194, context.CurrentStepOrder);
                    c.AddContent(195, " von ");
                    c.AddContent(196, context.TotalSteps);
                    if (context.FailedSteps > 0)
                    {
                        c.OpenComponent<MudText>(197);
                        c.AddComponentParameter(198, "Typo", Typo.caption);
                        c.AddAttribute(199, "ChildContent", (RenderFragment)(t =>
                        {
                            t.AddContent(200, context.FailedSteps);
                            t.AddContent(201, " übersprungen (fehlgeschlagen)");
                        }));
                        c.CloseComponent();
                    }
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(203);
                row.AddComponentParameter(204, "DataLabel", "Stand");
                row.AddAttribute(205, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<MudChip<string>>(206);
                    c.AddComponentParameter(207, "Size", Size.Small);
                    // Colour and text both come from the status through RunColor and RunLabel. A
                    // status these switches do not name still renders, with the default colour and
                    // its enum name.
                    c.AddComponentParameter(208, "Color", RunColor(context.Status));
                    c.AddAttribute(209, "ChildContent", (RenderFragment)(t => t.AddContent(210, RunLabel(context.Status))));
                    c.CloseComponent();
                    if (!string.IsNullOrWhiteSpace(context.Note))
                    {
                        c.OpenComponent<MudText>(211);
                        c.AddComponentParameter(212, "Typo", Typo.caption);
                        c.AddAttribute(213, "ChildContent", (RenderFragment)(t => t.AddContent(214, context.Note)));
                        c.CloseComponent();
                    }
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(216);
                row.AddComponentParameter(217, "DataLabel", "Gestartet");
                row.AddAttribute(218, "ChildContent", (RenderFragment)(c => c.AddContent(219, UiHelpers.RelativeTime(context.StartedAtUtc))));
                row.CloseComponent();

                row.OpenComponent<MudTd>(221);
                row.AddComponentParameter(222, "Style", "text-align:right;");
                row.AddAttribute(223, "ChildContent", (RenderFragment)(c =>
                {
                    // Only running entries get a cancel button. For any other status the lambda
                    // returns before adding anything, so the cell stays empty.
                    if (context.Status != PlanRunStatus.Running) return;
                    c.OpenComponent<MudTooltip>(224);
                    c.AddComponentParameter(225, "Text", "Durchlauf abbrechen (der laufende Schritt wird nach Möglichkeit mit abgebrochen)");
                    c.AddAttribute(226, "ChildContent", (RenderFragment)(t =>
                    {
                        t.OpenComponent<MudIconButton>(227);
                        t.AddComponentParameter(228, "Icon", Icons.Material.Filled.Cancel);
                        t.AddComponentParameter(229, "Size", Size.Small);
                        t.AddComponentParameter(230, "Color", Color.Warning);
                        t.AddComponentParameter(231, "Disabled", _busy);
                        // Cancels by run id. The run list is reloaded afterwards, whether or not
                        // the service reported success.
                        t.AddComponentParameter(232, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CancelRunAsync(context.Id)));
                        t.CloseComponent();
                    }));
                    c.CloseComponent();
                }));
                row.CloseComponent();
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The editor dialog serves new and existing plans alike. The title switches on _editPlanId,
    /// and the body holds name, description, the step table and the add-step row.
    /// </summary>
    private void BuildEditorDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(233);
        builder.AddComponentParameter(234, "Options", _wideDialog);
        builder.AddComponentParameter(235, "Visible", _editorOpen);
        // Hand-written two-way binding: MudDialog reports visibility changes, such as a click on
        // the close button, back into _editorOpen so the next render keeps the dialog closed.
        builder.AddComponentParameter(236, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (bool v) => _editorOpen = v));
        builder.AddAttribute(237, "TitleContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudText>(238);
            b.AddComponentParameter(239, "Typo", Typo.h6);
            b.AddAttribute(240, "ChildContent", (RenderFragment)(t =>
                t.AddContent(241, _editPlanId is null ? "Neuer Ablaufplan" : "Ablaufplan bearbeiten")));
            b.CloseComponent();
        }));
        builder.AddAttribute(242, "DialogContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudTextField<string>>(243);
            b.AddComponentParameter(244, "Label", "Name");
            // Immediate makes the field push every keystroke into _editName rather than only on
            // change, so the name is current when Save is clicked.
            b.AddComponentParameter(245, "Immediate", true);
            b.AddComponentParameter(246, "Variant", Variant.Outlined);
            // Input length is capped by the PlanService.MaxNameLength constant.
            b.AddComponentParameter(247, "MaxLength", PlanService.MaxNameLength);
            b.AddComponentParameter(248, "Class", "mb-3");
            b.AddComponentParameter(249, "Placeholder", "z. B. Neuer Arbeitsplatz");
            b.AddComponentParameter(250, "Value", _editName);
            b.AddComponentParameter(251, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => _editName = v));
            b.CloseComponent();

            b.OpenComponent<MudTextField<string>>(253);
            b.AddComponentParameter(254, "Label", "Beschreibung (optional)");
            b.AddComponentParameter(255, "Immediate", true);
            b.AddComponentParameter(256, "Variant", Variant.Outlined);
            b.AddComponentParameter(257, "Class", "mb-4");
            // The description starts as null for new plans and is saved as whatever the field last
            // reported.
            b.AddComponentParameter(258, "Value", _editDescription);
            b.AddComponentParameter(259, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => _editDescription = v));
            b.CloseComponent();

            b.OpenComponent<MudText>(261);
            b.AddComponentParameter(262, "Typo", Typo.subtitle2);
            b.AddComponentParameter(263, "GutterBottom", true);
            b.AddAttribute(264, "ChildContent", (RenderFragment)(t => t.AddContent(265, "Schritte (laufen in dieser Reihenfolge)")));
            b.CloseComponent();

            // With no steps, an info hint replaces the table. Saving is not blocked here, because
            // the Save button depends only on _busy.
            if (_editSteps.Count == 0)
            {
                b.OpenComponent<MudAlert>(266);
                b.AddComponentParameter(267, "Severity", Severity.Info);
                b.AddComponentParameter(268, "Dense", true);
                b.AddComponentParameter(269, "Class", "mb-3");
                b.AddAttribute(270, "ChildContent", (RenderFragment)(t =>
                    t.AddContent(271, "Noch keine Schritte. Unten ein Paket oder Skript wählen und hinzufügen.")));
                b.CloseComponent();
            }
            else
            {
                b.OpenComponent<MudSimpleTable>(272);
                b.AddComponentParameter(273, "Dense", true);
                b.AddComponentParameter(274, "Striped", true);
                b.AddComponentParameter(275, "Class", "mb-3");
                // BuildStepRows supplies the rows. Its sequence numbers 277 to 316 fill the gap
                // between this component and the add-step row below.
                b.AddAttribute(276, "ChildContent", (RenderFragment)BuildStepRows);
                b.CloseComponent();
            }

            b.OpenElement(317, "div");
            b.AddAttribute(318, "style", "display:flex; gap:8px; align-items:center; flex-wrap:wrap;");
            // The select's values follow the _newStepKey format: "p:" plus the id for packages and
            // "s:" plus the id for scripts. AddStep decodes them.
            b.OpenComponent<MudSelect<string>>(319);
            b.AddComponentParameter(320, "Label", "Schritt hinzufügen");
            b.AddComponentParameter(321, "Variant", Variant.Outlined);
            b.AddComponentParameter(322, "Dense", true);
            b.AddComponentParameter(323, "Style", "min-width:320px;");
            b.AddComponentParameter(324, "Value", _newStepKey);
            b.AddComponentParameter(325, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => _newStepKey = v));
            b.AddAttribute(326, "ChildContent", (RenderFragment)(items =>
            {
                // Packages are listed before scripts. Both lists come from the last
                // OpenEditorAsync call.
                foreach (var package in _packages)
                {
                    items.OpenComponent<MudSelectItem<string>>(327);
                    items.AddComponentParameter(328, "Value", $"p:{package.Id}");
                    items.AddAttribute(329, "ChildContent", (RenderFragment)(t =>
                    {
                        t.AddContent(330, "Paket: ");
                        t.AddContent(331, package.Name);
                    }));
                    items.CloseComponent();
                }
                foreach (var script in _scripts)
                {
                    items.OpenComponent<MudSelectItem<string>>(332);
                    items.AddComponentParameter(333, "Value", $"s:{script.Id}");
                    items.AddAttribute(334, "ChildContent", (RenderFragment)(t =>
                    {
                        t.AddContent(335, "Skript: ");
                        t.AddContent(336, script.Name);
                    }));
                    items.CloseComponent();
                }
            }));
            b.CloseComponent();

            b.OpenComponent<MudButton>(338);
            b.AddComponentParameter(339, "Variant", Variant.Filled);
            b.AddComponentParameter(340, "Size", Size.Small);
            b.AddComponentParameter(341, "StartIcon", Icons.Material.Filled.Add);
            // The add button stays disabled until an item is picked, and AddStep clears the key
            // again after adding.
            b.AddComponentParameter(342, "Disabled", string.IsNullOrEmpty(_newStepKey));
            b.AddComponentParameter(343, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddStep));
            b.AddAttribute(344, "ChildContent", (RenderFragment)(t => t.AddContent(345, "Hinzufügen")));
            b.CloseComponent();
            b.CloseElement();

            b.OpenComponent<MudText>(347);
            b.AddComponentParameter(348, "Typo", Typo.caption);
            b.AddComponentParameter(349, "Class", "mt-3");
            b.AddComponentParameter(350, "Style", "display:block;");
            b.AddAttribute(351, "ChildContent", (RenderFragment)(t =>
            {
                t.AddContent(352, "Paketschritte verteilen immer die ");
                // AddMarkupContent inserts the literal as raw HTML, which is how the bold tag
                // renders. Only fixed text goes through it here.
                t.AddMarkupContent(353,
                    "<b>neueste freigegebene Version</b> — welche das ist, entscheidet sich erst beim Start. " +
                    "So bleibt ein Plan wie „Neuer Arbeitsplatz\" auch nach dem nächsten Herstellerrelease richtig.");
            }));
            b.CloseComponent();
        }));
        builder.AddAttribute(354, "DialogActions", (RenderFragment)(b =>
        {
            b.OpenComponent<MudButton>(355);
            // Cancel only hides the dialog. The draft fields keep their values until
            // OpenEditorAsync clears them on the next open.
            b.AddComponentParameter(356, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _editorOpen = false));
            b.AddAttribute(357, "ChildContent", (RenderFragment)(t => t.AddContent(358, "Abbrechen")));
            b.CloseComponent();

            b.OpenComponent<MudButton>(360);
            b.AddComponentParameter(361, "Variant", Variant.Filled);
            b.AddComponentParameter(362, "Color", Color.Primary);
            b.AddComponentParameter(363, "Disabled", _busy);
            b.AddComponentParameter(364, "StartIcon", Icons.Material.Filled.Save);
            // Save is disabled while _busy is set by a running write.
            b.AddComponentParameter(365, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePlanAsync));
            b.AddAttribute(366, "ChildContent", (RenderFragment)(t => t.AddContent(367, "Speichern")));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the step table body: each draft becomes one row with position, icon and label, the
    /// continue-on-error checkbox, and the move and remove buttons. No row key is set, so Blazor
    /// matches rows by position. Every cell is rebuilt from _editSteps on each render, so a moved
    /// or removed draft is shown with its new data.
    /// </summary>
    private void BuildStepRows(RenderTreeBuilder b)
    {
        // Header row written as raw markup, with a fixed width for the position column.
        b.AddMarkupContent(277, "<thead><tr><th style=\"width:40px;\">#</th><th>Schritt</th><th>Bei Fehler</th><th></th></tr></thead>");
        b.OpenElement(278, "tbody");
        for (int i = 0; i < _editSteps.Count; i++)
        {
            // A for-loop's i is a single variable shared by all iterations. Lambdas capturing it
            // directly would all see the final count when clicked, so each row copies it into
            // index.
            int index = i;
            StepDraft step = _editSteps[index];
            b.OpenElement(279, "tr");

            b.OpenElement(280, "td");
            // Positions are shown one-based: the draft at index 0 displays 1.
            b.AddContent(281, index + 1);
            b.CloseElement();

            b.OpenElement(283, "td");
            b.OpenComponent<MudIcon>(284);
            // IsScript picks the icon: a terminal for script steps, a box for package steps.
            b.AddComponentParameter(285, "Icon", step.IsScript ? Icons.Material.Filled.Terminal : Icons.Material.Filled.Inventory2);
            b.AddComponentParameter(286, "Size", Size.Small);
            b.AddComponentParameter(287, "Style", "vertical-align:text-bottom; margin-right:6px; opacity:.7;");
            b.CloseComponent();
            b.AddContent(289, step.Label);
            b.CloseElement();

            b.OpenElement(291, "td");
            b.OpenComponent<MudCheckBox<bool>>(292);
            b.AddComponentParameter(293, "Dense", true);
            b.AddComponentParameter(294, "Value", step.ContinueOnError);
            // The checkbox writes straight into the captured StepDraft. That is why
            // ContinueOnError has a setter while the ids are init-only.
            b.AddComponentParameter(295, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool v) => step.ContinueOnError = v));
            b.AddComponentParameter(296, "Label", "trotzdem weiter");
            b.CloseComponent();
            b.CloseElement();

            b.OpenElement(298, "td");
            b.AddAttribute(299, "style", "text-align:right; white-space:nowrap;");
            b.OpenComponent<MudIconButton>(300);
            b.AddComponentParameter(301, "Icon", Icons.Material.Filled.ArrowUpward);
            b.AddComponentParameter(302, "Size", Size.Small);
            // Up is disabled on the first row and down on the last, matching the range check in
            // MoveStep.
            b.AddComponentParameter(303, "Disabled", index == 0);
            b.AddComponentParameter(304, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveStep(index, -1)));
            b.CloseComponent();
            b.OpenComponent<MudIconButton>(306);
            b.AddComponentParameter(307, "Icon", Icons.Material.Filled.ArrowDownward);
            b.AddComponentParameter(308, "Size", Size.Small);
            b.AddComponentParameter(309, "Disabled", index == _editSteps.Count - 1);
            b.AddComponentParameter(310, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveStep(index, 1)));
            b.CloseComponent();
            b.OpenComponent<MudIconButton>(312);
            b.AddComponentParameter(313, "Icon", Icons.Material.Filled.Delete);
            b.AddComponentParameter(314, "Size", Size.Small);
            b.AddComponentParameter(315, "Color", Color.Error);
            // Removes the draft at the captured index. The next render rebuilds every row with
            // fresh indices, so later clicks use the new positions.
            b.AddComponentParameter(316, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _editSteps.RemoveAt(index)));
            b.CloseComponent();
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Run dialog: a title with the plan name, bulk selection buttons, a scrollable checkbox list
    /// of devices with online chips, and actions that start the plan on the selection.
    /// </summary>
    private void BuildRunDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(369);
        builder.AddComponentParameter(370, "Options", _wideDialog);
        builder.AddComponentParameter(371, "Visible", _runDialogOpen);
        builder.AddComponentParameter(372, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (bool v) => _runDialogOpen = v));
        builder.AddAttribute(373, "TitleContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudText>(374);
            b.AddComponentParameter(375, "Typo", Typo.h6);
            b.AddAttribute(376, "ChildContent", (RenderFragment)(t =>
            {
                t.AddContent(377, "„");
                t.AddContent(378, _runPlanName);
                t.AddContent(379, "\" auf PCs anwenden");
            }));
            b.CloseComponent();
        }));
        builder.AddAttribute(380, "DialogContent", (RenderFragment)(b =>
        {
            // With no eligible devices, only an info alert is shown and the rest of the body is
            // skipped. The start button stays disabled because OpenRunDialogAsync cleared the
            // selection.
            if (_devices.Count == 0)
            {
                b.OpenComponent<MudAlert>(381);
                b.AddComponentParameter(382, "Severity", Severity.Info);
                b.AddAttribute(383, "ChildContent", (RenderFragment)(t =>
                    t.AddContent(384, "Keine PCs verfügbar, die Aufträge annehmen können.")));
                b.CloseComponent();
                return;
            }

            b.OpenElement(385, "div");
            b.AddAttribute(386, "style", "display:flex; gap:8px; margin-bottom:8px; flex-wrap:wrap;");
            b.OpenComponent<MudButton>(387);
            b.AddComponentParameter(388, "Size", Size.Small);
            b.AddComponentParameter(389, "Variant", Variant.Outlined);
            // "Alle" and "Alle online" replace the current selection through SelectDevices rather
            // than adding to it.
            b.AddComponentParameter(390, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectDevices(_devices)));
            b.AddAttribute(391, "ChildContent", (RenderFragment)(t => t.AddContent(392, "Alle")));
            b.CloseComponent();
            b.OpenComponent<MudButton>(394);
            b.AddComponentParameter(395, "Size", Size.Small);
            b.AddComponentParameter(396, "Variant", Variant.Outlined);
            b.AddComponentParameter(397, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectDevices(_devices.Where(d => d.IsOnline))));
            b.AddAttribute(398, "ChildContent", (RenderFragment)(t => t.AddContent(399, "Alle online")));
            b.CloseComponent();
            b.OpenComponent<MudButton>(401);
            b.AddComponentParameter(402, "Size", Size.Small);
            b.AddComponentParameter(403, "Variant", Variant.Text);
            b.AddComponentParameter(404, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _runDeviceIds.Clear()));
            b.AddAttribute(405, "ChildContent", (RenderFragment)(t => t.AddContent(406, "Auswahl leeren")));
            b.CloseComponent();
            b.CloseElement();

            b.OpenElement(408, "div");
            b.AddAttribute(409, "style", "max-height:260px; overflow:auto;");
            foreach (var device in _devices)
            {
                Guid deviceId = device.Id;
                b.OpenComponent<MudCheckBox<bool>>(410);
                b.AddComponentParameter(411, "Dense", true);
                // The checked state is read from the set on every render, so the bulk buttons and
                // single toggles always agree.
                b.AddComponentParameter(412, "Value", _runDeviceIds.Contains(deviceId));
                b.AddComponentParameter(413, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool v) => ToggleDevice(deviceId, v)));
                b.AddAttribute(414, "ChildContent", (RenderFragment)(t =>
                {
                    t.AddContent(415, device.Name);
                    t.OpenComponent<MudChip<string>>(417);
                    t.AddComponentParameter(418, "Size", Size.Small);
                    t.AddComponentParameter(419, "Color", device.IsOnline ? Color.Success : Color.Default);
                    t.AddAttribute(420, "ChildContent", (RenderFragment)(chip =>
                        chip.AddContent(421, device.IsOnline ? "online" : "offline")));
                    t.CloseComponent();
                }));
                b.CloseComponent();
            }
            b.CloseElement();

            b.OpenComponent<MudText>(423);
            b.AddComponentParameter(424, "Typo", Typo.caption);
            b.AddComponentParameter(425, "Class", "mt-2");
            b.AddComponentParameter(426, "Style", "display:block;");
            b.AddAttribute(427, "ChildContent", (RenderFragment)(t => t.AddContent(428,
                "Die Schritte laufen nacheinander: Der nächste startet erst, wenn der vorige " +
                "abgeschlossen ist. Offline gewählte PCs beginnen, sobald sie sich melden.")));
            b.CloseComponent();
        }));
        builder.AddAttribute(429, "DialogActions", (RenderFragment)(b =>
        {
            b.OpenComponent<MudButton>(430);
            b.AddComponentParameter(431, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _runDialogOpen = false));
            b.AddAttribute(432, "ChildContent", (RenderFragment)(t => t.AddContent(433, "Abbrechen")));
            b.CloseComponent();

            b.OpenComponent<MudButton>(435);
            b.AddComponentParameter(436, "Variant", Variant.Filled);
            b.AddComponentParameter(437, "Color", Color.Primary);
            b.AddComponentParameter(438, "StartIcon", Icons.Material.Filled.PlayArrow);
            // Starting needs at least one selected PC and no write in progress. The label shows
            // the count: 3 selected PCs render "Auf 3 PC(s) anwenden".
            b.AddComponentParameter(439, "Disabled", _busy || _runDeviceIds.Count == 0);
            b.AddComponentParameter(440, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartRunAsync));
            b.AddAttribute(441, "ChildContent", (RenderFragment)(t =>
            {
                t.AddContent(442, "Auf ");
                t.AddContent(443, _runDeviceIds.Count);
                t.AddContent(444, " PC(s) anwenden");
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits one table header cell using sequence, sequence + 1 and sequence + 2, which is why
    /// callers space their calls four apart. A null text produces an empty cell, used above the
    /// action columns.
    /// </summary>
    private static void AddHeader(RenderTreeBuilder builder, int sequence, string? text)
    {
        builder.OpenComponent<MudTh>(sequence);
        if (text != null)
            builder.AddAttribute(sequence + 1, "ChildContent", (RenderFragment)(t => t.AddContent(sequence + 2, text)));
        builder.CloseComponent();
    }

    // ---------------------------------------------------------------- Editor

    private Task OpenEditorAsync(Guid? planId) => RunExclusiveAsync(async () =>
    {
        // Loads the selector data first, then resets the draft, then fills it from the stored plan
        // or with empty values. The dialog opens only at the end, so a failure part-way leaves it
        // closed.
        try
        {
            _packages = await PackageSvc.GetPackagesAsync();
            // Scripts are requested with the argument true. The result forms the script half of
            // the step selector.
            _scripts = await ScriptSvc.GetScriptsAsync(true);
            _editSteps.Clear();
            _newStepKey = "";
            _editPlanId = planId;
            // The pattern match yields a non-null id only for existing plans.
            if (planId is { } id)
            {
                Plan? plan = await PlanSvc.GetPlanAsync(id);
                // A plan that no longer exists shows an error and returns before _editorOpen is
                // set, so the dialog stays closed. The steps were already cleared above.
                if (plan == null)
                {
                    Snackbar.Add("Dieser Ablaufplan existiert nicht mehr.", Severity.Error);
                    return;
                }
                _editName = plan.Name;
                _editDescription = plan.Description;
                // Each stored step becomes a draft, in the order plan.Steps yields them. The label
                // falls back from the package name to the script name to "(entfernt)" when neither
                // is present.
                foreach (var s in plan.Steps)
                    _editSteps.Add(new()
                    {
                        PackageId = s.PackageId,
                        ScriptId = s.ScriptId,
                        Label = s.Package?.Name ?? s.Script?.Name ?? "(entfernt)",
                        ContinueOnError = s.ContinueOnError
                    });
            }
            else
            {
                _editName = "";
                _editDescription = null;
            }
            _editorOpen = true;
        }
        catch (Exception ex)
        {
            // A failure in any of the loads is logged with the plan id, shown as a snackbar, and
            // forces the dialog closed.
            Log.LogError(ex, "Ablaufplan-Editor konnte nicht geöffnet werden (Plan {PlanId}).", planId);
            Snackbar.Add("Der Editor konnte nicht geöffnet werden: " + ex.Message, Severity.Error);
            _editorOpen = false;
        }
    });

    /// <summary>Fügt den im Auswahlfeld gewählten Paket- oder Skriptschritt ans Ende.</summary>
    private void AddStep()
    {
        // Decodes _newStepKey. A key starting with "s:" becomes a script step and any other key a
        // package step. The text after the first two characters must parse as a Guid, or nothing
        // changes and the key stays selected. Example: "s:" plus a script id gives ScriptId set
        // and PackageId null.
        if (string.IsNullOrEmpty(_newStepKey)) return;
        bool isScript = _newStepKey.StartsWith("s:", StringComparison.Ordinal);
        if (!Guid.TryParse(_newStepKey[2..], out var id)) return;

        // The label is looked up in the lists loaded when the editor opened, and an id not found
        // there gets "?". Nothing here checks for duplicates, so the same package or script can be
        // added several times.
        string? label = isScript ? _scripts.FirstOrDefault(s => s.Id == id)?.Name : _packages.FirstOrDefault(p => p.Id == id)?.Name;
        _editSteps.Add(new()
        {
            PackageId = isScript ? null : id,
            ScriptId = isScript ? id : null,
            Label = label ?? "?"
        });
        // Clearing the key disables the add button until the next choice.
        _newStepKey = "";
    }

    private void MoveStep(int index, int delta)
    {
        // Example: index 2 with delta -1 gives target 1, and the two drafts swap places. A target
        // outside 0 to Count - 1 leaves the list unchanged.
        int target = index + delta;
        if (target < 0 || target >= _editSteps.Count) return;
        (_editSteps[target], _editSteps[index]) = (_editSteps[index], _editSteps[target]);
    }

    private Task SavePlanAsync() => RunExclusiveAsync(async () =>
    {
        // While _busy is set, the Save, run, delete and cancel buttons are disabled.
        _busy = true;
        try
        {
            // Drafts are mapped to PlanStepDraft in list order, so the editor's order is what gets
            // saved. Labels are for display only and are not sent.
            await PlanSvc.SavePlanAsync(_editPlanId, _editName, _editDescription,
                [.. _editSteps.Select(s => new PlanStepDraft(s.PackageId, s.ScriptId, s.ContinueOnError))]);
            // The editor closes only after a successful save. On failure it stays open with the
            // draft intact.
            _editorOpen = false;
            Snackbar.Add("Ablaufplan gespeichert.", Severity.Success);
            await LoadDataAsync();
        }
        catch (ArgumentException ex)
        {
            // ArgumentException messages are shown unchanged as a warning, without logging. Any
            // other exception is logged and shown as an error.
            Snackbar.Add(ex.Message, Severity.Warning);
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Ablaufplan speichern fehlgeschlagen (Plan {PlanId}).", _editPlanId);
            Snackbar.Add("Speichern fehlgeschlagen: " + ex.Message, Severity.Error);
        }
        finally
        {
            // Reset in finally so the buttons come back even when the save threw.
            _busy = false;
        }
    });

    private Task DeletePlanAsync(PlanListItem plan) => RunExclusiveAsync(async () =>
    {
        _busy = true;
        try
        {
            (bool ok, string? error) = await PlanSvc.DeletePlanAsync(plan.Id);
            // On success the message names the plan. Otherwise the service's error text is shown
            // as a warning, or a generic message when the service gave none.
            Snackbar.Add(ok ? $"Ablaufplan „{plan.Name}" + "“ gelöscht." : error ?? "Löschen nicht möglich.",
                ok ? Severity.Success : Severity.Warning);
            // The lists are reloaded whether or not the delete succeeded.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Ablaufplan löschen fehlgeschlagen (Plan {PlanId}).", plan.Id);
            Snackbar.Add("Löschen fehlgeschlagen: " + ex.Message, Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    });

    // ------------------------------------------------------------- Ausführen

    private Task OpenRunDialogAsync(PlanListItem plan) => RunExclusiveAsync(async () =>
    {
        try
        {
            // The selection is emptied on every open, so an earlier choice never carries over to
            // the next run.
            _runPlanId = plan.Id;
            _runPlanName = plan.Name;
            _runDeviceIds.Clear();
            // Devices are fetched with the argument false and then reduced to those with status
            // Active. Active PCs that are offline remain selectable.
            _devices = (await DeviceSvc.GetDevicesAsync(false)).Where(d => d.Status == AlleNo.Shared.Enums.DeviceStatus.Active).ToList();
            _runDialogOpen = true;
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Ausfuehren-Dialog konnte nicht geoeffnet werden (Plan {PlanId}).", plan.Id);
            Snackbar.Add("Der Dialog konnte nicht geöffnet werden: " + ex.Message, Severity.Error);
            _runDialogOpen = false;
        }
    });

    /// <summary>
    /// Replaces the selection with the given devices. An empty sequence, such as "Alle online" with
    /// no PC online, clears it.
    /// </summary>
    private void SelectDevices(IEnumerable<DeviceListItem> devices)
    {
        _runDeviceIds.Clear();
        foreach (var d in devices)
            _runDeviceIds.Add(d.Id);
    }

    /// <summary>
    /// Checkbox handler. Adding an id that is already present, or removing one that is missing,
    /// leaves the set unchanged.
    /// </summary>
    private void ToggleDevice(Guid deviceId, bool selected)
    {
        if (selected)
            _runDeviceIds.Add(deviceId);
        else
            _runDeviceIds.Remove(deviceId);
    }

    private Task StartRunAsync() => RunExclusiveAsync(async () =>
    {
        _busy = true;
        try
        {
            // The selection is copied into an array for the call.
            PlanService.StartResult result = await PlanSvc.StartAsync(_runPlanId, _runDeviceIds.ToArray());
            _runDialogOpen = false;
            _runDeviceIds.Clear();
            // With Skipped 0, the message gives only the started count. With, for example, Started
            // 4 and Skipped 1, it also names the skipped count and SkipReason. Both cases use
            // success severity.
            Snackbar.Add(
                result.Skipped == 0
                    ? $"Ablaufplan auf {result.Started} PC(s) gestartet."
                    : $"Ablaufplan auf {result.Started} PC(s) gestartet; {result.Skipped} übersprungen ({result.SkipReason}).",
                Severity.Success);
            await LoadDataAsync();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // For these two exception types the message is shown as an error, and the dialog stays
            // open with its selection.
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    });

    private Task CancelRunAsync(Guid runId) => RunExclusiveAsync(async () =>
    {
        _busy = true;
        try
        {
            // A false result shows no message. The reload still runs, so the table shows the
            // current state.
            bool ok = await PlanSvc.CancelRunAsync(runId);
            if (ok)
                Snackbar.Add("Durchlauf abgebrochen.", Severity.Info);
            await LoadDataAsync();
        }
        finally
        {
            _busy = false;
        }
    });

    /// <summary>Anzeigefarbe eines Durchlauf-Status.</summary>
    private static Color RunColor(PlanRunStatus status) => status switch
    {
        PlanRunStatus.Running => Color.Info,
        PlanRunStatus.Completed => Color.Success,
        PlanRunStatus.Failed => Color.Error,
        _ => Color.Default
    };

    /// <summary>
    /// Status labels for the chip: Failed is shown as "angehalten", and any value not listed falls
    /// back to its enum name. RunColor above has no Cancelled case, so cancelled runs get the
    /// default colour.
    /// </summary>
    private static string RunLabel(PlanRunStatus status) => status switch
    {
        PlanRunStatus.Running => "läuft",
        PlanRunStatus.Completed => "abgeschlossen",
        PlanRunStatus.Failed => "angehalten",
        PlanRunStatus.Cancelled => "abgebrochen",
        _ => status.ToString()
    };

    /// <summary>Ein Ablaufplan-Schritt im Editor. Wird nur hier benutzt, daher privat.</summary>
    private sealed partial class StepDraft
    {
        // Genau eines von beiden gesetzt — hält den XOR-Kontrakt vom Modell fest.
        public Guid? PackageId { get; init; }
        /// <summary>
        /// Init-only, so a draft's target cannot change after it is created. Only ContinueOnError
        /// can change.
        /// </summary>
        public Guid? ScriptId { get; init; }
        /// <summary>
        /// Display text fixed at creation, taken from the loaded lists or a fallback. It is not
        /// part of what SavePlanAsync sends.
        /// </summary>
        public required string Label { get; init; }
        public bool ContinueOnError { get; set; }

        /// <summary>
        /// Derived from ScriptId alone, so a draft with neither id set counts as a package step.
        /// </summary>
        public bool IsScript => ScriptId is not null;
    }
}
