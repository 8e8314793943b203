using AlleNo.Server.Auth;
using AlleNo.Server.Infrastructure;
using AlleNo.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Tests;

public class SetupAndLoginTests : IDisposable
{
    private readonly TestDb _t = new();
    private readonly SetupService _setup;

    public SetupAndLoginTests()
    {
        _setup = new SetupService(_t.Db, _t.Settings, _t.Enrollment, new CertificateManager(_t.Paths));
    }

    public void Dispose() => _t.Dispose();

    [Fact]
    public async Task Setup_CreatesFirstAccountAndToken_AndCannotRunTwice()
    {
        // Before setup has run, every login reports NotConfigured rather than InvalidCredentials.
        Assert.Equal(LoginResult.NotConfigured, (await _setup.VerifyLoginAsync("admin", "x")).Result);

        var result = await _setup.CompleteSetupAsync("Musterfirma", "alleno.kunde.local", "Admin", "correct horse battery", "correct horse battery");

        Assert.True(result.Success, result.Error);
        // The username is stored in lower case, so "Admin" comes back as "admin".
        Assert.Equal("admin", result.CreatedUser!.Username);
        Assert.False(string.IsNullOrEmpty(result.EnrollmentToken));
        // 40 characters is the hex form of a 20-byte SHA-1 certificate thumbprint.
        Assert.Equal(40, result.CertThumbprint!.Length);
        var stored = await _t.Db.EnrollmentTokens.SingleAsync();
        // Only the hash of the enrollment token is stored, not the token itself.
        Assert.Equal(EnrollmentService.HashToken(result.EnrollmentToken!), stored.TokenHash);
        Assert.Equal("Musterfirma", await new SettingsService(_t.Db).GetInstallationNameAsync());

        // A second setup is refused even with valid input, and no second account is added.
        var again = await _setup.CompleteSetupAsync("Andere", "", "zweiter", "correct horse battery", "correct horse battery");
        Assert.False(again.Success);
        Assert.Equal(1, await _t.Db.Users.CountAsync());
    }

    [Theory]
    [InlineData("", "admin", "correct horse battery", "correct horse battery")]
    [InlineData("Musterfirma", "admin", "kurz", "kurz")]
    [InlineData("Musterfirma", "admin", "correct horse battery", "correct horse batterY")]
    public async Task Setup_RefusesMissingNameShortOrMismatchedPassword(string name, string user, string pw, string repeat)
    {
        var result = await _setup.CompleteSetupAsync(name, "", user, pw, repeat);
        Assert.False(result.Success);
        Assert.NotNull(result.Error);
        // A refused setup leaves the installation unconfigured, so setup can still be run.
        Assert.False(await _setup.IsSetupCompletedAsync());
    }

    [Fact]
    public async Task Login_SucceedsRefusesWrongPassword_AndLocksOutAfterRepeatedFailures()
    {
        await _setup.CompleteSetupAsync("Musterfirma", "", "admin", "correct horse battery", "correct horse battery");

        // Username matching ignores case.
        var ok = await _setup.VerifyLoginAsync("ADMIN", "correct horse battery");
        Assert.Equal(LoginResult.Success, ok.Result);
        Assert.NotNull(ok.User!.LastLoginAtUtc);
        Assert.Equal(LoginResult.InvalidCredentials, (await _setup.VerifyLoginAsync("admin", "wrong")).Result);
        // An unknown user gets the same result as a wrong password.
        Assert.Equal(LoginResult.InvalidCredentials, (await _setup.VerifyLoginAsync("nobody", "correct horse battery")).Result);

        // The wrong password above already counted once, so this loop brings the run to
        // MaxFailedLogins failures.
        for (var i = 1; i < SetupService.MaxFailedLogins; i++)
            await _setup.VerifyLoginAsync("admin", "wrong");
        // The fifth failure in a row locks the account: even the right password is refused now.
        Assert.Equal(LoginResult.LockedOut, (await _setup.VerifyLoginAsync("admin", "correct horse battery")).Result);

        var user = await _t.Db.Users.SingleAsync();
        // Moving the lock end into the past stands in for waiting out the lockout.
        user.LockedUntilUtc = DateTime.UtcNow.AddSeconds(-1);
        await _t.Db.SaveChangesAsync();
        Assert.Equal(LoginResult.Success, (await _setup.VerifyLoginAsync("admin", "correct horse battery")).Result);
    }
}
