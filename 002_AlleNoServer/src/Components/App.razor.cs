/*
 * Renders the whole HTML document: a head with meta tags, versioned MudBlazor and app stylesheets,
 * icons, inline styles and a theme script, then a body that hosts Routes and the client scripts.
 * The current HttpContext decides two things that head and body both follow: the render mode
 * (interactive server or static) and the initial dark flag read from the dc-theme cookie. The
 * inline script and InitialDark must agree on that cookie name and on treating anything but
 * "light" as dark, or the server-rendered palette and the client class diverge.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace AlleNo.Server.Components;

public class App : ComponentBase
{
    private const string HeadMeta =
        "<meta charset=\"utf-8\">\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n    <base href=\"/\">\n    ";

    private const string HeadIcons =
        "\n    <link rel=\"icon\" href=\"favicon.ico\" sizes=\"any\">\n    <link rel=\"icon\" href=\"logo.svg\" type=\"image/svg+xml\">\n    ";

    private const string HeadStyle = """
        <style>
            /* Systemschrift-Stack statt Google Fonts (LAN ohne Internet) */
            :root {
                --mud-typography-default-family: "Segoe UI Variable", "Segoe UI", system-ui, -apple-system, Roboto, "Helvetica Neue", Arial, sans-serif;
            }

            html, body {
                font-family: "Segoe UI Variable", "Segoe UI", system-ui, -apple-system, Roboto, "Helvetica Neue", Arial, sans-serif;
                margin: 0;
            }

            .dc-code {
                white-space: pre-wrap;
            }
        </style>

        """;

    /// <summary>
    /// Runs in the head before the body is painted, so the dc-dark class is on html from the first
    /// frame. localStorage wins, and the cookie is only rewritten to mirror it. If storage can't be
    /// read the script assumes dark, as InitialDark does. The reload happens at most once per tab
    /// because the sessionStorage flag is set before location.replace, and only when the cookie
    /// write took effect.
    /// </summary>
    private const string ThemeScript = """
        <script>
            (function () {
                var dark = true;
                try { dark = localStorage.getItem('dc-theme') !== 'light'; } catch (e) { }
                if (dark) { document.documentElement.classList.add('dc-dark'); }

                try {
                    var found = document.cookie.match(/(?:^|;\s*)dc-theme=(dark|light)/);
                    var cookieValue = found ? found[1] : null;
                    if (cookieValue === (dark ? 'dark' : 'light')) {
                        return;
                    }

                    document.cookie = 'dc-theme=' + (dark ? 'dark' : 'light')
                        + '; path=/; max-age=31536000; SameSite=Lax';

                    // Der Server hat die MudBlazor-Palette schon anhand des Cookies gerendert
                    // (fehlt es, nimmt er dunkel an). Weicht das von der gespeicherten Wahl ab,
                    // liegt helles Glas auf dunklem Grund — der verwaschene Mischzustand.
                    // Auf /login und /setup gibt es keine Selbstheilung (statisches SSR ohne
                    // JS-Interop), deshalb die Seite EINMAL je Tab neu holen: location.replace
                    // ist ein GET, wiederholt also kein Formular. Der Reload unterbleibt, wenn
                    // das Cookie nicht gesetzt werden konnte — sonst liefe er endlos.
                    var serverAssumedDark = cookieValue !== 'light';
                    if (serverAssumedDark !== dark
                        && !sessionStorage.getItem('dc-theme-sync')
                        && document.cookie.indexOf('dc-theme=') !== -1) {
                        sessionStorage.setItem('dc-theme-sync', '1');
                        location.replace(location.href);
                    }
                } catch (e) { }
            })();
        </script>

        """;

    // Cache-Buster für CSS/JS: Schreibzeit der laufenden Programmdatei, sonst die Laufzeit seit Systemstart.
    private static readonly string AssetVersion = ComputeAssetVersion();

    // Seiten, die keinen interaktiven Router zulassen (etwa /login und /setup), bleiben
    // statisch; alle anderen laufen mit InteractiveServer.
    private IComponentRenderMode? PageRenderMode =>
        HttpContext.AcceptsInteractiveRouting() ? RenderMode.InteractiveServer : null;

    // Fehlt das Cookie, gilt dunkel; nur "light" schaltet auf hell.
    private bool InitialDark => HttpContext.Request.Cookies["dc-theme"] != "light";

    /// <summary>
    /// PageRenderMode and InitialDark dereference this without a null check, so rendering App
    /// without an HTTP request would throw.
    /// </summary>
    [CascadingParameter] private HttpContext HttpContext { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the renderer's diff can match frames between
        // renders. Each helper call takes a single outer number and numbers its own frames inside
        // a region.
        builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "de");

        builder.OpenElement(3, "head");
        builder.AddMarkupContent(4, HeadMeta);
        AddStylesheet(builder, 5, "_content/MudBlazor/MudBlazor.min.css");
        AddStylesheet(builder, 6, "css/alleno.css");
        builder.AddMarkupContent(7, HeadIcons);
        builder.AddMarkupContent(8, HeadStyle);
        builder.AddMarkupContent(9, ThemeScript);
        // HeadOutlet and Routes get the same mode, so head content and page body are both
        // interactive or both static.
        builder.OpenComponent<HeadOutlet>(10);
        builder.AddComponentRenderMode(PageRenderMode);
        builder.CloseComponent();
        builder.AddMarkupContent(11, "\n    <title>AlleNo</title>");
        builder.CloseElement();

        builder.AddMarkupContent(12, "\n\n");
        builder.OpenElement(13, "body");
        builder.OpenComponent<Routes>(14);
        builder.AddComponentParameter(15, nameof(Routes.InitialDark), InitialDark);
        builder.AddComponentRenderMode(PageRenderMode);
        builder.CloseComponent();
        builder.AddMarkupContent(16, "\n    <script src=\"_framework/blazor.web.js\"></script>\n    ");
        AddScript(builder, 17, "_content/MudBlazor/MudBlazor.min.js");
        AddScript(builder, 18, "js/upload.js");
        AddScript(builder, 19, "js/remote.js");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The region keeps the inner sequence numbers 0–3 apart from the caller's. The ?v= query
    /// changes whenever AssetVersion does, which makes browsers fetch the file again.
    /// </summary>
    private static void AddStylesheet(RenderTreeBuilder builder, int sequence, string path)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "link");
        builder.AddAttribute(1, "rel", "stylesheet");
        builder.AddAttribute(2, "href", path + "?v=" + AssetVersion);
        builder.CloseElement();
        builder.AddMarkupContent(3, "\n    ");
        builder.CloseRegion();
    }

    private static void AddScript(RenderTreeBuilder builder, int sequence, string path)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "script");
        builder.AddAttribute(1, "src", path + "?v=" + AssetVersion);
        builder.CloseElement();
        builder.AddMarkupContent(2, "\n    ");
        builder.CloseRegion();
    }

    /// <summary>
    /// The executable's last write time, as hex ticks, stays the same across restarts and changes
    /// only when the binary is replaced. If ProcessPath is empty, the file is missing, or reading
    /// it throws an IO or access error, TickCount64 is used instead, which changes the version on a
    /// restart. Other exception types are not caught.
    /// </summary>
    private static string ComputeAssetVersion()
    {
        try
        {
            var path = System.Environment.ProcessPath;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                return File.GetLastWriteTimeUtc(path).Ticks.ToString("x");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        return System.Environment.TickCount64.ToString("x");
    }
}
