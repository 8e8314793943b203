/*
 * Builds the routing tree below App: two named cascading values, the initial dark flag and the
 * admin browser's address, wrap a Router that finds pages in the Program assembly. Found routes
 * render through AuthorizeRouteView with MainLayout as the default layout, and unauthorized access
 * renders RedirectToLogin. AdminIp is taken from the HTTP request while prerendering and carried
 * into the interactive circuit as persistent state.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using RouteData = Microsoft.AspNetCore.Components.RouteData;

namespace AlleNo.Server.Components;

public class Routes : ComponentBase
{
    private static readonly Assembly AppAssembly = typeof(Program).Assembly;

    /// <summary>
    /// Defaults to dark when App passes no value.
    /// </summary>
    [Parameter] public bool InitialDark { get; set; } = true;

    [CascadingParameter] private HttpContext? HttpContext { get; set; }

    /// <summary>
    /// Adresse des Admin-Browsers aus der HTTP-Anfrage, mit der die Seite zuerst geholt wurde (Vorab-Rendern);
    /// die interaktive Verbindung kennt sie nicht mehr. Die Fernwartung schreibt sie ins Protokoll.
    /// </summary>
    [PersistentState] public string? AdminIp { get; set; }

    /// <summary>
    /// Only the prerender pass has an HttpContext. In the interactive circuit it is null, and
    /// AdminIp keeps the value restored from persisted state. The ??= keeps an already restored
    /// address from being overwritten.
    /// </summary>
    protected override void OnInitialized()
    {
        if (HttpContext is not null)
            AdminIp ??= AlleNo.Server.Api.AgentEndpoints.PeerAddress(HttpContext);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Consumers must ask for these by the names DcInitialDark and DcAdminIp. If a name here
        // differs, the receiving parameter is not set and keeps its default.
        builder.OpenComponent<CascadingValue<bool>>(0);
        builder.AddComponentParameter(1, nameof(CascadingValue<bool>.Name), "DcInitialDark");
        builder.AddComponentParameter(2, nameof(CascadingValue<bool>.Value), InitialDark);
        builder.AddComponentParameter(3, nameof(CascadingValue<bool>.ChildContent), (RenderFragment)RenderAdminIp);
        builder.CloseComponent();
    }

    private void RenderAdminIp(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<string?>>(0);
        builder.AddComponentParameter(1, nameof(CascadingValue<string?>.Name), "DcAdminIp");
        builder.AddComponentParameter(2, nameof(CascadingValue<string?>.Value), AdminIp);
        builder.AddComponentParameter(3, nameof(CascadingValue<string?>.ChildContent), (RenderFragment)RenderRouter);
        builder.CloseComponent();
    }

    private static void RenderRouter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, nameof(Router.AppAssembly), AppAssembly);
        builder.AddComponentParameter(2, nameof(Router.Found), (RenderFragment<RouteData>)RenderFound);
        builder.CloseComponent();
    }

    /// <summary>
    /// FocusOnNavigate moves focus to the first h1 after each navigation. NotAuthorized ignores the
    /// authentication state and always renders the redirect.
    /// </summary>
    private static RenderFragment RenderFound(RouteData routeData) => builder =>
    {
        builder.OpenComponent<AuthorizeRouteView>(0);
        builder.AddComponentParameter(1, nameof(AuthorizeRouteView.RouteData), routeData);
        builder.AddComponentParameter(2, nameof(AuthorizeRouteView.DefaultLayout), typeof(Layout.MainLayout));
        builder.AddComponentParameter(3, nameof(AuthorizeRouteView.NotAuthorized), (RenderFragment<AuthenticationState>)(_ => RenderRedirect));
        builder.CloseComponent();
        builder.OpenComponent<FocusOnNavigate>(4);
        builder.AddComponentParameter(5, nameof(FocusOnNavigate.RouteData), routeData);
        builder.AddComponentParameter(6, nameof(FocusOnNavigate.Selector), "h1");
        builder.CloseComponent();
    };

    private static void RenderRedirect(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RedirectToLogin>(0);
        builder.CloseComponent();
    }
}
