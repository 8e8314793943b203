/*
 * Shows a device's BitLocker state as a small colored chip inside a tooltip, or as a dash with a
 * hint when no state has been reported yet. BitLockerUi supplies the chip's color, icon and label.
 * The tooltip text is built from the long label, the optional summary and the time of the report.
 */
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace AlleNo.Server.Components.Shared;

/// <summary>
/// Kennzeichnet, ob auf einem Gerät BitLocker aktiv ist (Agent ab 1.19.0).
/// </summary>
public class BitLockerChip : ComponentBase
{
    /// <summary>
    /// The parent must set this. Rendering reads it without a null check.
    /// </summary>
    [Parameter, EditorRequired]
    public DeviceListItem Device { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Matches only when a state has been reported, and binds that value for the chip branch.
        if (Device.BitLockerState is { } state)
        {
            // This branch uses sequence numbers 0–8 and the hint branch uses 9–12, so each
            // rendered element keeps a distinct, stable number for diffing.
            builder.OpenComponent<MudTooltip>(0);
            builder.AddComponentParameter(1, "Text", Tooltip(state));
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tooltipContent =>
            {
                tooltipContent.OpenComponent<MudChip<string>>(3);
                tooltipContent.AddComponentParameter(4, "Size", Size.Small);
                tooltipContent.AddComponentParameter(5, "Color", BitLockerUi.Color(state));
                tooltipContent.AddComponentParameter(6, "Icon", BitLockerUi.Icon(state));
                tooltipContent.AddAttribute(7, "ChildContent", (RenderFragment)(chipContent =>
                {
                    // The percent is always passed, but only Encrypting and Decrypting show it.
                    // For example, Encrypting with 42 gives "42 %".
                    chipContent.AddContent(8, BitLockerUi.ShortLabel(state, Device.BitLockerPercent));
                }));
                tooltipContent.CloseComponent();
            }));
            builder.CloseComponent();
            // Ends here so the hint tooltip below is not rendered as well.
            return;
        }

        builder.OpenComponent<MudTooltip>(9);
        // SupportsBitLocker decides which hint to show: a report is still pending, or the agent is
        // too old to send one.
        builder.AddComponentParameter(10, "Text", Device.SupportsBitLocker
            ? "Noch keine BitLocker-Meldung — kommt wenige Minuten nach dem Agent-Start."
            : "Agent-Update nötig: BitLocker meldet der Agent ab Version 1.19.0.");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(hintContent =>
        {
            hintContent.AddMarkupContent(12, "<span class=\"dc-kpi-hint\">—</span>");
        }));
        builder.CloseComponent();
    }

    /// <summary>Was der Tooltip an Einzelheiten hergibt - nur das, was der Agent meldet.</summary>
    private string Tooltip(BitLockerState state)
    {
        string text = BitLockerUi.LongLabel(state, Device.BitLockerPercent);

        // A summary that is null, empty or only whitespace is left out, so no stray separator
        // appears.
        if (!string.IsNullOrWhiteSpace(Device.BitLockerSummary))
        {
            text += " · " + Device.BitLockerSummary;
        }

        // For example, "Nicht verschlüsselt · Stand " followed by the relative time, when a report
        // time exists.
        return Device.BitLockerReportedAtUtc is { } reported
            ? $"{text} · Stand {UiHelpers.RelativeTime(reported)}"
            : text;
    }
}
