using AlleNo.Server.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlleNo.Tests;

/// <summary>The script library's rules.</summary>
public class ScriptServiceTests : IDisposable
{
    private readonly TestDb _t = new();
    private readonly ScriptService _scripts;

    public ScriptServiceTests() => _scripts = new ScriptService(_t.Db, _t.Events, _t.Secrets, NullLogger<ScriptService>.Instance);

    public void Dispose() => _t.Dispose();

    /// <summary>
    /// The name has surrounding spaces so trimming can be checked.
    /// </summary>
    private static ScriptRequest Request(string content = "Get-Date", string codes = "0", int timeout = 30, string? password = null)
        => new() { Name = " Aufräumen ", Content = content, SuccessExitCodes = codes, TimeoutMinutes = timeout,
            NetworkPath = @"\\srv\share", NetworkUser = "svc", NetworkPassword = password };

    [Fact]
    public async Task CreateAndUpdate_NormalizeInput_AndKeepTheStoredPassword()
    {
        // The codes are trimmed and de-duplicated in first-seen order: " 3010, 0,3010 " becomes
        // "3010,0".
        var script = await _scripts.CreateAsync(Request(codes: " 3010, 0,3010 ", password: "geheim"));
        Assert.Equal(("Aufräumen", "3010,0"), (script.Name, script.SuccessExitCodes));

        // The update carries no password, and the stored one is kept.
        Assert.True(await _scripts.UpdateAsync(script.Id, Request(content: "Get-Date -Format o")));
        var stored = await _t.NewContext().Scripts.SingleAsync();
        Assert.Equal("Get-Date -Format o", stored.Content);
        Assert.Equal("geheim", _t.Secrets.Unprotect(stored.NetworkPasswordEncrypted));
        // An unknown id gives false rather than an exception.
        Assert.False(await _scripts.UpdateAsync(Guid.NewGuid(), Request()));

        await Assert.ThrowsAsync<ArgumentException>(() => _scripts.CreateAsync(Request(content: " ")));
        // 1441 minutes, one more than a day, is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => _scripts.CreateAsync(Request(timeout: 1441)));
        await Assert.ThrowsAsync<ArgumentException>(() => _scripts.CreateAsync(Request(codes: "0,x")));
        // Content of 200,001 characters is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => _scripts.CreateAsync(Request(content: new string('a', 200_001))));
    }
}
