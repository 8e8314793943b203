using AlleNo.Server.Theming;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace AlleNo.Server.Components.Layout;

/// <summary>
/// Minimal layout for auth pages (login, register, forgot
/// password, reset password). Centers content and skips the
/// sidebar, ping bar, and any user-context cascade.
/// </summary>
public class AnonymousLayout : LayoutComponentBase
{
    private const string AuthPageStyles =
        "<style>\n" +
        "    .dc-auth-page {\n" +
        "        min-height: 100vh;\n" +
        "        display: flex;\n" +
        "        align-items: center;\n" +
        "        justify-content: center;\n" +
        "        padding: 24px;\n" +
        "    }\n" +
        "\n" +
        "    .dc-auth-card {\n" +
        "        width: 100%;\n" +
        "        max-width: 620px;\n" +
        "    }\n" +
        "</style>\n\n";

    /// <summary>
    /// Built once per layout instance, so every render passes the same theme object.
    /// </summary>
    private readonly MudBlazor.MudTheme _theme = AlleNoTheme.Build();

    /// <summary>
    /// Stays dark when no ancestor cascades a value under this name.
    /// </summary>
    [CascadingParameter(Name = "DcInitialDark")]
    private bool InitialDark { get; set; } = true;

    /// <summary>
    /// The sequence numbers are fixed literals so the renderer can match frames between renders;
    /// give any new frame its own constant number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Theme provider, fixed to the cascaded initial mode.
        builder.OpenComponent<MudBlazor.MudThemeProvider>(0);
        builder.AddComponentParameter(1, "Theme", _theme);
        builder.AddComponentParameter(2, "IsDarkMode", InitialDark);
        // Without this, MudBlazor would follow the OS colour preference and override the cascaded
        // mode.
        builder.AddComponentParameter(3, "ObserveSystemDarkModeChange", false);
        builder.CloseComponent();

        builder.AddMarkupContent(4, "\n\n");
        builder.AddMarkupContent(5, AuthPageStyles);

        // Centered page wrapper holding the card with the page body.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "dc-auth-page");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "dc-auth-card");
        builder.AddContent(10, Body);
        builder.CloseElement();
        builder.CloseElement();
    }
}
