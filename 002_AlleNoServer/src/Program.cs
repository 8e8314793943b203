using AlleNo.Server.Api;
using AlleNo.Server.Auth;
using AlleNo.Server.Components;
using AlleNo.Server.Data;
using AlleNo.Server.Infrastructure;
using AlleNo.Server.Packaging;
using AlleNo.Server.Remote;
using AlleNo.Server.Services;
using AlleNo.Shared;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using MudBlazor.Services;
using Serilog;

var builder = WebApplication.CreateBuilder(args);
// Serves the framework and package assets (blazor.web.js, MudBlazor) also outside Development.
builder.WebHost.UseStaticWebAssets();

var paths = new ServerPaths(builder.Configuration);
builder.Services.AddSingleton(paths);
// The staged restore is applied before the database, logs or keys are opened. The result is the
// safety-copy path, or null if nothing was restored.
var restoredFrom = BackupService.ApplyStagedRestore(paths);

builder.Services.AddSerilog(log => log
    .MinimumLevel.Information()
    .MinimumLevel.Override("Microsoft.AspNetCore", Serilog.Events.LogEventLevel.Warning)
    .MinimumLevel.Override("Microsoft.EntityFrameworkCore", Serilog.Events.LogEventLevel.Warning)
    .WriteTo.Console()
    .WriteTo.File(Path.Combine(paths.LogsDir, "alleno-.log"),
        rollingInterval: RollingInterval.Day,
        retainedFileCountLimit: 14,
        shared: true,
        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"));

// The certificate has to exist before the Kestrel HTTPS binding below. The same instance serves
// the thumbprint for the setup download.
var certificates = new CertificateManager(paths);
builder.Services.AddSingleton(certificates);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    // Listens on all interfaces. The port defaults to 9443 when ServerPort is not configured.
    kestrel.ListenAnyIP(builder.Configuration.GetValue("ServerPort", 9443),
        listen => listen.UseHttps(certificates.Certificate));
});

// The fixed application name and key folder keep auth cookies and data protected through Data
// Protection readable across restarts.
builder.Services.AddDataProtection()
    .SetApplicationName("AlleNo")
    .PersistKeysToFileSystem(new DirectoryInfo(paths.KeysDir));

builder.Services.AddDbContext<AlleNoDbContext>(options => options.UseSqlite($"Data Source={paths.DatabasePath}"));
builder.Services.AddScoped<Microsoft.AspNetCore.Components.Server.Circuits.CircuitHandler, FreshDbContextCircuitHandler>();

builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        options.LoginPath = "/login";
        options.Cookie.Name = "AlleNo.Auth";
    })
    .AddScheme<AuthenticationSchemeOptions, AgentAuthenticationHandler>(AgentAuthScheme.Scheme, null);
builder.Services.AddAuthorization();
builder.Services.AddCascadingAuthenticationState();

builder.Services.AddRazorComponents()
    .AddInteractiveServerComponents()
    .AddHubOptions(hub => hub.MaximumReceiveMessageSize = CircuitLimits.MaxReceiveMessageBytes);
builder.Services.AddMudServices();

builder.Services.AddSingleton<SecretProtector>();
builder.Services.AddSingleton<UiEventService>();
builder.Services.AddScoped<SettingsService>();
builder.Services.AddScoped<EnrollmentService>();
builder.Services.AddScoped<SetupService>();
builder.Services.AddSingleton<PackageStore>();
builder.Services.AddScoped<PackageService>();
builder.Services.AddSingleton<InstallerAnalyzer>();
builder.Services.AddScoped<ImportExportService>();
builder.Services.AddScoped<UpdateMatrixService>();
builder.Services.AddScoped<JobService>();
builder.Services.AddScoped<DeviceService>();
builder.Services.AddScoped<InventoryService>();
builder.Services.AddScoped<WindowsUpdateService>();
builder.Services.AddScoped<BitLockerService>();
builder.Services.AddScoped<WakeOnLanService>();
builder.Services.AddScoped<ScriptService>();
builder.Services.AddSingleton<LogReader>();
builder.Services.AddScoped<UserService>();
builder.Services.AddScoped<AlleNo.Server.Messaging.SmtpMailService>();
// Hosted services are singletons. This one gets the scoped DbContext, SettingsService and
// SmtpMailService through its own scope on every tick.
builder.Services.AddHostedService<AlleNo.Server.Messaging.SmtpFailureDigestService>();
builder.Services.AddSingleton<IAgentPackageInfo, AgentPackageInfo>();
builder.Services.AddScoped<AgentUpdateService>();
builder.Services.AddSingleton<BackupService>();
builder.Services.AddSingleton<RemoteSessionRegistry>();
builder.Services.AddScoped<RemoteAssistService>();
builder.Services.AddHostedService<RemoteSessionSweeper>();
builder.Services.AddScoped<ScheduleService>();
builder.Services.AddScoped<PlanService>();
builder.Services.AddHostedService<ScheduleRunner>();

var app = builder.Build();
if (restoredFrom is not null)
    app.Logger.LogWarning("Sicherung wiederhergestellt; der vorherige Stand liegt in {SafetyCopy}.", restoredFrom);

using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds the schema only when the database does not exist yet. It does not
    // change an existing one.
    scope.ServiceProvider.GetRequiredService<AlleNoDbContext>().Database.EnsureCreated();
}

// Authentication must run before authorization, and both before antiforgery and the endpoints.
app.UseAuthentication();
app.UseAuthorization();
app.UseAntiforgery();
// WebSockets must be enabled before endpoints such as the remote relay receive upgrade requests.
app.UseWebSockets();

app.MapStaticAssets();
app.MapAgentApi();
app.MapPackageAdminEndpoints();
app.MapSettingsEndpoints();
app.MapRemoteRelay();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode();

app.Run();
