using Microsoft.AspNetCore.Components;

namespace AlleNo.Server.Components;

// Leitet nicht angemeldete Benutzer mit vollem Seitenaufruf (forceLoad) zum Login;
// die aktuelle Adresse geht als returnUrl mit.
public class RedirectToLogin : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    protected override void OnInitialized()
    {
        // PathAndQuery keeps returnUrl relative, with no scheme or host. Escaping stops its own ?
        // and & from splitting the login query.
        var currentPath = new Uri(Navigation.Uri).PathAndQuery;
        Navigation.NavigateTo(
            $"/login?returnUrl={Uri.EscapeDataString(currentPath)}",
            forceLoad: true);
    }
}
