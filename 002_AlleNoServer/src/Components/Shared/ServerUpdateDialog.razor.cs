/*
 * Shows a MudBlazor dialog about an offered server version. It is built by hand in BuildRenderTree
 * rather than in markup. A caller invokes Open, which copies the current offer from the injected
 * update service into _offer and makes the dialog visible only when an offer exists. The title,
 * change list and action buttons all read that snapshot, while the subline reads the installed
 * version from the service on each render. Both Close and the dialog's VisibleChanged callback
 * clear _open.
 */
using AlleNo.Server.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace AlleNo.Server.Components.Shared;

/// <summary>
/// Admin-Dialog "Neue Server-Version verfügbar": zeigt die Changelog-Notizen der angebotenen
/// Version und verlinkt auf die Download-Seite sowie, falls vorhanden, direkt auf das Server-MSI.
/// Der Server updatet sich NICHT selbst; die Agents ziehen über ihr Selbst-Update nach.
/// Datenquelle ist der Zustand des ServerUpdateService.
/// </summary>
public class ServerUpdateDialog : ComponentBase
{
    [Inject] private ServerUpdateService Updates { get; set; } = null!;

    /// <summary>
    /// Created once and passed on every render, so the close button and the small full-width layout
    /// stay the same across renders.
    /// </summary>
    private readonly DialogOptions _options = new() { CloseButton = true, MaxWidth = MaxWidth.Small, FullWidth = true };
    private bool _open;
    /// <summary>
    /// Snapshot taken in Open; later changes to the service state appear only after Open runs
    /// again.
    /// </summary>
    private ServerUpdateOffer? _offer;

    /// <summary>
    /// The second title line always has the installed version. It adds the release date, formatted
    /// day.month.year, only when the offer carries one. With no offer or no date, only the
    /// installed part remains.
    /// </summary>
    private string SubLine
    {
        get
        {
            var sub = "Installiert: " + Updates.State.InstalledVersion;
            // The pattern matches only a non-null date, and a null _offer also falls through to
            // the plain line.
            return _offer?.ReleaseDate is { } date
                ? $"{sub} · veröffentlicht am {date:dd.MM.yyyy}"
                : sub;
        }
    }

    /// <summary>
    /// With no offer this returns before touching _open, so the dialog's visibility stays as it
    /// was.
    /// </summary>
    public void Open()
    {
        _offer = Updates.State.Offer;
        if (_offer is null) return;   // kein Angebot — nichts zu zeigen
        _open = true;
        // A call from another component is not one of this component's own event callbacks, so
        // this explicit StateHasChanged is what schedules the rerender.
        StateHasChanged();
    }

    private void Close()
    {
        _open = false;
        StateHasChanged();
    }

    /// <summary>
    /// Sequence numbers are fixed literals per call site, because Blazor diffs renders by them.
    /// Inside a fragment they restart at 0, and the change loop reuses 3–15 for every entry.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Options", _options);
        builder.AddComponentParameter(2, "Class", "dc-update-dialog");
        builder.AddComponentParameter(3, "Visible", _open);
        // Keeps _open in step when MudDialog closes itself, e.g. through its close button.
        // Otherwise _open would stay true and a later Open would not count as a change.
        builder.AddComponentParameter(4, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, value => _open = value));

        builder.AddAttribute(5, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenElement(0, "div");
            title.AddAttribute(1, "class", "dc-update-head");

            title.OpenElement(2, "span");
            title.AddAttribute(3, "class", "dc-update-icon");
            title.OpenComponent<MudIcon>(4);
            title.AddComponentParameter(5, "Icon", Icons.Material.Filled.SystemUpdateAlt);
            title.CloseComponent();
            title.CloseElement();

            title.OpenElement(6, "div");
            title.AddAttribute(7, "class", "dc-update-headtext");
            title.OpenElement(8, "div");
            title.AddAttribute(9, "class", "dc-update-title");
            title.AddContent(10, "Neue Version ");
            // A null version adds no text, so the title then reads only "Neue Version  verfügbar".
            title.AddContent(11, _offer?.Version);
            title.AddContent(12, " verfügbar");
            title.CloseElement();
            title.OpenElement(13, "div");
            title.AddAttribute(14, "class", "dc-update-sub");
            title.AddContent(15, SubLine);
            title.CloseElement();
            title.CloseElement();

            title.CloseElement();
        }));

        builder.AddAttribute(6, "DialogContent", (RenderFragment)(content =>
        {
            // Without an offer the body stays empty.
            if (_offer is null) return;

            // An empty change list shows a fallback sentence instead of an empty "Das ist neu"
            // block.
            if (_offer.Changes.Count > 0)
            {
                content.AddMarkupContent(0, "<div class=\"dc-update-label\">Das ist neu</div>");
                content.OpenElement(1, "div");
                content.AddAttribute(2, "class", "dc-update-changes");
                foreach (var change in _offer.Changes)
                {
                    content.OpenElement(3, "div");
                    content.AddAttribute(4, "class", "dc-update-change");
                    content.OpenElement(5, "span");
                    content.AddAttribute(6, "class", "dc-update-version");
                    content.AddContent(7, change.Version);
                    content.CloseElement();
                    content.OpenElement(8, "div");
                    content.AddAttribute(9, "class", "dc-update-body");
                    // Title and text are each skipped when empty, so an entry may show only its
                    // version label.
                    if (change.Title.Length > 0)
                    {
                        content.OpenElement(10, "div");
                        content.AddAttribute(11, "class", "dc-update-change-title");
                        content.AddContent(12, change.Title);
                        content.CloseElement();
                    }
                    if (change.Text.Length > 0)
                    {
                        content.OpenElement(13, "div");
                        content.AddAttribute(14, "class", "dc-update-text");
                        content.AddContent(15, change.Text);
                        content.CloseElement();
                    }
                    content.CloseElement();
                    content.CloseElement();
                }
                content.CloseElement();
            }
            else
            {
                content.OpenComponent<MudText>(16);
                content.AddComponentParameter(17, "Typo", Typo.body2);
                content.AddAttribute(18, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(0, "Die Update-Seite nennt zu dieser Version keine Einzelheiten.")));
                content.CloseComponent();
            }

            content.OpenElement(19, "div");
            content.AddAttribute(20, "class", "dc-update-howto");
            content.OpenComponent<MudIcon>(21);
            content.AddComponentParameter(22, "Icon", Icons.Material.Filled.Info);
            content.AddComponentParameter(23, "Size", Size.Small);
            content.CloseComponent();
            // This is a constant string inserted as raw HTML. The change texts above go through
            // AddContent and are therefore rendered as encoded text.
            content.AddMarkupContent(24,
                "<div><b>So wird aktualisiert:</b> das Server-MSI auf diesem Server ausführen (als Administrator). " +
                "Datenbank, Pakete und Einstellungen bleiben erhalten, der Dienst startet dabei kurz neu. " +
                "Die Agents ziehen danach über ihr Selbst-Update von selbst nach.</div>");
            content.CloseElement();
        }));

        builder.AddAttribute(7, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(0);
            actions.AddComponentParameter(1, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            actions.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Später")));
            actions.CloseComponent();

            // The "Später" button is rendered even without an offer; the link buttons below need
            // one.
            if (_offer is null) return;

            actions.OpenComponent<MudButton>(3);
            actions.AddComponentParameter(4, "Variant", Variant.Outlined);
            actions.AddComponentParameter(5, "StartIcon", Icons.Material.Filled.OpenInNew);
            actions.AddComponentParameter(6, "Href", _offer.DownloadPageUrl);
            actions.AddComponentParameter(7, "Target", "_blank");
            actions.AddAttribute(8, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Zur Download-Seite")));
            actions.CloseComponent();

            // A direct MSI link is added only when the offer has a URL for it. Otherwise only the
            // download page link is offered.
            if (_offer.ServerMsiUrl != null)
            {
                actions.OpenComponent<MudButton>(9);
                actions.AddComponentParameter(10, "Variant", Variant.Filled);
                actions.AddComponentParameter(11, "Color", Color.Primary);
                actions.AddComponentParameter(12, "StartIcon", Icons.Material.Filled.Download);
                actions.AddComponentParameter(13, "Href", _offer.ServerMsiUrl);
                actions.AddComponentParameter(14, "Target", "_blank");
                actions.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Server-MSI herunterladen")));
                actions.CloseComponent();
            }
        }));

        builder.CloseComponent();
    }
}
