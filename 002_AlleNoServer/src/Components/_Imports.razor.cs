using Microsoft.AspNetCore.Authorization;

namespace AlleNo.Server.Components;

// Diese Datei macht den Namensraum für die Blazor-Komponenten verfügbar.
public class _Imports
{
    protected void Execute()
    {
    }
}
