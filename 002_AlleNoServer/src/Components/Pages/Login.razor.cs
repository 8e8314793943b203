/*
 * Renders the login page as a statically rendered form and handles its POST. On initialization the
 * form model is created if the request did not bind one. Visitors are sent to setup if setup is
 * not complete, or to the start page if they are already signed in. The render tree builds a card
 * with an optional error box and an EditForm named "login" whose valid submit runs LoginAsync.
 * LoginAsync has SetupService verify the credentials; on success, SignInAsync issues the auth
 * cookie and the user is redirected to a checked return URL, otherwise _error is set and shown on
 * the re-render.
 */
using AlleNo.Server.Auth;
using AlleNo.Server.Components.Layout;
using AlleNo.Server.Data.Entities;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using MudBlazor;
using System.Linq.Expressions;
using System.Security.Claims;

namespace AlleNo.Server.Components.Pages;

/// <summary>
/// Anmeldeseite von AlleNo (Login). Das Formular wird statisch gerendert und per POST
/// an diese Seite gesendet; <see cref="LoginAsync"/> prueft die Daten und setzt den Cookie.
/// </summary>
[Route("/login")]
[AllowAnonymous]
[ExcludeFromInteractiveRouting]
[Layout(typeof(AnonymousLayout))]
public class Login : ComponentBase
{
    /// <summary>
    /// Cascaded request context, needed because the page is not interactive; it is read for the
    /// current user and used to write the sign-in cookie.
    /// </summary>
    [CascadingParameter] public HttpContext? HttpContext { get; set; }

    /// <summary>
    /// Bound from the POST body of the form named "login", so this name must match the FormName
    /// given to EditForm. It stays null on a plain GET, which is why OnInitializedAsync fills it.
    /// </summary>
    [SupplyParameterFromForm(FormName = "login")]
    public LoginModel? Model { get; set; }

    /// <summary>
    /// Null means no error box; LoginAsync sets it on failure and RenderCard shows it in the same
    /// response.
    /// </summary>
    private string? _error;

    [SupplyParameterFromQuery(Name = "returnUrl")]
    public string? ReturnUrl { get; set; }

    [Inject] private NavigationManager Navigation { get; set; } = default!;

    [Inject] private SetupService SetupService { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are fixed literals within each builder region so rendering can match
    /// frames; each nested RenderFragment starts its own count at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent",
            (RenderFragment)(title => title.AddContent(0, "Anmeldung – AlleNo")));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(2);
        builder.AddComponentParameter(3, "Elevation", 3);
        builder.AddComponentParameter(4, "Class", "pa-6");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderCard);
        builder.CloseComponent();
    }

    private void RenderCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h5);
        builder.AddComponentParameter(2, "GutterBottom", true);
        builder.AddAttribute(3, "ChildContent",
            (RenderFragment)(text => text.AddContent(0, "AlleNo")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.body2);
        builder.AddComponentParameter(6, "Class", "mb-4");
        builder.AddAttribute(7, "ChildContent",
            (RenderFragment)(text => text.AddContent(0, "Bitte melden Sie sich an.")));
        builder.CloseComponent();

        // The error div is emitted only after a failed submit, so a first GET shows just the form.
        if (_error != null)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "dc-error");
            builder.AddContent(10, _error);
            builder.CloseElement();
        }

        builder.OpenComponent<EditForm>(11);
        builder.AddComponentParameter(12, "Model", Model);
        // Posting with the matching FormName routes the submission back to this page, where
        // OnValidSubmit invokes LoginAsync.
        builder.AddComponentParameter(13, "method", "post");
        builder.AddComponentParameter(14, "OnValidSubmit",
            EventCallback.Factory.Create<EditContext>(this, LoginAsync));
        builder.AddComponentParameter(15, "FormName", "login");
        // The EditContext argument is ignored; fields bind straight to Model.
        builder.AddAttribute(16, "ChildContent",
            (RenderFragment<EditContext>)(_ => RenderFormFields));
        builder.CloseComponent();
    }

    private void RenderFormFields(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<label class=\"dc-label\" for=\"username\">Benutzername</label>");
        builder.OpenComponent<InputText>(1);
        builder.AddAttribute(2, "id", "username");
        builder.AddAttribute(3, "class", "dc-field");
        builder.AddAttribute(4, "type", "text");
        builder.AddAttribute(5, "autocomplete", "username");
        builder.AddAttribute(6, "autofocus", true);
        // Value, ValueChanged and ValueExpression are the three parameters a bind on InputText
        // would supply; the expression identifies the field to the form's EditContext. Model is
        // non-null here because OnInitializedAsync created it.
        builder.AddComponentParameter(7, "Value", Model!.Username);
        builder.AddComponentParameter(8, "ValueChanged",
            EventCallback.Factory.Create<string?>(this, value => Model!.Username = value));
        builder.AddComponentParameter(9, "ValueExpression",
            (Expression<Func<string?>>)(() => Model!.Username));
        builder.CloseComponent();

        builder.AddMarkupContent(10, "<label class=\"dc-label\" for=\"password\">Passwort</label>");
        builder.OpenComponent<InputText>(11);
        builder.AddAttribute(12, "id", "password");
        builder.AddAttribute(13, "class", "dc-field");
        builder.AddAttribute(14, "type", "password");
        builder.AddAttribute(15, "autocomplete", "current-password");
        builder.AddComponentParameter(16, "Value", Model!.Password);
        builder.AddComponentParameter(17, "ValueChanged",
            EventCallback.Factory.Create<string?>(this, value => Model!.Password = value));
        builder.AddComponentParameter(18, "ValueExpression",
            (Expression<Func<string?>>)(() => Model!.Password));
        builder.CloseComponent();

        builder.OpenElement(19, "label");
        builder.AddAttribute(20, "style", "display:flex; align-items:center; gap:8px; margin:12px 0;");
        builder.OpenComponent<InputCheckbox>(21);
        builder.AddComponentParameter(22, "Value", Model!.RememberMe);
        builder.AddComponentParameter(23, "ValueChanged",
            EventCallback.Factory.Create<bool>(this, value => Model!.RememberMe = value));
        builder.AddComponentParameter(24, "ValueExpression",
            (Expression<Func<bool>>)(() => Model!.RememberMe));
        builder.CloseComponent();
        // The 30 days in the label matches the ExpiresUtc set in SignInAsync.
        builder.AddMarkupContent(25, "<span>Angemeldet bleiben (30 Tage)</span>");
        builder.CloseElement();

        builder.OpenComponent<MudButton>(26);
        builder.AddComponentParameter(27, "ButtonType", ButtonType.Submit);
        builder.AddComponentParameter(28, "Variant", Variant.Filled);
        builder.AddComponentParameter(29, "Color", Color.Primary);
        builder.AddComponentParameter(30, "FullWidth", true);
        builder.AddAttribute(31, "ChildContent",
            (RenderFragment)(button => button.AddContent(0, "Anmelden")));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Keeps a model already bound from the POST and only creates an empty one on GET.
        Model ??= new();

        // The setup check runs before the sign-in check, so an unfinished setup redirects even
        // signed-in users.
        var completed = await SetupService.IsSetupCompletedAsync();
        if (!completed)
        {
            Navigation.NavigateTo("/setup");
            return;
        }

        if (HttpContext.User.Identity?.IsAuthenticated == true)
        {
            Navigation.NavigateTo("/");
        }
    }

    private async Task LoginAsync()
    {
        // Missing fields are sent as empty strings rather than null.
        var (result, user) = await SetupService.VerifyLoginAsync(
            Model.Username ?? "", Model.Password ?? "");

        switch (result)
        {
            // Success with a null user is not matched here and falls to the generic error.
            case LoginResult.Success when user != null:
                // Sign-in happens before navigation so the cookie is issued with this response.
                await SignInAsync(user);
                Navigation.NavigateTo(GetSafeReturnUrl());
                return;
            case LoginResult.LockedOut:
                _error = "Zu viele Fehlversuche — die Anmeldung ist für 30 Sekunden gesperrt. Bitte kurz warten.";
                return;
            case LoginResult.NotConfigured:
                Navigation.NavigateTo("/setup");
                return;
            default:
                // One message covers both unknown users and wrong passwords.
                _error = "Benutzername oder Passwort ist nicht korrekt.";
                return;
        }
    }

    private async Task SignInAsync(AppUser user)
    {
        // Name falls back to Username when DisplayName is blank, e.g. DisplayName "  " yields the
        // username.
        var claims = new List<Claim>
        {
            new(ClaimTypes.Name, string.IsNullOrWhiteSpace(user.DisplayName)
                ? user.Username : user.DisplayName),
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new("dc:username", user.Username)
        };
        // Supplying an authentication type makes the identity count as authenticated.
        var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);

        // RememberMe true gives a persistent cookie expiring now plus 30 days; false gives a
        // non-persistent cookie with no explicit expiry.
        var props = new AuthenticationProperties
        {
            IsPersistent = Model.RememberMe,
            ExpiresUtc = Model.RememberMe ? DateTimeOffset.UtcNow.AddDays(30) : null
        };

        await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme,
            new ClaimsPrincipal(identity), props);
    }

    /// <summary>
    /// Accepts only paths starting with a single "/" and containing no colon. For example
    /// "/orders?id=5" is returned, while "//host", "/\host" and "/a:b" all fall back to "/", as
    /// does a null or empty value.
    /// </summary>
    private string GetSafeReturnUrl()
    {
        // Nur relative Pfade erlauben (kein Open-Redirect auf fremde Seiten).
        if (!string.IsNullOrEmpty(ReturnUrl)
            && ReturnUrl.StartsWith('/')
            && !ReturnUrl.StartsWith("//", StringComparison.Ordinal)
            && !ReturnUrl.StartsWith("/\\", StringComparison.Ordinal)
            && !ReturnUrl.Contains(':', StringComparison.Ordinal))
        {
            return ReturnUrl;
        }
        return "/";
    }

    /// <summary>
    /// Holds the posted form values; RememberMe is false unless the checkbox binds true.
    /// </summary>
    public sealed class LoginModel
    {
        public string? Username { get; set; }
        public string? Password { get; set; }
        public bool RememberMe { get; set; }
    }
}
