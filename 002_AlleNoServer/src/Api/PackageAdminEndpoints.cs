using System.Security.Cryptography;
using AlleNo.Server.Packaging;
using AlleNo.Server.Services;
using Microsoft.AspNetCore.Http.Features;

namespace AlleNo.Server.Api;

/// <summary>
/// Die Endpunkte der Konsole für Installer-Uploads sowie Export und Import von <c>.dcx</c>-Dateien.
/// Der Browser schickt die Dateien roh per PUT (<c>alleNo.uploadPackage</c>), mit dem Anmelde-Cookie;
/// die Export-Pfade sind die von <c>ApiRoutes.AdminExportPackage/AdminExportScript</c>.
/// </summary>
public static class PackageAdminEndpoints
{
    public static void MapPackageAdminEndpoints(this WebApplication app)
    {
        // The group has an empty prefix, so the paths below are absolute, and every route in it
        // requires a signed-in user.
        var admin = app.MapGroup("").RequireAuthorization();

        // Der Name kommt als Query-Parameter, der Inhalt als Body; Antwort passt zu PackageNew.UploadJsResult.
        admin.MapPut("/api/admin/uploads", async (string name, HttpContext http, PackageStore store, InstallerAnalyzer analyzer) =>
        {
            // This handler leaves the temp file in place; the returned tempId is what names it
            // afterwards.
            var tempId = Guid.NewGuid();
            var path = store.GetUploadTempPath(tempId);
            var (size, sha256) = await SaveBodyAsync(http, path);
            // fileName keeps only the last path segment of the query value, e.g. "a/b/setup.exe"
            // becomes "setup.exe".
            return Results.Ok(new
            {
                tempId,
                sizeBytes = size,
                analysis = analyzer.Analyze(path, name),
                fileName = Path.GetFileName(name),
                sha256,
            });
        });

        admin.MapPut("/api/admin/import", async (HttpContext http, PackageStore store, ImportExportService exchange) =>
        {
            var path = store.GetUploadTempPath(Guid.NewGuid());
            try
            {
                await SaveBodyAsync(http, path);
                return Results.Ok(await exchange.ImportAsync(path, http.RequestAborted));
            }
            finally
            {
                // The import file is removed on every outcome. File.Delete does not throw if
                // SaveBodyAsync has already deleted it.
                File.Delete(path);
            }
        });

        // Unknown ids return 404 before any archive bytes are written.
        admin.MapGet("/api/admin/export/package/{id:guid}",
            async (Guid id, HttpContext http, ImportExportService exchange)
                => await exchange.GetPackageNameAsync(id) is { } name
                    ? Archive(http, name, body => exchange.WritePackageArchiveAsync(id, body, http.RequestAborted))
                    : Results.NotFound());

        admin.MapGet("/api/admin/export/script/{id:guid}",
            async (Guid id, HttpContext http, ImportExportService exchange)
                => await exchange.GetScriptNameAsync(id) is { } name
                    ? Archive(http, name, body => exchange.WriteScriptArchiveAsync(id, body, http.RequestAborted))
                    : Results.NotFound());
    }

    /// <summary>Schreibt den Body (bis mehrere GB) in die Datei und gibt Größe und SHA-256 zurück.</summary>
    private static async Task<(long Size, string Sha256)> SaveBodyAsync(HttpContext http, string path)
    {
        // Lifts the body size limit for this request only. This must run before the body is first
        // read. If the server does not offer the feature, the call is skipped.
        http.Features.Get<IHttpMaxRequestBodySizeFeature>()?.MaxRequestBodySize = null;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // CreateNew throws if the file already exists instead of overwriting it.
            await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
            // 81920 bytes stays below the 85,000-byte large object heap threshold.
            var buffer = new byte[81920];
            int read;
            while ((read = await http.Request.Body.ReadAsync(buffer, http.RequestAborted)) > 0)
            {
                // The hash and the file get the same bytes in the same order, so the digest
                // matches the stored file.
                sha.AppendData(buffer, 0, read);
                await file.WriteAsync(buffer.AsMemory(0, read), http.RequestAborted);
            }
            // Lower-case hex, 64 characters.
            return (file.Length, Convert.ToHexStringLower(sha.GetHashAndReset()));
        }
        catch
        {
            // Any failure, including an aborted request, removes the partial file before
            // rethrowing.
            File.Delete(path);
            throw;
        }
    }

    private static IResult Archive(HttpContext http, string name, Func<Stream, Task> write)
    {
        // ZipArchive schreibt beim Schließen synchron in den Antwort-Stream.
        http.Features.Get<IHttpBodyControlFeature>()?.AllowSynchronousIO = true;
        // Characters that are invalid in file names are dropped, e.g. "A/B" becomes "AB.dcx".
        var fileName = string.Concat(name.Split(Path.GetInvalidFileNameChars())) + ".dcx";
        return Results.Stream(write, "application/octet-stream", fileName);
    }
}
