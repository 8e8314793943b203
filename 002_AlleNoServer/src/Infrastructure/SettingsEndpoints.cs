using System.Text;
using AlleNo.Server.Components;
using AlleNo.Server.Services;
using Microsoft.AspNetCore.Http.Features;

namespace AlleNo.Server.Infrastructure;

/// <summary>Downloads der Agent-Installation sowie Sicherung und Wiederherstellung.</summary>
public static class SettingsEndpoints
{
    public static void MapSettingsEndpoints(this WebApplication app)
    {
        // Fertiges Installationsskript mit Server-Adresse, Rollout-Schlüssel und Fingerabdruck.
        app.MapGet("/downloads/agent-setup.cmd", async (HttpContext http, SettingsService settings,
            EnrollmentService enrollment, CertificateManager certificates) =>
        {
            // The request's own host and port (443 if the request names none) are passed along
            // with the stored server URL.
            var serverUrl = UiHelpers.NormalizeServerBaseUrl(await settings.GetServerUrlAsync(),
                http.Request.Host.Host, http.Request.Host.Port ?? 443);
            var command = UiHelpers.BuildInstallCommand(serverUrl, await enrollment.GetOrCreateRolloutSecretAsync(), certificates.Thumbprint, certificates.PublicKeyPin);
            var script = $"@echo off\r\nrem AlleNo-Agent installieren (als Administrator ausfuehren)\r\n{command}\r\n";
            // ASCII bytes carry no byte-order mark, which cmd.exe would otherwise read as part of
            // the first line. The script uses CRLF line endings.
            return Results.File(Encoding.ASCII.GetBytes(script), "application/octet-stream", "AlleNo-Agent-installieren.cmd");
        }).RequireAuthorization();

        // Ohne Anmeldung: die Installationszeile lädt das MSI per curl auf dem Client-PC.
        app.MapGet("/downloads/agent.msi", (IAgentPackageInfo agentPackage)
            => agentPackage.GetCurrent() is { } package
                ? Results.File(package.Path, "application/x-msi", "AlleNo.Agent.msi", enableRangeProcessing: true)
                : Results.NotFound()).AllowAnonymous();

        // packages is bound from the query string; as a non-nullable bool it must be present.
        app.MapGet("/api/admin/backup", async (HttpContext http, BackupService backup, bool packages) =>
        {
            // ZipArchive schreibt beim Schließen eines Eintrags synchron.
            http.Features.Get<IHttpBodyControlFeature>()?.AllowSynchronousIO = true;
            // Headers must be set before WriteBackupAsync writes the first byte, because the
            // response starts at that point.
            http.Response.ContentType = "application/octet-stream";
            // The file name uses local server time.
            http.Response.Headers.ContentDisposition = $"attachment; filename=\"AlleNo-Sicherung-{DateTime.Now:yyyy-MM-dd-HHmm}.dcbak\"";
            await backup.WriteBackupAsync(http.Response.Body, packages, http.RequestAborted);
        }).RequireAuthorization();

        // Eine Voll-Sicherung kann mehrere GB groß sein.
        app.MapPut("/api/admin/restore", (HttpContext http, BackupService backup) =>
        {
            // Null lifts the body size limit for this request only. It has to be set before the
            // body is read.
            http.Features.Get<IHttpMaxRequestBodySizeFeature>()?.MaxRequestBodySize = null;
            return backup.StageRestoreAsync(http.Request.Body, http.RequestAborted);
        }).RequireAuthorization();
    }
}
