using MudBlazor;

namespace AlleNo.Server.Theming;

/// <summary>Das Farbschema der Oberfläche, hell und dunkel, mit der Systemschrift.</summary>
public static class AlleNoTheme
{
    /// <summary>
    /// An ordered fallback list: the browser uses the first font it has, ending with the generic
    /// sans-serif.
    /// </summary>
    private static readonly string[] FontStack =
        ["Segoe UI Variable", "Segoe UI", "system-ui", "-apple-system", "Roboto", "Helvetica Neue", "Arial", "sans-serif"];

    public static MudTheme Build() => new()
    {
        PaletteLight = new PaletteLight
        {
            Primary = "#1565c0",
            Secondary = "#00897b",
            AppbarBackground = "#1565c0",
        },
        PaletteDark = new PaletteDark
        {
            Primary = "#64b5f6",
            Secondary = "#4db6ac",
        },
        Typography = new Typography
        {
            Default = new DefaultTypography { FontFamily = FontStack },
        },
    };
}
