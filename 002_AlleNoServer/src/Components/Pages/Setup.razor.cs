/*
 * Runs the first-time setup wizard as a two-step form, then shows the enrollment token,
 * certificate thumbprint and install command, and signs the new admin in. The posted Model carries
 * its Step value from request to request, and each POST is routed by that value. Step 1 only
 * validates the installation name. Step 2 hands all fields to SetupService and, only on success,
 * sets the cookie sign-in, the install command and the completion result. If setup has already
 * been completed, any request is redirected to the login page.
 */
using System.Security.Claims;
using AlleNo.Server.Auth;
using AlleNo.Server.Components.Layout;
using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Infrastructure;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace AlleNo.Server.Components.Pages;

/// <summary>
/// Ersteinrichtung eines frischen AlleNo-Servers: in zwei Schritten den
/// Installationsnamen/die Server-URL und das erste Konto festlegen, dann Enrollment-Token,
/// Zertifikats-Thumbprint und die fertige Install-Befehlszeile anzeigen — und direkt anmelden.
/// </summary>
[AllowAnonymous]
[ExcludeFromInteractiveRouting]
[Layout(typeof(AnonymousLayout))]
[Route("/setup")]
public partial class Setup
{
    /// <summary>
    /// The page is excluded from interactive routing and renders statically, so the HttpContext
    /// needed for SignInAsync is available here.
    /// </summary>
    [CascadingParameter] public HttpContext HttpContext { get; set; } = null!;
    [Inject] private IConfiguration Configuration { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private CertificateManager Certificates { get; set; } = null!;
    [Inject] private SetupService SetupService { get; set; } = null!;

    /// <summary>Formularmodell der beiden Schritte dieser Seite.</summary>
    public sealed class SetupModel
    {
        public string? InstallationName { get; set; }
        public string? ServerUrl { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }
        public string? PasswordRepeat { get; set; }
        /// <summary>1 = Installation/Server, 2 = Konto.</summary>
        public int Step { get; set; } = 1;
    }

    /// <summary>
    /// Bound from the form named "setup"; on a plain GET nothing is posted and the property stays
    /// null.
    /// </summary>
    [SupplyParameterFromForm(FormName = "setup")]
    public SetupModel Model { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        // Needed for the first GET, where no form post has populated Model.
        Model ??= new SetupModel();

        if (await SetupService.IsSetupCompletedAsync())
        {
            // Ersteinrichtung ist bereits erledigt — direkt zur Anmeldung.
            Navigation.NavigateTo("/login", forceLoad: false, replace: false);
            return;
        }

        // Ein manipulierter/gecachter POST-body (z. B. Step=5) soll nie in der Wizard-Markup
        // landen — unerwartete Werte fallen auf Schritt 1 zurück.
        if (Model.Step is < 1 or > 2)
            Model.Step = 1;
    }

    /// <summary>
    /// Clearing first keeps an earlier error from showing after a later submit succeeds.
    /// </summary>
    private async Task HandleSubmitAsync()
    {
        _error = null;

        if (Model.Step == 1)
            HandleStep1();
        else
            await HandleStep2Async();
    }

    /// <summary>Schritt 1 → 2: nur eine Formular-Validierung, keine Datenbank- oder Dateiarbeit.</summary>
    private void HandleStep1()
    {
        if (string.IsNullOrWhiteSpace(Model.InstallationName))
        {
            _error = "Bitte einen Kundennamen angeben.";
            return;
        }
        // The next POST carries Step=2 and goes to HandleStep2Async; this happens only when the
        // name is non-blank.
        Model.Step = 2;
    }

    /// <summary>Schritt 2: alles anlegen, anmelden und den Enrollment-Token ein einziges Mal anzeigen.</summary>
    private async Task HandleStep2Async()
    {
        // Null fields are passed as empty strings, so checks on them are left to the service.
        var result = await SetupService.CompleteSetupAsync(
            Model.InstallationName ?? "", Model.ServerUrl ?? "",
            Model.Username ?? "", Model.Password ?? "", Model.PasswordRepeat ?? "");
        if (!result.Success)
        {
            // The service's message is used if present, otherwise a generic one.
            _error = result.Error ?? "Die Einrichtung ist fehlgeschlagen.";
            return;
        }

        // Direkt anmelden.
        var account = result.CreatedUser;
        // Example: DisplayName is blank and Username is "max", so the name is "max"; with no
        // created user it falls back to "admin".
        var displayName = account is not null && !string.IsNullOrWhiteSpace(account.DisplayName) ? account.DisplayName : account?.Username ?? "admin";
        var claims = new List<Claim> { new(ClaimTypes.Name, displayName) };
        if (account is not null)
        {
            // The ID and username claims are added only when a user object was returned.
            claims.Add(new Claim(ClaimTypes.NameIdentifier, account.Id.ToString()));
            claims.Add(new Claim("dc:username", account.Username));
        }
        var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
        await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity));

        // Port 9443 is used when "ServerPort" is not configured.
        var serverPort = Configuration.GetValue("ServerPort", 9443);
        // The entered URL, the request's host name and the port are combined into the base URL
        // used by the install command.
        var serverBaseUrl = UiHelpers.NormalizeServerBaseUrl(Model.ServerUrl, HttpContext.Request.Host.Host, serverPort);
        _installCommand = UiHelpers.BuildInstallCommand(
            serverBaseUrl, result.EnrollmentToken ?? "", result.CertThumbprint ?? "", Certificates.PublicKeyPin);
        // Set last and only on success, so a non-null completion means every step above has
        // finished.
        _completion = result;
    }

    private string _installCommand = "";
    private string _serverUrlSuggestion = "alleno.kunde.local";
    private string? _error;
    private SetupCompletionResult? _completion;
}
