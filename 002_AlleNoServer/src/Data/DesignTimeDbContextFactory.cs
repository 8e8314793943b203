using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace AlleNo.Server.Data;

/// <summary>
/// Used ONLY by `dotnet ef` tooling at design time. Produces a DbContext bound to a throwaway
/// SQLite database so migrations can be authored against a known model without bringing up a
/// real database.
/// </summary>
public sealed class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<AlleNoDbContext>
{
    /// <summary>
    /// The args passed in by the tooling are ignored, so the design-time database never depends on
    /// command-line input or server configuration.
    /// </summary>
    public AlleNoDbContext CreateDbContext(string[] args)
    {
        // The relative path resolves against the working directory of the tooling run, so the
        // database file lands wherever dotnet ef is invoked.
        var options = new DbContextOptionsBuilder<AlleNoDbContext>()
            .UseSqlite("Data Source=alleno-designtime.db")
            .Options;

        return new AlleNoDbContext(options);
    }
}
