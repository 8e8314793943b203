using AlleNo.Server.Data;
using AlleNo.Server.Infrastructure;
using AlleNo.Server.Services;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlleNo.Tests;

/// <summary>A fresh in-memory SQLite database and data folder for one test.</summary>
public sealed class TestDb : IDisposable
{
    /// <summary>
    /// An in-memory SQLite database lives only while this connection is open, so it stays open for
    /// the whole test and every context shares it.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");

    public TestDb()
    {
        _connection.Open();
        // A unique temp folder per test keeps the data files of parallel tests apart.
        DataDir = Directory.CreateTempSubdirectory("alleno-test-").FullName;
        Paths = new ServerPaths(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["DataDir"] = DataDir }).Build());
        Db = NewContext();
        Db.Database.EnsureCreated();
    }

    public string DataDir { get; }
    public ServerPaths Paths { get; }
    public AlleNoDbContext Db { get; }
    /// <summary>
    /// Ephemeral keys live only in memory, so protected secrets can be read only within this
    /// instance.
    /// </summary>
    public SecretProtector Secrets { get; } = new(new EphemeralDataProtectionProvider());
    public UiEventService Events { get; } = new(NullLogger<UiEventService>.Instance);
    public SettingsService Settings => new(Db);
    public EnrollmentService Enrollment => new(Db, Secrets, Settings, Events, NullLogger<EnrollmentService>.Instance);

    /// <summary>A second context on the same database, as another request would have.</summary>
    public AlleNoDbContext NewContext()
        => new(new DbContextOptionsBuilder<AlleNoDbContext>().UseSqlite(_connection).Options);

    public void Dispose()
    {
        // Contexts are disposed before the connection that holds the database.
        Db.Dispose();
        Events.Dispose();
        _connection.Dispose();
        // A folder that cannot be deleted does not fail the test.
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
    }
}
