using System.Net;
using System.Net.Sockets;
using System.Text;
using AlleNo.Server.Auth;
using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Infrastructure;
using AlleNo.Server.Messaging;
using AlleNo.Server.Services;
using AlleNo.Shared.Enums;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AlleNo.Tests;

public class SettingsTests : IDisposable
{
    private readonly TestDb _t = new();

    public void Dispose() => _t.Dispose();

    [Fact]
    public async Task Users_LowerCaseUniqueNames_PasswordLength_NotOneselfNotTheLast()
    {
        var users = new UserService(_t.Db);
        // Null means success, and any other value is an error message.
        Assert.Null(await users.CreateUserAsync("Admin", null, "ein langes passwort"));
        // Names are compared in lower case, so "ADMIN" clashes with "Admin".
        Assert.NotNull(await users.CreateUserAsync("ADMIN", null, "ein langes passwort"));
        // "zu kurz" is below the minimum password length.
        Assert.NotNull(await users.CreateUserAsync("max", null, "zu kurz"));
        var admin = Assert.Single(await users.GetUsersAsync());
        Assert.Equal("admin", admin.Username);

        // A user cannot delete themselves, even when written with other case and spaces.
        Assert.NotNull(await users.DeleteUserAsync(admin.Id, " Admin "));
        // The last remaining user cannot be deleted.
        Assert.NotNull(await users.DeleteUserAsync(admin.Id, "jemand"));
        Assert.Null(await users.CreateUserAsync("max", "Max Mustermann", "noch ein langes passwort"));
        // With "max" present, "admin" is no longer the last user.
        Assert.Null(await users.DeleteUserAsync(admin.Id, "max"));

        Assert.NotNull(await users.ChangeOwnPasswordAsync("max", "falsches passwort", "ganz neues passwort"));
        Assert.Null(await users.ChangeOwnPasswordAsync("max", "noch ein langes passwort", "ganz neues passwort"));
        // Only "max" is left, so SingleAsync finds the changed user.
        Assert.True(SetupService.VerifyPassword(await _t.Db.Users.SingleAsync(), "ganz neues passwort"));
    }

    [Fact]
    public async Task EnrollmentKeys_RevokeUnusedKeepsUsedAndRollout_RotateRenewsRollout()
    {
        var enrollment = _t.Enrollment;
        var (used, _) = await enrollment.CreateEnrollmentTokenAsync("benutzt");
        await enrollment.CreateEnrollmentTokenAsync(null);
        // The rollout secret is created once and returned unchanged afterwards.
        var rollout = await enrollment.GetOrCreateRolloutSecretAsync();
        Assert.Equal(rollout, await enrollment.GetOrCreateRolloutSecretAsync());
        (await _t.Db.EnrollmentTokens.FindAsync(used.Id))!.LastUsedAtUtc = DateTime.UtcNow;
        await _t.Db.SaveChangesAsync();

        // Only the unused token is revoked; the used token and the rollout stay active.
        Assert.Equal(1, await enrollment.RevokeUnusedTokensAsync());
        Assert.Equal(2, (await enrollment.GetEnrollmentTokensAsync()).Count(t => t.IsActive));
        Assert.True(await enrollment.RevokeEnrollmentTokenAsync(used.Id));
        // Revoking an already revoked token gives false.
        Assert.False(await enrollment.RevokeEnrollmentTokenAsync(used.Id));

        await enrollment.RotateRolloutTokenAsync();
        // Rotation leaves no active token. The next GetOrCreate makes a new rollout secret.
        Assert.DoesNotContain(await enrollment.GetEnrollmentTokensAsync(), t => t.IsActive);
        Assert.NotEqual(rollout, await enrollment.GetOrCreateRolloutSecretAsync());
    }

    private sealed class FakeAgentPackage(AgentPackage? package) : IAgentPackageInfo
    {
        public AgentPackage? GetCurrent() => package;
    }

    [Fact]
    public async Task AgentUpdateGate_HoldsOthersBackUntilTheTestPcReportsTheVersion()
    {
        Assert.Equal(TestDeviceGateState.NoPackage,
            await new AgentUpdateService(_t.Db, _t.Settings, new FakeAgentPackage(null)).GetTestDeviceStateAsync());
        var updates = new AgentUpdateService(_t.Db, _t.Settings, new FakeAgentPackage(new("1.5.0", "abc", "/agent.msi", 1)));
        Device NewDevice(string name) => new() { Hostname = name, MachineUuid = name, Status = DeviceStatus.Active, AgentVersion = "1.4.9", LastSeenUtc = DateTime.UtcNow };
        var test = NewDevice("test");
        var other = NewDevice("other");
        _t.Db.Devices.AddRange(test, other);
        await _t.Db.SaveChangesAsync();

        Assert.Equal(TestDeviceGateState.NoTestDevice, await updates.GetTestDeviceStateAsync());
        // Without a test PC, every device is offered the update.
        Assert.Equal("1.5.0", (await updates.GetOfferAsync(other))?.Version);

        await _t.Settings.SetAgentUpdateTestDeviceIdAsync(test.Id);
        Assert.Equal(TestDeviceGateState.Testing, await updates.GetTestDeviceStateAsync());
        // While the test PC is testing, only it gets the offer.
        Assert.Null(await updates.GetOfferAsync(other));
        Assert.NotNull(await updates.GetOfferAsync(test));

        test.AgentUpdateFailedVersion = "1.5.0";
        await _t.Db.SaveChangesAsync();
        Assert.Equal(TestDeviceGateState.Failed, await updates.GetTestDeviceStateAsync());
        // An override for the failed version releases the update to the others.
        await _t.Settings.SetAgentUpdateGateOverrideAsync("1.5.0");
        Assert.Equal(TestDeviceGateState.Overridden, await updates.GetTestDeviceStateAsync());
        Assert.NotNull(await updates.GetOfferAsync(other));
        await _t.Settings.SetAgentUpdateGateOverrideAsync(null);

        test.AgentUpdateFailedVersion = null;
        // A test PC last seen 25 hours ago is unusable.
        test.LastSeenUtc = DateTime.UtcNow.AddHours(-25);
        await _t.Db.SaveChangesAsync();
        Assert.Equal(TestDeviceGateState.Unusable, await updates.GetTestDeviceStateAsync());

        test.AgentVersion = "1.5.0";
        await _t.Db.SaveChangesAsync();
        // Once the test PC reports the offered version, the gate has passed.
        Assert.Equal(TestDeviceGateState.Passed, await updates.GetTestDeviceStateAsync());
        Assert.NotNull(await updates.GetOfferAsync(other));
        // The test PC is already on that version and gets no offer.
        Assert.Null(await updates.GetOfferAsync(test));
        await _t.Settings.SetAgentAutoUpdateAsync(false);
        // With auto-update off, nobody is offered the update, even after the gate passed.
        Assert.Null(await updates.GetOfferAsync(other));
    }

    [Fact]
    public async Task AgentMsi_IsServedWithoutSignIn_TheSetupScriptIsNot()
    {
        using var server = new ServerFactory();
        var msi = Path.Combine(server.DataDir, "agent.msi");
        await File.WriteAllTextAsync(msi, "MSI");
        // The package info is replaced with a fake that points at the file written above.
        using var app = server.WithWebHostBuilder(b => b.ConfigureTestServices(s
            => s.AddSingleton<IAgentPackageInfo>(new FakeAgentPackage(new("1.5.0", "abc", msi, 3)))));
        using var client = app.CreateClient(new() { AllowAutoRedirect = false });
        Assert.Equal("MSI", await client.GetStringAsync("/downloads/agent.msi"));
        // Without a sign-in cookie, the setup script redirects instead of being served.
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/downloads/agent-setup.cmd")).StatusCode);
    }

    [Fact]
    public async Task SmtpTestMail_UsesTheSavedSettings_AndRecordsAFailure()
    {
        // Port 0 lets the system choose a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The receiver is started before the mail is sent and is awaited afterwards.
        var received = ServeOneMailAsync(listener);
        var mail = new SmtpMailService(_t.Settings, _t.Secrets);
        await mail.SaveConfigAsync(new SmtpFormInput(true, "127.0.0.1", port, SmtpEncryption.None, null, "geheim",
            false, "alleno@firma.example", "a@firma.example; b@firma.example", 5));
        var stored = await _t.Settings.GetAsync(SettingsService.SmtpPasswordKey);
        Assert.Equal("geheim", _t.Secrets.Unprotect(stored));
        // An empty password keeps the stored ciphertext unchanged.
        await mail.SaveConfigAsync(new SmtpFormInput(true, "127.0.0.1", port, SmtpEncryption.None, null, "",
            false, "alleno@firma.example", "a@firma.example; b@firma.example", 5));
        Assert.Equal(stored, await _t.Settings.GetAsync(SettingsService.SmtpPasswordKey));

        var (ok, error) = await mail.SendTestAsync();
        Assert.True(ok, error);
        var dialog = await received;
        // The recipient list is split at ";", and each address gets its own RCPT.
        Assert.Contains("RCPT TO:<b@firma.example>", dialog);
        Assert.Contains("Subject: AlleNo: Testmail", dialog);

        listener.Stop();
        // With the listener stopped the send fails, and the error is kept in the settings.
        Assert.False((await mail.SendTestAsync()).Ok);
        Assert.NotNull(await _t.Settings.GetSmtpLastErrorAsync());
    }

    /// <summary>Ein kleiner SMTP-Empfänger für genau eine Verbindung; liefert den Dialog.</summary>
    private static async Task<string> ServeOneMailAsync(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        using var reader = new StreamReader(client.GetStream());
        await using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
        var dialog = new StringBuilder();
        await writer.WriteLineAsync("220 test");
        // Every command is answered with 250. DATA first gets 354 and takes the body up to the
        // lone "." line.
        while (await reader.ReadLineAsync() is { } line && !line.StartsWith("QUIT"))
        {
            dialog.AppendLine(line);
            if (line.StartsWith("DATA"))
            {
                await writer.WriteLineAsync("354 go");
                while (await reader.ReadLineAsync() is { } data && data != ".")
                    dialog.AppendLine(data);
            }
            await writer.WriteLineAsync("250 ok");
        }
        await writer.WriteLineAsync("221 bye");
        return dialog.ToString();
    }

    private static async Task AddUserAsync(ServerPaths paths, string name)
    {
        // The user is written straight into the database file under these paths, outside TestDb's
        // context.
        await using var db = new AlleNoDbContext(new DbContextOptionsBuilder<AlleNoDbContext>().UseSqlite($"Data Source={paths.DatabasePath}").Options);
        await db.Database.EnsureCreatedAsync();
        db.Users.Add(new AppUser { Username = name, CreatedAtUtc = DateTime.UtcNow });
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task Backup_ThenRestoreIntoAnotherDataFolder_AtTheNextStart()
    {
        using var other = new TestDb();
        var (source, target) = (_t.Paths, other.Paths);
        await AddUserAsync(source, "admin");
        // The source thumbprint is kept to compare with the target after the restore.
        var thumbprint = new CertificateManager(source).Thumbprint;
        Directory.CreateDirectory(Path.Combine(source.PackagesDir, "a"));
        await File.WriteAllTextAsync(Path.Combine(source.PackagesDir, "a", "setup.msi"), "msi");
        await AddUserAsync(target, "other");
        // The target has its own user and certificate, so the restore must replace both.
        new CertificateManager(target);

        using var backup = new MemoryStream();
        await new BackupService(source).WriteBackupAsync(backup, includePackages: true, default);
        backup.Position = 0;
        var staging = new BackupService(target);
        // A stream that is not a zip fails staging.
        Assert.False((await staging.StageRestoreAsync(new MemoryStream("kein zip"u8.ToArray()), default)).Success);
        var staged = await staging.StageRestoreAsync(backup, default);
        Assert.True(staged.Success, staged.Error);
        Assert.True(staged.IncludesPackages);

        // This drops pooled SQLite connections so the target database file can be replaced.
        SqliteConnection.ClearAllPools();
        // The result is the folder holding a safety copy of the previous database. A second apply
        // gives null because nothing is staged any more.
        var safety = BackupService.ApplyStagedRestore(target);
        Assert.True(File.Exists(Path.Combine(safety!, "alleno.db")));
        Assert.Null(BackupService.ApplyStagedRestore(target));
        Assert.Equal(thumbprint, new CertificateManager(target).Thumbprint);
        Assert.Equal("msi", await File.ReadAllTextAsync(Path.Combine(target.PackagesDir, "a", "setup.msi")));
        // Pooling=False keeps no pooled handle on the restored file.
        await using var db = new AlleNoDbContext(new DbContextOptionsBuilder<AlleNoDbContext>().UseSqlite($"Data Source={target.DatabasePath};Pooling=False").Options);
        Assert.Equal("admin", (await db.Users.SingleAsync()).Username);
    }

    [Fact]
    public async Task LogReader_ReadsTheTail_WithSearchAndErrorsOnly()
    {
        var reader = new LogReader(_t.Paths);
        await File.WriteAllLinesAsync(Path.Combine(_t.Paths.LogsDir, "alleno-20260101.log"), ["alt"]);
        // The older file is backdated a day so the listing order, newest first, is fixed.
        File.SetLastWriteTimeUtc(Path.Combine(_t.Paths.LogsDir, "alleno-20260101.log"), DateTime.UtcNow.AddDays(-1));
        await File.WriteAllLinesAsync(Path.Combine(_t.Paths.LogsDir, "alleno-20260102.log"),
        [
            "2026-01-02 08:00:00.000 +01:00 [INF] Paket Firefox hochgeladen",
            "2026-01-02 08:01:00.000 +01:00 [WRN] PC-01 antwortet nicht",
            "2026-01-02 08:02:00.000 +01:00 [ERR] Auftrag für paket Firefox fehlgeschlagen",
            "   at AlleNo.Server.Something()",
            "2026-01-02 08:03:00.000 +01:00 [INF] fertig",
        ]);

        Assert.Equal(["alleno-20260102.log", "alleno-20260101.log"], reader.ListFiles().Select(f => f.FileName));
        // errorsOnly keeps WRN and ERR. The stack-trace line belongs to the ERR entry above it and
        // gets its level.
        Assert.Equal(["WRN", "ERR", "ERR"], reader.ReadTail("alleno-20260102.log", 500, null, errorsOnly: true).Select(l => l.Level));
        // The search ignores case: "PAKET" matches both "Paket" and "paket".
        Assert.Equal(2, reader.ReadTail("alleno-20260102.log", 500, "PAKET", errorsOnly: false).Count);
        // A tail of 1 gives only the last line.
        Assert.Equal("2026-01-02 08:03:00.000 +01:00 [INF] fertig", Assert.Single(reader.ReadTail("alleno-20260102.log", 1, null, false)).Text);
        // A name that leaves the logs folder gives no lines.
        Assert.Empty(reader.ReadTail("../alleno.db", 500, null, false));
    }
}
