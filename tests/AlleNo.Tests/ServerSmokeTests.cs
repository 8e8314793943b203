namespace AlleNo.Tests;

public class ServerSmokeTests
{
    [Fact]
    public async Task FreshServer_SendsLoginToSetup()
    {
        using var factory = new ServerFactory();
        // Redirects are not followed, so the Location header can be checked.
        using var client = factory.CreateClient(new() { AllowAutoRedirect = false });
        var response = await client.GetAsync("/login");
        Assert.EndsWith("/setup", response.Headers.Location?.OriginalString);
        // Startup creates the database file in the data folder.
        Assert.True(File.Exists(Path.Combine(factory.DataDir, "alleno.db")));
    }
}
