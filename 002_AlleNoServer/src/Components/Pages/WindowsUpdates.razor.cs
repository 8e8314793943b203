/*
 * Shows one row per PC with its Windows Update status and lets the user start an update install on
 * many PCs at once. LoadDataAsync fills _rows from WindowsUpdateService, and every render filters
 * them through the chip filters (Filtered). Ticked checkboxes go into _selectedIds, and
 * InstallTargets narrows the filtered rows to the ticked ones when there are any. The install
 * button opens a dialog that records the target count and resets the update selection. Its Install
 * button passes the target device ids to JobService.CreateWindowsUpdateJobsAsync and reports the
 * created and skipped counts in a snackbar.
 */
using AlleNo.Server.Services;
using AlleNo.Shared.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace AlleNo.Server.Components.Pages;

/// <summary>
/// Windows-Updates-Übersicht — alle PCs und ihr Update-Stand, über Chips filterbar, mit Massenaktion: per <see cref="JobService"/>
/// wird für die angehakten (sonst alle gefilterten) PCs ein Windows-Update-Auftrag mit gewählter Auswahl angelegt.
/// </summary>
[Authorize]
[Route("/windows-updates")]
public class WindowsUpdates : LiveComponentBase
{
    /// <summary>
    /// SVG path markup passed as the StartIcon of both install buttons; the markup is used exactly
    /// as written.
    /// </summary>
    private const string InstallIcon = "<path d=\"M0 .5h24v24H0z\" fill=\"none\"/><path d=\"M12 16.5l4-4h-3v-9h-2v9H8l4 4zm9-13h-6v1.99h6v14.03H3V5.49h6V3.5H3c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h18c1.1 0 2-.9 2-2v-14c0-1.1-.9-2-2-2z\"/>";
    /// <summary>
    /// SVG markup for the icon on the security-and-critical toggle item in the install dialog.
    /// </summary>
    private const string SecurityIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4zm0 10.99h7c-.53 4.12-3.28 7.79-7 8.94V12H5V6.3l7-3.11v8.8z\"/>";
    /// <summary>
    /// SVG markup for the icon on the all-quality-updates toggle item in the install dialog.
    /// </summary>
    private const string AllIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 5h2V3c-1.1 0-2 .9-2 2zm0 8h2v-2H3v2zm4 8h2v-2H7v2zM3 9h2V7H3v2zm10-6h-2v2h2V3zm6 0v2h2c0-1.1-.9-2-2-2zM5 21v-2H3c0 1.1.9 2 2 2zm-2-4h2v-2H3v2zM9 3H7v2h2V3zm2 18h2v-2h-2v2zm8-8h2v-2h-2v2zm0 8c1.1 0 2-.9 2-2h-2v2zm0-12h2V7h-2v2zm0 8h2v-2h-2v2zm-4 4h2v-2h-2v2zm0-16h2V3h-2v2zM7 17h10V7H7v10zm2-8h6v6H9V9z\"/>";

    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private JobService JobSvc { get; set; } = null!;
    [Inject] private WindowsUpdateService WuService { get; set; } = null!;

    /// <summary>
    /// Starts as an empty array rather than null, so the header count and the filters can run on a
    /// render that happens before LoadDataAsync has finished.
    /// </summary>
    private IReadOnlyList<WindowsUpdateOverviewRow> _rows = Array.Empty<WindowsUpdateOverviewRow>();
    /// <summary>
    /// Values of the chips that are currently selected; an empty collection means no filter applies
    /// and every row is shown.
    /// </summary>
    private IReadOnlyCollection<string> _filters = Array.Empty<string>();
    /// <summary>
    /// A single readonly instance is reused on every render, so MudDialog receives the same Options
    /// reference each time instead of a new object per render.
    /// </summary>
    private readonly DialogOptions _dialogOptions = new()
    {
        CloseButton = true,
        MaxWidth = MaxWidth.Small,
        FullWidth = true
    };
    /// <summary>
    /// Device ids of the ticked rows. The set survives reloads, and LoadDataAsync removes ids whose
    /// PC is no longer listed.
    /// </summary>
    private readonly HashSet<Guid> _selectedIds = new();
    /// <summary>
    /// The update scope sent with the job; OpenInstallDialog sets it back to SecurityAndCritical
    /// each time the dialog opens.
    /// </summary>
    private WuUpdateSelection _selection = WuUpdateSelection.SecurityAndCritical;
    private bool _installDialogOpen;
    /// <summary>
    /// True while CreateWindowsUpdateJobsAsync is running; it disables the dialog's Install button
    /// so a second click cannot start a second batch.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Number of targets recorded when the dialog opens, shown in the dialog text; InstallAsync
    /// works out the targets again at click time.
    /// </summary>
    private int _installCount;

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match frames between renders. They
    /// are kept distinct across this method and the helpers it calls, for example 36–218 in the
    /// overview and 229–286 in the dialog content, so a new frame needs an unused number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(2, "Windows-Updates – AlleNo")));
        builder.CloseComponent();
        // Literal whitespace markup between elements; it only affects the rendered spacing.
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "dc-page-head");
        builder.OpenComponent<MudText>(6);
        builder.AddComponentParameter(7, "Typo", Typo.h5);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(b => b.AddContent(9, "Windows-Updates")));
        builder.CloseComponent();
        // The summary line appears only after loading, because _rows is still empty before then
        // and would read as "keine PCs".
        if (!IsLoading)
        {
            builder.OpenComponent<MudText>(10);
            builder.AddComponentParameter(11, "Typo", Typo.body2);
            builder.AddComponentParameter(12, "Class", "dc-kpi-hint");
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(b =>
            {
                // Chooses the German singular or plural from the row count: 0 gives "keine PCs", 1
                // gives "1 PC", and 7 gives "7 PCs".
                b.AddContent(14, _rows.Count switch
                {
                    0 => "keine PCs",
                    1 => "1 PC",
                    _ => $"{_rows.Count} PCs"
                });
                b.AddMarkupContent(15, ",\n            ");
                // Counts every loaded row, ignoring the chip filters, whose SecurityCount is above
                // zero; 3 such rows out of 7 render as "7 PCs, 3 mit offenen Sicherheitsupdates".
                b.AddContent(16, _rows.Count(r => r.SecurityCount > 0));
                b.AddMarkupContent(17, " mit offenen Sicherheitsupdates\n        ");
            }));
            builder.CloseComponent();
        }
        builder.OpenComponent<MudSpacer>(18);
        builder.CloseComponent();
        builder.AddMarkupContent(19, "\n    ");
        // The main action button sits in the page head and stays visible while the table is
        // loading, but it stays disabled then.
        builder.OpenComponent<MudButton>(20);
        builder.AddComponentParameter(21, "Variant", Variant.Filled);
        builder.AddComponentParameter(22, "Color", Color.Primary);
        builder.AddComponentParameter(23, "Size", Size.Small);
        builder.AddComponentParameter(24, "StartIcon", InstallIcon);
        // Disabled while loading or when InstallTargets is empty. InstallTargets is empty when no
        // rows pass the filters, or when every ticked PC is hidden by the current filters.
        builder.AddComponentParameter(25, "Disabled", IsLoading || !InstallTargets.Any());
        // The factory gets this component as the receiver, so Blazor re-renders the page after
        // OpenInstallDialog and the dialog appears.
        builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenInstallDialog));
        // The label counts every ticked id, including ticked rows that the filters currently hide,
        // while the dialog count uses InstallTargets. With 3 ticked and 1 hidden, the button says
        // 3 and the dialog says 2.
        builder.AddAttribute(27, "ChildContent", (RenderFragment)(b =>
            b.AddContent(28, _selectedIds.Count > 0 ? $"Updates installieren ({_selectedIds.Count} PC)" : "Updates installieren")));
        builder.CloseComponent();
        builder.CloseElement();

        // While loading, only a progress bar is shown and the table is not built.
        if (IsLoading)
        {
            builder.OpenComponent<MudProgressLinear>(29);
            builder.AddComponentParameter(30, "Indeterminate", true);
            builder.AddComponentParameter(31, "Color", Color.Primary);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudPaper>(32);
            builder.AddComponentParameter(33, "Elevation", 2);
            builder.AddComponentParameter(34, "Class", "pa-4 mt-2");
            builder.AddAttribute(35, "ChildContent", (RenderFragment)RenderOverview);
            builder.CloseComponent();
        }

        // The dialog is always part of the render tree; only its Visible parameter decides whether
        // it shows.
        builder.OpenComponent<MudDialog>(219);
        builder.AddComponentParameter(220, "Options", _dialogOptions);
        builder.AddComponentParameter(221, "Visible", _installDialogOpen);
        // Two-way binding for Visible: when the dialog closes itself, for example through the
        // close button enabled in _dialogOptions, the field is set to false so the next render
        // does not open it again.
        builder.AddComponentParameter(222, "VisibleChanged", EventCallback.Factory.Create<bool>(this, v => { _installDialogOpen = v; }));
        builder.AddAttribute(223, "TitleContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudText>(224);
            b.AddComponentParameter(225, "Typo", Typo.h6);
            b.AddAttribute(226, "ChildContent", (RenderFragment)(t => t.AddContent(227, "Windows-Updates installieren")));
            b.CloseComponent();
        }));
        // The dialog body is built in RenderDialogContent, which uses sequence numbers 229–286;
        // that is why the next attribute continues at 287.
        builder.AddAttribute(228, "DialogContent", (RenderFragment)RenderDialogContent);
        builder.AddAttribute(287, "DialogActions", (RenderFragment)(b =>
        {
            b.OpenComponent<MudButton>(288);
            // Cancel only hides the dialog; the ticked rows and the chosen scope stay as they are.
            b.AddComponentParameter(289, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _installDialogOpen = false; }));
            b.AddAttribute(290, "ChildContent", (RenderFragment)(t => t.AddContent(291, "Abbrechen")));
            b.CloseComponent();
            b.AddMarkupContent(292, "\n        ");
            b.OpenComponent<MudButton>(293);
            b.AddComponentParameter(294, "Variant", Variant.Filled);
            b.AddComponentParameter(295, "Color", Color.Primary);
            b.AddComponentParameter(296, "StartIcon", InstallIcon);
            // Bound to _busy so the button is greyed out until InstallAsync reaches its finally
            // block.
            b.AddComponentParameter(297, "Disabled", _busy);
            b.AddComponentParameter(298, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallAsync));
            b.AddAttribute(299, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(300, "\n            Installieren\n        ")));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the content of the paper card: the filter chips, an explanatory text and the table.
    /// The table's items come from Filtered, which is worked out again on each render.
    /// </summary>
    private void RenderOverview(RenderTreeBuilder b)
    {
        b.OpenElement(36, "div");
        b.AddAttribute(37, "style", "display:flex; align-items:center; gap:12px; flex-wrap:wrap;");
        b.AddAttribute(38, "class", "mb-3");
        b.OpenComponent<MudChipSet<string>>(39);
        // Passes the current selection back to the chip set, so the selection lives in this
        // component and the chip set only reports changes.
        b.AddComponentParameter(40, "SelectedValues", _filters);
        b.AddComponentParameter(41, "SelectionMode", SelectionMode.MultiSelection);
        // OnFiltersChanged just replaces _filters; the re-render that follows the callback then
        // applies the new filter to the table, the install targets and the select-all state.
        b.AddComponentParameter(42, "SelectedValuesChanged", EventCallback.Factory.Create<IReadOnlyCollection<string>>(this, OnFiltersChanged));
        b.AddComponentParameter(43, "CheckMark", true);
        b.AddAttribute(44, "ChildContent", (RenderFragment)(c =>
        {
            c.OpenComponent<MudChip<string>>(45);
            // The string values of these chips are the vocabulary the Filtered property checks
            // for; renaming one here without changing Filtered would make that chip filter
            // nothing.
            c.AddComponentParameter(46, "Value", "security");
            c.AddComponentParameter(47, "Color", Color.Error);
            c.AddComponentParameter(48, "Variant", Variant.Text);
            c.AddAttribute(49, "ChildContent", (RenderFragment)(t => t.AddContent(50, "nur Sicherheit")));
            c.CloseComponent();
            c.AddMarkupContent(51, "\n                ");
            c.OpenComponent<MudChip<string>>(52);
            c.AddComponentParameter(53, "Value", "reboot");
            c.AddComponentParameter(54, "Color", Color.Warning);
            c.AddComponentParameter(55, "Variant", Variant.Text);
            c.AddAttribute(56, "ChildContent", (RenderFragment)(t => t.AddContent(57, "nur Neustart ausstehend")));
            c.CloseComponent();
            c.AddMarkupContent(58, "\n                ");
            c.OpenComponent<MudChip<string>>(59);
            c.AddComponentParameter(60, "Value", "wsus");
            c.AddComponentParameter(61, "Color", Color.Info);
            c.AddComponentParameter(62, "Variant", Variant.Text);
            c.AddAttribute(63, "ChildContent", (RenderFragment)(t => t.AddContent(64, "nur WSUS-verwaltet")));
            c.CloseComponent();
            c.AddMarkupContent(65, "\n                ");
            c.OpenComponent<MudChip<string>>(66);
            c.AddComponentParameter(67, "Value", "noreport");
            c.AddComponentParameter(68, "Variant", Variant.Text);
            c.AddAttribute(69, "ChildContent", (RenderFragment)(t => t.AddContent(70, "nur ohne Meldung")));
            c.CloseComponent();
        }));
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(71, "\n\n        ");

        b.OpenComponent<MudText>(72);
        b.AddComponentParameter(73, "Typo", Typo.body2);
        b.AddComponentParameter(74, "Class", "mb-3 dc-kpi-hint");
        b.AddAttribute(75, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(76,
            "\n            Hier sehen Sie, welche PCs offene Updates oder einen ausstehenden Neustart haben, und\n            können das Installieren gezielt anstoßen. Das Installieren ist „best effort\": Es wird\n            still installiert, was der Windows-Update-Agent silent installieren kann — keine\n            Feature-Updates, keine Treiber; WSUS-verwaltete PCs bleiben außen vor (dort steuert der\n            Kunde zentral). Ein nötiger Neustart wird gemeldet, aber nicht selbst ausgelöst.\n            Einzelheiten je PC über den Namen (Tab „Windows-Update\").\n        ")));
        b.CloseComponent();
        b.AddMarkupContent(77, "\n\n        ");

        // Rows are not sorted here; the table shows them in the order GetOverviewAsync returned
        // them, minus the rows the filters remove.
        b.OpenComponent<MudTable<WindowsUpdateOverviewRow>>(78);
        // Filtered is a deferred LINQ query, so the table evaluates it against the current _rows
        // and _filters whenever it reads Items.
        b.AddComponentParameter(79, "Items", Filtered);
        b.AddComponentParameter(80, "Dense", true);
        b.AddComponentParameter(81, "Hover", true);
        b.AddComponentParameter(82, "Elevation", 0);
        b.AddComponentParameter(83, "Class", "dc-compact-table");
        b.AddAttribute(84, "HeaderContent", (RenderFragment)RenderHeader);
        // RowTemplate is a RenderFragment of the row type: the outer lambda takes the row, and the
        // inner one takes the builder and passes both to RenderRow.
        b.AddAttribute(126, "RowTemplate", (RenderFragment<WindowsUpdateOverviewRow>)(row => r => RenderRow(r, row)));
        b.CloseComponent();
    }

    /// <summary>
    /// Builds the header cells. Their order has to match the cell order in RenderRow, because the
    /// table does not pair headers with cells by any key.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder h)
    {
        h.OpenComponent<MudTh>(85);
        h.AddComponentParameter(86, "Style", "width:38px;");
        h.AddAttribute(87, "ChildContent", (RenderFragment)(t =>
        {
            t.OpenComponent<MudTooltip>(88);
            t.AddComponentParameter(89, "Text", "Alle auswählen");
            t.AddAttribute(90, "ChildContent", (RenderFragment)(c =>
            {
                c.OpenComponent<MudCheckBox<bool>>(91);
                c.AddComponentParameter(92, "Dense", true);
                // AllSelected is true only when at least one id is ticked and every filtered row
                // is ticked. An empty selection therefore shows the box unticked, even when no
                // rows are filtered.
                c.AddComponentParameter(93, "Value", AllSelected);
                // ToggleSelectAll clears the whole selection first, so unticking the header also
                // drops ticked rows that the filters currently hide.
                c.AddComponentParameter(94, "ValueChanged", EventCallback.Factory.Create<bool>(this, ToggleSelectAll));
                c.CloseComponent();
            }));
            t.CloseComponent();
        }));
        h.CloseComponent();
        h.AddMarkupContent(95, "\n                ");
        h.OpenComponent<MudTh>(96);
        h.AddAttribute(97, "ChildContent", (RenderFragment)(t => t.AddContent(98, "PC")));
        h.CloseComponent();
        h.AddMarkupContent(99, "\n                ");
        h.OpenComponent<MudTh>(100);
        h.AddComponentParameter(101, "Style", "text-align:right;");
        h.AddAttribute(102, "ChildContent", (RenderFragment)(t => t.AddContent(103, "Offen")));
        h.CloseComponent();
        h.AddMarkupContent(104, "\n                ");
        h.OpenComponent<MudTh>(105);
        h.AddComponentParameter(106, "Style", "text-align:right;");
        h.AddAttribute(107, "ChildContent", (RenderFragment)(t => t.AddContent(108, "Sicherheit")));
        h.CloseComponent();
        h.AddMarkupContent(109, "\n                ");
        h.OpenComponent<MudTh>(110);
        h.AddComponentParameter(111, "Style", "text-align:right;");
        h.AddAttribute(112, "ChildContent", (RenderFragment)(t => t.AddContent(113, "Kritisch")));
        h.CloseComponent();
        h.AddMarkupContent(114, "\n                ");
        h.OpenComponent<MudTh>(115);
        h.AddAttribute(116, "ChildContent", (RenderFragment)(t => t.AddContent(117, "Neustart")));
        h.CloseComponent();
        h.AddMarkupContent(118, "\n                ");
        h.OpenComponent<MudTh>(119);
        h.AddAttribute(120, "ChildContent", (RenderFragment)(t => t.AddContent(121, "Dienst / WSUS")));
        h.CloseComponent();
        h.AddMarkupContent(122, "\n                ");
        h.OpenComponent<MudTh>(123);
        h.AddAttribute(124, "ChildContent", (RenderFragment)(t => t.AddContent(125, "Letzte Suche")));
        h.CloseComponent();
    }

    /// <summary>
    /// Renders the cells for one device row, in the same order as the header. Most cells show a
    /// dash when there is nothing to report.
    /// </summary>
    private void RenderRow(RenderTreeBuilder r, WindowsUpdateOverviewRow row)
    {
        r.OpenComponent<MudTd>(127);
        r.AddComponentParameter(128, "Style", "width:38px;");
        r.AddAttribute(129, "ChildContent", (RenderFragment)(t =>
        {
            // The id is copied into a local that the callback below captures, so each checkbox
            // toggles its own device.
            var rowId = row.DeviceId;
            t.OpenComponent<MudCheckBox<bool>>(130);
            t.AddComponentParameter(131, "Dense", true);
            // The checked state is read from _selectedIds on each render, not stored on the row,
            // so a selection kept across a reload shows up again on the reloaded rows.
            t.AddComponentParameter(132, "Value", _selectedIds.Contains(rowId));
            t.AddComponentParameter(133, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => { ToggleSelection(rowId, v); }));
            t.CloseComponent();
        }));
        r.CloseComponent();
        r.AddMarkupContent(134, "\n                ");

        r.OpenComponent<MudTd>(135);
        r.AddComponentParameter(136, "DataLabel", "PC");
        r.AddAttribute(137, "ChildContent", (RenderFragment)(t =>
        {
            t.OpenComponent<MudLink>(138);
            // Links to that PC's detail page by its DeviceId.
            t.AddComponentParameter(139, "Href", $"/computer/{row.DeviceId}");
            t.AddAttribute(140, "ChildContent", (RenderFragment)(l =>
            {
                l.OpenElement(141, "b");
                l.AddContent(142, row.Name);
                l.CloseElement();
            }));
            t.CloseComponent();
            // The owner line is rendered only for a non-blank Owner, so rows without an owner have
            // no empty caption below the name.
            if (!string.IsNullOrWhiteSpace(row.Owner))
            {
                t.OpenComponent<MudText>(143);
                t.AddComponentParameter(144, "Typo", Typo.caption);
                t.AddComponentParameter(145, "Style", "display:block;");
                t.AddAttribute(146, "ChildContent", (RenderFragment)(o => o.AddContent(147, row.Owner)));
                t.CloseComponent();
            }
        }));
        r.CloseComponent();
        r.AddMarkupContent(148, "\n                ");

        r.OpenComponent<MudTd>(149);
        r.AddComponentParameter(150, "DataLabel", "Offen");
        r.AddComponentParameter(151, "Style", "text-align:right;");
        r.AddAttribute(152, "ChildContent", (RenderFragment)(t =>
        {
            // Without a report the count is shown as a dash instead of PendingCount, which keeps
            // "not reported" visibly apart from "0 open".
            if (!row.HasReport)
            {
                t.OpenComponent<MudText>(153);
                t.AddComponentParameter(154, "Typo", Typo.caption);
                t.AddAttribute(155, "ChildContent", (RenderFragment)(d => d.AddMarkupContent(156, "—")));
                t.CloseComponent();
                return;
            }
            t.AddContent(157, row.PendingCount);
        }));
        r.CloseComponent();
        r.AddMarkupContent(158, "\n                ");

        r.OpenComponent<MudTd>(159);
        r.AddComponentParameter(160, "DataLabel", "Sicherheit");
        r.AddComponentParameter(161, "Style", "text-align:right;");
        r.AddAttribute(162, "ChildContent", (RenderFragment)(t =>
        {
            // Unlike the Offen cell, this one does not check HasReport; it shows a red chip for
            // any count above zero and a dash otherwise.
            if (row.SecurityCount > 0)
            {
                t.OpenComponent<MudChip<string>>(163);
                t.AddComponentParameter(164, "Size", Size.Small);
                t.AddComponentParameter(165, "Color", Color.Error);
                t.AddAttribute(166, "ChildContent", (RenderFragment)(c => c.AddContent(167, row.SecurityCount)));
                t.CloseComponent();
                return;
            }
            t.OpenComponent<MudText>(168);
            t.AddComponentParameter(169, "Typo", Typo.body2);
            t.AddAttribute(170, "ChildContent", (RenderFragment)(d => d.AddMarkupContent(171, "—")));
            t.CloseComponent();
        }));
        r.CloseComponent();
        r.AddMarkupContent(172, "\n                ");

        r.OpenComponent<MudTd>(173);
        r.AddComponentParameter(174, "DataLabel", "Kritisch");
        r.AddComponentParameter(175, "Style", "text-align:right;");
        r.AddAttribute(176, "ChildContent", (RenderFragment)(t =>
            t.AddContent(177, row.CriticalCount > 0 ? row.CriticalCount.ToString() : "—")));
        r.CloseComponent();
        r.AddMarkupContent(178, "\n                ");

        r.OpenComponent<MudTd>(179);
        r.AddComponentParameter(180, "DataLabel", "Neustart");
        r.AddAttribute(181, "ChildContent", (RenderFragment)(t =>
        {
            // A warning chip appears only when RebootPending is true.
            if (row.RebootPending)
            {
                t.OpenComponent<MudChip<string>>(182);
                t.AddComponentParameter(183, "Size", Size.Small);
                t.AddComponentParameter(184, "Color", Color.Warning);
                t.AddAttribute(185, "ChildContent", (RenderFragment)(c => c.AddContent(186, "ausstehend")));
                t.CloseComponent();
                return;
            }
            t.OpenComponent<MudText>(187);
            t.AddComponentParameter(188, "Typo", Typo.body2);
            t.AddAttribute(189, "ChildContent", (RenderFragment)(d => d.AddMarkupContent(190, "—")));
            t.CloseComponent();
        }));
        r.CloseComponent();
        r.AddMarkupContent(191, "\n                ");

        r.OpenComponent<MudTd>(192);
        r.AddComponentParameter(193, "DataLabel", "Dienst / WSUS");
        r.AddAttribute(194, "ChildContent", (RenderFragment)(t =>
        {
            // Returns early when there is no report yet, so none of the status or WSUS chips below
            // can appear for such a row.
            if (!row.HasReport)
            {
                t.OpenComponent<MudText>(195);
                t.AddComponentParameter(196, "Typo", Typo.caption);
                t.AddAttribute(197, "ChildContent", (RenderFragment)(c => c.AddContent(198, "noch keine Meldung")));
                t.CloseComponent();
                return;
            }
            // Compares case-insensitively, so "disabled" or "DISABLED" also produce the red chip.
            // Because of the else-if below, a disabled service hides a failed scan.
            if (string.Equals(row.ServiceStatus, "Disabled", StringComparison.OrdinalIgnoreCase))
            {
                t.OpenComponent<MudChip<string>>(199);
                t.AddComponentParameter(200, "Size", Size.Small);
                t.AddComponentParameter(201, "Color", Color.Error);
                t.AddAttribute(202, "ChildContent", (RenderFragment)(c => c.AddContent(203, "Dienst deaktiviert")));
                t.CloseComponent();
            }
            else if (!row.ScanSucceeded)
            {
                t.OpenComponent<MudChip<string>>(204);
                t.AddComponentParameter(205, "Size", Size.Small);
                t.AddComponentParameter(206, "Color", Color.Warning);
                t.AddAttribute(207, "ChildContent", (RenderFragment)(c => c.AddContent(208, "Scan fehlgeschlagen")));
                t.CloseComponent();
            }
            // The WSUS chip is independent of the service and scan checks, so a row can show two
            // chips, for example "Scan fehlgeschlagen" together with "WSUS".
            if (row.ManagedByWsus)
            {
                t.OpenComponent<MudChip<string>>(209);
                t.AddComponentParameter(210, "Size", Size.Small);
                t.AddComponentParameter(211, "Color", Color.Info);
                t.AddAttribute(212, "ChildContent", (RenderFragment)(c => c.AddContent(213, "WSUS")));
                t.CloseComponent();
            }
        }));
        r.CloseComponent();
        r.AddMarkupContent(214, "\n                ");

        r.OpenComponent<MudTd>(215);
        r.AddComponentParameter(216, "DataLabel", "Letzte Suche");
        r.AddAttribute(217, "ChildContent", (RenderFragment)(t =>
            t.AddContent(218, !row.ScannedAtUtc.HasValue ? "—" : UiHelpers.RelativeTime(row.ScannedAtUtc.Value))));
        r.CloseComponent();
    }

    /// <summary>
    /// Builds the install dialog body: a target count, the scope toggle, a caption that depends on
    /// the chosen scope, a note about reboots and a list of the skip rules.
    /// </summary>
    private void RenderDialogContent(RenderTreeBuilder b)
    {
        b.OpenComponent<MudText>(229);
        b.AddComponentParameter(230, "Typo", Typo.body2);
        b.AddComponentParameter(231, "Class", "mb-3");
        b.AddAttribute(232, "ChildContent", (RenderFragment)(t =>
        {
            t.AddMarkupContent(233, "\n            Auf ");
            t.OpenElement(234, "b");
            // Shows _installCount, the number recorded when the dialog opened, not the targets
            // worked out again at click time.
            t.AddContent(235, _installCount);
            t.CloseElement();
            t.AddContent(236, " ");
            // Singular only for exactly one: 1 gives "PC", while 0 or 5 give "PCs".
            t.AddContent(237, _installCount == 1 ? "PC" : "PCs");
            t.AddMarkupContent(238, " installieren. Der jeweilige\n            PC sucht selbst nach passenden Updates, lädt sie und installiert sie still.\n        ");
        }));
        b.CloseComponent();
        b.AddMarkupContent(239, "\n\n        ");

        // Single selection over the two WuUpdateSelection values; whichever value is chosen here
        // is the one passed to CreateWindowsUpdateJobsAsync.
        b.OpenComponent<MudToggleGroup<WuUpdateSelection>>(240);
        b.AddComponentParameter(241, "Color", Color.Primary);
        b.AddComponentParameter(242, "Size", Size.Small);
        b.AddComponentParameter(243, "CheckMark", false);
        b.AddComponentParameter(244, "SelectionMode", SelectionMode.SingleSelection);
        b.AddComponentParameter(245, "Class", "mb-3");
        b.AddComponentParameter(246, "Value", _selection);
        // Writing the value back to _selection and the re-render after the callback update the
        // caption below right away.
        b.AddComponentParameter(247, "ValueChanged", EventCallback.Factory.Create<WuUpdateSelection>(this, v => { _selection = v; }));
        b.AddAttribute(248, "ChildContent", (RenderFragment)(g =>
        {
            g.OpenComponent<MudToggleItem<WuUpdateSelection>>(249);
            g.AddComponentParameter(250, "Value", WuUpdateSelection.SecurityAndCritical);
            g.AddAttribute(251, "ChildContent", (RenderFragment<bool>)(selected => i =>
            {
                i.OpenComponent<MudIcon>(252);
                i.AddComponentParameter(253, "Icon", SecurityIcon);
                i.AddComponentParameter(254, "Size", Size.Small);
                i.AddComponentParameter(255, "Class", "mr-2");
                i.CloseComponent();
                i.AddMarkupContent(256, "\n                Nur Sicherheit + kritisch\n            ");
            }));
            g.CloseComponent();
            g.AddMarkupContent(257, "\n            ");
            g.OpenComponent<MudToggleItem<WuUpdateSelection>>(258);
            g.AddComponentParameter(259, "Value", WuUpdateSelection.All);
            g.AddAttribute(260, "ChildContent", (RenderFragment<bool>)(selected => i =>
            {
                i.OpenComponent<MudIcon>(261);
                i.AddComponentParameter(262, "Icon", AllIcon);
                i.AddComponentParameter(263, "Size", Size.Small);
                i.AddComponentParameter(264, "Class", "mr-2");
                i.CloseComponent();
                i.AddMarkupContent(265, "\n                Alle Qualitätsupdates\n            ");
            }));
            g.CloseComponent();
        }));
        b.CloseComponent();
        b.AddMarkupContent(266, "\n\n        ");

        b.OpenComponent<MudText>(267);
        b.AddComponentParameter(268, "Typo", Typo.caption);
        b.AddComponentParameter(269, "Class", "dc-kpi-hint mb-3");
        b.AddComponentParameter(270, "Style", "display:block;");
        // The caption depends on _selection: the All text for WuUpdateSelection.All, and the
        // recommended text for every other value.
        b.AddAttribute(271, "ChildContent", (RenderFragment)(t => t.AddContent(272,
            _selection == WuUpdateSelection.All
                ? "Alle offenen Software-Updates (ohne Feature-Updates und Treiber)."
                : "Empfohlen: Sicherheitsupdates und als „kritisch“ eingestufte Updates.")));
        b.CloseComponent();
        b.AddMarkupContent(273, "\n\n        ");

        b.OpenComponent<MudAlert>(274);
        b.AddComponentParameter(275, "Severity", Severity.Info);
        b.AddComponentParameter(276, "Dense", true);
        b.AddComponentParameter(277, "Class", "mb-2");
        b.AddAttribute(278, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(279,
            "\n            Ein nötiger Neustart wird gemeldet („Neustart ausstehend\"), aber nicht automatisch\n            ausgelöst — den Neustart stoßen Sie danach getrennt an.\n        ")));
        b.CloseComponent();
        b.AddMarkupContent(280, "\n        ");

        b.OpenComponent<MudText>(281);
        b.AddComponentParameter(282, "Typo", Typo.caption);
        b.AddComponentParameter(283, "Class", "dc-kpi-hint");
        b.AddComponentParameter(284, "Style", "display:block;");
        b.AddAttribute(285, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(286,
            "\n            Übersprungen werden WSUS-verwaltete PCs, PCs mit einem zu alten Agent (Windows-Update-\n            Installation ab Version 0.13.2) und PCs mit bereits laufendem Update-Auftrag. Wie viele,\n            steht anschließend in der Rückmeldung.\n        ")));
        b.CloseComponent();
    }

    /// <summary>
    /// Returns true only for the DeviceStatusChanged and WindowsUpdateChanged event types; every
    /// other UiEvent type returns false.
    /// </summary>
    protected override bool ShouldReload(UiEvent e) => e.Type is
        UiEventType.DeviceStatusChanged or UiEventType.WindowsUpdateChanged;

    /// <summary>
    /// Replaces the rows and then prunes the selection against them. Afterwards every ticked id
    /// belongs to a loaded PC, so a deleted PC cannot stay in the button label or the select-all
    /// check.
    /// </summary>
    protected override async Task LoadDataAsync()
    {
        _rows = await WuService.GetOverviewAsync();
        // Builds a hash set of the loaded ids so that each lookup in RemoveWhere is a
        // constant-time check rather than a scan of the list.
        var present = _rows.Select(r => r.DeviceId).ToHashSet();
        _selectedIds.RemoveWhere(id => !present.Contains(id));
    }

    /// <summary>
    /// Only stores the values; Filtered, InstallTargets and AllSelected read _filters afresh each
    /// time, so nothing else needs updating.
    /// </summary>
    private void OnFiltersChanged(IReadOnlyCollection<string> values) => _filters = values;

    // Additive Vokabeln, in Anzeigereihenfolge:
    //  • security   — offene Updates dabei, die als Sicherheitsupdate gemeldet sind
    //  • reboot     — ein Neustart steht aus
    //  • wsus       — der PC bezieht die Updates über den Kunden-WSUS
    //  • noreport   — der Agent hat noch keinen Update-Stand gemeldet
    // Ohne ausgewählte Chips zeigt die Tabelle alle Zeilen.
    private IEnumerable<WindowsUpdateOverviewRow> Filtered =>
        _rows.Where(r =>
            (!_filters.Contains("security") || r.SecurityCount > 0) &&
            (!_filters.Contains("reboot") || r.RebootPending) &&
            (!_filters.Contains("wsus") || r.ManagedByWsus) &&
            (!_filters.Contains("noreport") || !r.HasReport));

    /// <summary>Ziel des Auftrags: die angehakten PCs — falls etwas angehakt ist, sonst alle gefilterten Zeilen.</summary>
    private IEnumerable<WindowsUpdateOverviewRow> InstallTargets =>
        _selectedIds.Count > 0 ? Filtered.Where(r => _selectedIds.Contains(r.DeviceId)) : Filtered;

    /// <summary>Kopfzeilen-Checkbox: alle gefilterten Zeilen angehakt?</summary>
    private bool AllSelected => _selectedIds.Count > 0 && Filtered.All(r => _selectedIds.Contains(r.DeviceId));

    /// <summary>
    /// Adds or removes one id. Adding an id that is already there, or removing one that is absent,
    /// leaves the set unchanged.
    /// </summary>
    private void ToggleSelection(Guid deviceId, bool selected)
    {
        if (selected) _selectedIds.Add(deviceId); else _selectedIds.Remove(deviceId);
    }

    /// <summary>
    /// Selecting all ticks exactly the rows the filters currently show, for example the 4 rows left
    /// by the "reboot" chip. Unticking empties the whole selection.
    /// </summary>
    private void ToggleSelectAll(bool selectAll)
    {
        // Clearing first drops any ticked ids that the current filters hide, so after select-all
        // the selection equals the visible rows.
        _selectedIds.Clear();
        if (selectAll)
            foreach (var r in Filtered) _selectedIds.Add(r.DeviceId);
    }

    /// <summary>
    /// Records the target count, resets the update scope and opens the dialog. It does nothing when
    /// there are no targets.
    /// </summary>
    private void OpenInstallDialog()
    {
        // InstallTargets is the set of ticked rows that pass the filters, or every filtered row
        // when nothing is ticked. With nothing ticked and 12 rows shown, the count is 12.
        _installCount = InstallTargets.Count();
        // Returns without opening the dialog when the count is 0, which can happen when the
        // button's disabled state is out of date.
        if (_installCount == 0) return;
        // Each time the dialog opens, the scope starts again at the recommended
        // security-and-critical choice, regardless of the previous pick.
        _selection = WuUpdateSelection.SecurityAndCritical;
        _installDialogOpen = true;
    }

    /// <summary>
    /// Works out the target ids again at click time, sends them as one batch to JobService and
    /// reports the outcome in a snackbar. The dialog closes and the selection is cleared only when
    /// the call succeeds.
    /// </summary>
    private async Task InstallAsync()
    {
        // Uses the current filters and selection rather than _installCount, so a reload while the
        // dialog is open can change which PCs receive the job.
        var ids = InstallTargets.Select(r => r.DeviceId).ToList();
        // With no targets left it closes the dialog without calling the service, so no empty batch
        // is ever sent.
        if (ids.Count == 0) { _installDialogOpen = false; return; }

        // The flag is set before the await; the re-render during the await shows the Install
        // button disabled until finally clears it.
        _busy = true;
        try
        {
            // Sends all ids in one call with the scope chosen in the dialog; the result holds the
            // created count and the skip counts per reason.
            var result = await JobSvc.CreateWindowsUpdateJobsAsync(ids, _selection);
            _installDialogOpen = false;
            // Clears the selection after a successful call, so the next bulk action starts again
            // from "all filtered rows".
            _selectedIds.Clear();
            // Zero jobs created is shown as a warning together with the skip reasons. For example,
            // when all 3 targets are managed by WSUS the message ends in "übersprungen: 3
            // WSUS-verwaltet".
            if (result.Created == 0)
            {
                Snackbar.Add("Kein Auftrag angelegt — " + SkipReason(result) + ".", Severity.Warning);
            }
            else
            {
                var msg = $"Windows-Update-Auftrag an {result.Created} PC(s) angelegt.";
                // The skip details are added to a success message only when SkippedTotal is above
                // zero; otherwise it reads just "Windows-Update-Auftrag an 5 PC(s) angelegt."
                if (result.SkippedTotal > 0)
                    msg += " " + SkipReason(result) + ".";
                Snackbar.Add(msg, Severity.Success);
            }
        }
        catch (Exception ex)
        {
            // On failure the exception message is shown as an error. The dialog stays open and the
            // selection stays intact, so the user can try again.
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            // Runs whether the call succeeded or threw, so the Install button never stays
            // disabled.
            _busy = false;
        }
    }

    /// <summary>
    /// Builds a German summary of the skip counts, listing only the reasons with a count above
    /// zero, in a fixed order: WSUS, agent too old, already assigned, not enabled.
    /// </summary>
    private static string SkipReason(WuJobBatchResult r)
    {
        var parts = new List<string>();
        if (r.SkippedWsus > 0) parts.Add($"{r.SkippedWsus} WSUS-verwaltet");
        if (r.SkippedOldAgent > 0) parts.Add($"{r.SkippedOldAgent} Agent zu alt");
        if (r.SkippedAlreadyOpen > 0) parts.Add($"{r.SkippedAlreadyOpen} bereits beauftragt");
        if (r.SkippedInactive > 0) parts.Add($"{r.SkippedInactive} nicht freigegeben");
        // SkippedWsus 2 and SkippedAlreadyOpen 1 give "übersprungen: 2 WSUS-verwaltet, 1 bereits
        // beauftragt". When all four counts are zero, it returns "keine passenden PCs".
        return parts.Count > 0 ? "übersprungen: " + string.Join(", ", parts) : "keine passenden PCs";
    }
}
