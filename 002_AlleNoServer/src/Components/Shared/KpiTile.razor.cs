/*
 * Renders one KPI card inside a MudPaper: an icon, a value, a label and an optional hint, with a
 * CSS class chosen from Tone. When Href is neither null nor blank, the same card content is
 * wrapped in a MudLink without underline, so the whole tile becomes a link. Otherwise the card is
 * rendered directly.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace AlleNo.Server.Components.Shared;

public class KpiTile : ComponentBase
{
    /// <summary>Farb-Tonwert einer <see cref="KpiTile"/>.</summary>
    public enum KpiTone { Neutral, Ok, Warn, Error, Muted }

    [Parameter, EditorRequired] public string Icon { get; set; } = "";
    [Parameter, EditorRequired] public string Value { get; set; } = "";
    [Parameter, EditorRequired] public string Label { get; set; } = "";
    [Parameter] public string? Hint { get; set; }
    [Parameter] public KpiTone Tone { get; set; }

    /// <summary>Optional: Ziel-Seite bzw. -Tab — die Kachel wird dann zum Link.</summary>
    [Parameter] public string? Href { get; set; }

    /// <summary>
    /// Neutral maps to "", so the paper's class becomes "dc-kpi " with a trailing space; Warn, for
    /// example, gives "dc-kpi dc-kpi-warn".
    /// </summary>
    private string ToneClass => Tone switch
    {
        KpiTone.Ok => "dc-kpi-ok",
        KpiTone.Warn => "dc-kpi-warn",
        KpiTone.Error => "dc-kpi-error",
        KpiTone.Muted => "dc-kpi-muted",
        _ => ""
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A null, empty or whitespace-only Href renders the plain card.
        if (string.IsNullOrWhiteSpace(Href))
        {
            builder.AddContent(5, TileContent);
            return;
        }

        builder.OpenComponent<MudLink>(0);
        builder.AddComponentParameter(1, "Href", Href);
        builder.AddComponentParameter(2, "Underline", Underline.None);
        builder.AddAttribute(3, "ChildContent", new RenderFragment(link => link.AddContent(4, TileContent)));
        builder.CloseComponent();
    }

    /// <summary>
    /// A new fragment is built on each access and reads the parameters at render time; both
    /// branches of BuildRenderTree use it with the same sequence numbers 6–26.
    /// </summary>
    private RenderFragment TileContent => builder =>
    {
        builder.OpenComponent<MudPaper>(6);
        builder.AddComponentParameter(7, "Elevation", 2);
        builder.AddComponentParameter(8, "Class", "dc-kpi " + ToneClass);
        builder.AddAttribute(9, "ChildContent", new RenderFragment(paper =>
        {
            paper.OpenElement(10, "div");
            paper.AddAttribute(11, "class", "dc-kpi-icon");
            paper.OpenComponent<MudIcon>(12);
            paper.AddComponentParameter(13, "Icon", Icon);
            paper.CloseComponent();
            paper.CloseElement();

            paper.OpenElement(15, "div");
            paper.AddAttribute(16, "class", "dc-kpi-body");

            paper.OpenElement(17, "div");
            paper.AddAttribute(18, "class", "dc-kpi-value");
            paper.AddContent(19, Value);
            paper.CloseElement();

            paper.OpenElement(21, "div");
            paper.AddAttribute(22, "class", "dc-kpi-label");
            paper.AddContent(23, Label);
            paper.CloseElement();

            // The hint line is left out entirely when Hint is null or whitespace.
            if (!string.IsNullOrWhiteSpace(Hint))
            {
                paper.OpenElement(24, "div");
                paper.AddAttribute(25, "class", "dc-kpi-hint");
                paper.AddContent(26, Hint);
                paper.CloseElement();
            }

            paper.CloseElement();
        }));
        builder.CloseComponent();
    };
}
