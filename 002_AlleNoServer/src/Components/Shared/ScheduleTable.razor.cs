/*
 * Renders the schedule list as a MudBlazor simple table, built in code through RenderTreeBuilder.
 * The outer table gets RenderTableContent as its child content, and that method writes a header
 * plus one row for each entry in Schedules. Each row takes its texts and states from ScheduleUi
 * and ScheduleCalculator. The same finished and expired checks decide both the status chip and
 * whether the pause/resume button appears. Clicks never change a job here: they are passed to the
 * parent through OnEdit, OnToggle and OnDelete, and Busy disables every action button.
 */
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace AlleNo.Server.Components.Shared;

/// <summary>
/// Die Tabelle der geplanten Aufträge, einmal zentral für alle Oberflächen.
///
/// <c>ShowWhat</c> blendet die Spalte „Was“ aus — auf den Kunden-Seiten ist die
/// Art des Auftrags klar, dort ginge es nur um Name und Zeitplan.
/// </summary>
public partial class ScheduleTable : ComponentBase
{
    /// <summary>
    /// SVG inner markup given as the Icon parameter. The warning and info pair marks run notes, and
    /// the other four belong to the row's action buttons.
    /// </summary>
    private const string WarningIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><g><path d=\"M12,5.99L19.53,19H4.47L12,5.99 M12,2L1,21h22L12,2L12,2z\"/><polygon points=\"13,16 11,16 11,18 13,18\"/><polygon points=\"13,10 11,10 11,15 13,15\"/></g></g></g>";
    private const string InfoIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 7h2v2h-2zm0 4h2v6h-2zm1-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z\"/>";
    private const string EditIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
    private const string PauseIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19h4V5H6v14zm8-14v14h4V5h-4z\"/>";
    private const string PlayIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M8 5v14l11-7z\"/>";
    private const string DeleteIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>";

    /// <summary>
    /// Defaults to an empty array, so a table whose parameter was never set renders only its
    /// header.
    /// </summary>
    [Parameter][EditorRequired] public IReadOnlyList<ScheduledJob> Schedules { get; set; } = Array.Empty<ScheduledJob>();
    [Parameter] public bool ShowWhat { get; set; } = true;
    [Parameter] public bool Busy { get; set; }

    [Parameter] public EventCallback<ScheduledJob> OnEdit { get; set; }
    [Parameter] public EventCallback<ScheduledJob> OnToggle { get; set; }
    [Parameter] public EventCallback<ScheduledJob> OnDelete { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match frames between renders. Each
    /// part takes its own range within one builder: table 0–4, header 10–15, row 20–66, clip cells
    /// 30–35 and 40–45, buttons 70–99, status 100–134.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSimpleTable>(0);
        builder.AddComponentParameter(1, "Dense", true);
        builder.AddComponentParameter(2, "Hover", true);
        builder.AddComponentParameter(3, "Class", "dc-compact-table mt-2");
        // The method group is cast to RenderFragment because AddComponentParameter takes an
        // object, not a delegate type.
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)RenderTableContent);
        builder.CloseComponent();
    }

    private void RenderTableContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "thead");
        builder.OpenElement(11, "tr");
        builder.AddMarkupContent(12, "<th>Name</th>");
        // The row checks ShowWhat the same way; if only one of them did, every later column would
        // shift by one.
        if (ShowWhat)
        {
            builder.AddMarkupContent(13, "<th>Was</th>");
        }
        // Six fixed columns follow, and the last, empty header sits above the action buttons.
        builder.AddMarkupContent(14, "<th>Wann</th><th>Für wen</th><th>Zuletzt</th><th>Nächster Lauf</th><th>Status</th><th></th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(15, "tbody");
        // Rows get no key, so on re-render Blazor pairs them by position, and every row reuses the
        // same sequence numbers.
        foreach (var item in Schedules)
        {
            RenderRow(builder, item);
        }
        builder.CloseElement();
    }

    private void RenderRow(RenderTreeBuilder builder, ScheduledJob item)
    {
        var what = ScheduleUi.WhatText(item);
        var when = ScheduleCalculator.Describe(item);

        builder.OpenElement(20, "tr");

        builder.OpenElement(21, "td");
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "dc-clip");
        builder.AddAttribute(24, "style", "--dc-clip-w:180px;");
        builder.AddAttribute(25, "title", item.Name);
        builder.OpenElement(26, "b");
        builder.AddContent(27, item.Name);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (ShowWhat)
        {
            RenderClipCell(builder, 30, "--dc-clip-w:200px;", what);
        }
        RenderClipCell(builder, 40, "--dc-clip-w:280px;", when);

        builder.OpenElement(50, "td");
        builder.AddContent(51, ScheduleCalculator.DescribeTarget(item));
        builder.CloseElement();

        builder.OpenElement(52, "td");
        // A job that never ran shows a dash instead of a relative time.
        builder.AddContent(53, !item.LastRunUtc.HasValue ? "—" : UiHelpers.RelativeTime(item.LastRunUtc));
        // The note icon depends only on the note, not on whether a run time exists. IsProblem
        // picks its look: a note starting with "Nicht ausgeführt" gets the warning icon in warning
        // colour, and any other note gets the plain info icon.
        if (!string.IsNullOrWhiteSpace(item.LastRunNote))
        {
            var problem = IsProblem(item.LastRunNote);
            builder.OpenComponent<MudTooltip>(54);
            builder.AddComponentParameter(55, "Text", item.LastRunNote);
            builder.AddComponentParameter(56, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenComponent<MudIcon>(57);
                inner.AddComponentParameter(58, "Icon", problem ? WarningIcon : InfoIcon);
                inner.AddComponentParameter(59, "Color", problem ? Color.Warning : Color.Default);
                inner.AddComponentParameter(60, "Size", Size.Small);
                inner.AddComponentParameter(61, "Style", "vertical-align:text-bottom; margin-left:4px;");
                inner.CloseComponent();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenElement(62, "td");
        // Paused jobs show a dash even if NextRunUtc still holds a value.
        builder.AddContent(63, item.IsEnabled ? ScheduleUi.FormatLocal(item.NextRunUtc) : "—");
        builder.CloseElement();

        builder.OpenElement(64, "td");
        RenderStatus(builder, item);
        builder.CloseElement();

        builder.OpenElement(65, "td");
        builder.AddAttribute(66, "style", "text-align:right; white-space:nowrap;");
        RenderActionButton(builder, 70, "Bearbeiten", EditIcon, null, "Zeitplan bearbeiten", () => OnEdit.InvokeAsync(item));
        // Edit and delete are always offered. Pause/resume is left out for finished or expired
        // jobs, which matches the chips RenderStatus gives them.
        if (!ScheduleUi.IsFinished(item) && !ScheduleUi.IsExpired(item))
        {
            RenderActionButton(builder, 80,
                item.IsEnabled ? "Pausieren" : "Fortsetzen",
                item.IsEnabled ? PauseIcon : PlayIcon,
                null,
                item.IsEnabled ? "Zeitplan pausieren" : "Zeitplan fortsetzen",
                () => OnToggle.InvokeAsync(item));
        }
        RenderActionButton(builder, 90, "Zeitplan löschen", DeleteIcon, Color.Error, "Zeitplan löschen", () => OnDelete.InvokeAsync(item));
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Puts the text in both the span and its title, so the full value shows on hover even when the
    /// CSS width clips it. It uses sequence through sequence+5, so callers space their start values
    /// at least six apart.
    /// </summary>
    private static void RenderClipCell(RenderTreeBuilder builder, int sequence, string style, string text)
    {
        builder.OpenElement(sequence, "td");
        builder.OpenElement(sequence + 1, "span");
        builder.AddAttribute(sequence + 2, "class", "dc-clip");
        builder.AddAttribute(sequence + 3, "style", style);
        builder.AddAttribute(sequence + 4, "title", text);
        builder.AddContent(sequence + 5, text);
        builder.CloseElement();
        builder.CloseElement();
    }

    private static void RenderStatus(RenderTreeBuilder builder, ScheduledJob item)
    {
        // The order of checks matters: finished wins over expired, and both win over IsEnabled. So
        // a finished job that is still enabled shows "erledigt", not "aktiv".
        if (ScheduleUi.IsFinished(item))
        {
            RenderChip(builder, 100, Color.Default, "erledigt");
        }
        else if (ScheduleUi.IsExpired(item))
        {
            builder.OpenComponent<MudTooltip>(110);
            builder.AddComponentParameter(111, "Text", "Der Termin ist vorbei, ohne dass der Zeitplan lief. Zum Wiederholen bearbeiten und ein neues Datum eintragen.");
            // The chip sits inside the tooltip's own fragment, so its sequence numbers only need
            // to be unique within that fragment.
            builder.AddComponentParameter(112, "ChildContent", (RenderFragment)(inner => RenderChip(inner, 113, Color.Warning, "abgelaufen")));
            builder.CloseComponent();
        }
        else if (item.IsEnabled)
        {
            RenderChip(builder, 120, Color.Success, "aktiv");
        }
        else
        {
            RenderChip(builder, 130, Color.Default, "pausiert");
        }
    }

    /// <summary>
    /// Uses sequence through sequence+4, and the last of these lives in the chip's inner fragment.
    /// </summary>
    private static void RenderChip(RenderTreeBuilder builder, int sequence, Color color, string text)
    {
        builder.OpenComponent<MudChip<string>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Size", (Size?)Size.Small);
        builder.AddComponentParameter(sequence + 2, "Color", (Color?)color);
        builder.AddComponentParameter(sequence + 3, "ChildContent", (RenderFragment)(inner => inner.AddContent(sequence + 4, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence through sequence+9, which is why the callers start at 70, 80 and 90.
    /// </summary>
    private void RenderActionButton(RenderTreeBuilder builder, int sequence, string tooltip, string icon, Color? color, string ariaLabel, Func<Task> onClick)
    {
        builder.OpenComponent<MudTooltip>(sequence);
        builder.AddComponentParameter(sequence + 1, "Text", tooltip);
        builder.AddComponentParameter(sequence + 2, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenComponent<MudIconButton>(sequence + 3);
            inner.AddComponentParameter(sequence + 4, "Icon", icon);
            inner.AddComponentParameter(sequence + 5, "Size", Size.Small);
            // With no colour, the parameter is left out so the button keeps its default colour;
            // sequence+6 is simply skipped.
            if (color.HasValue)
            {
                inner.AddComponentParameter(sequence + 6, "Color", color.Value);
            }
            // Busy is read at render time, so the buttons change state only after the parent
            // passes a new value and this component renders again.
            inner.AddComponentParameter(sequence + 7, "Disabled", Busy);
            // With this as the receiver, the click goes through this component's event handling,
            // which renders it again after onClick's task completes.
            inner.AddComponentParameter(sequence + 8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            inner.AddComponentParameter(sequence + 9, "aria-label", ariaLabel);
            inner.CloseComponent();
        }));
        builder.CloseComponent();
    }

    // Eine verpasste Ausführung steht nicht erst in der Detail-Ansicht, sondern
    // springt schon in der Liste ins Auge. Ohne den Marker würde der Lauf leicht
    // als „erledigt“ durchgehen.
    private static bool IsProblem(string note)
        => note.Contains("verpasst", StringComparison.OrdinalIgnoreCase)
           || note.StartsWith("Nicht ausgeführt", StringComparison.OrdinalIgnoreCase);
}
