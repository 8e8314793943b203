using AlleNo.Server.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace AlleNo.Server.Data;

/// <summary>Die Datenbank des Servers (SQLite, angelegt mit EnsureCreated).</summary>
public sealed class AlleNoDbContext : DbContext
{
    public AlleNoDbContext(DbContextOptions<AlleNoDbContext> options) : base(options)
    {
    }

    public DbSet<Device> Devices => Set<Device>();
    public DbSet<HardwareInventory> HardwareInventories => Set<HardwareInventory>();
    public DbSet<SoftwareInventoryItem> SoftwareInventoryItems => Set<SoftwareInventoryItem>();
    public DbSet<Package> Packages => Set<Package>();
    public DbSet<PackageVersion> PackageVersions => Set<PackageVersion>();
    public DbSet<Script> Scripts => Set<Script>();
    public DbSet<DeploymentJob> DeploymentJobs => Set<DeploymentJob>();
    public DbSet<JobHistoryEntry> JobHistoryEntries => Set<JobHistoryEntry>();
    public DbSet<Plan> Plans => Set<Plan>();
    public DbSet<PlanStep> PlanSteps => Set<PlanStep>();
    public DbSet<PlanRun> PlanRuns => Set<PlanRun>();
    public DbSet<ScheduledJob> ScheduledJobs => Set<ScheduledJob>();
    public DbSet<WindowsUpdateStatus> WindowsUpdateStatuses => Set<WindowsUpdateStatus>();
    public DbSet<WindowsUpdatePendingItem> WindowsUpdatePendingItems => Set<WindowsUpdatePendingItem>();
    public DbSet<BitLockerStatus> BitLockerStatuses => Set<BitLockerStatus>();
    public DbSet<BitLockerVolume> BitLockerVolumes => Set<BitLockerVolume>();
    public DbSet<BitLockerRecoveryKey> BitLockerRecoveryKeys => Set<BitLockerRecoveryKey>();
    public DbSet<BitLockerKeyAccessLog> BitLockerKeyAccessLogs => Set<BitLockerKeyAccessLog>();
    public DbSet<RemoteSessionLog> RemoteSessionLogs => Set<RemoteSessionLog>();
    public DbSet<AppUser> Users => Set<AppUser>();
    public DbSet<EnrollmentToken> EnrollmentTokens => Set<EnrollmentToken>();
    public DbSet<Setting> Settings => Set<Setting>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // HardwareInventory shares the device's key: its DeviceId is both primary and foreign key,
        // giving at most one row per device.
        modelBuilder.Entity<HardwareInventory>().HasKey(h => h.DeviceId);
        modelBuilder.Entity<Device>()
            .HasOne(d => d.HardwareInventory).WithOne().HasForeignKey<HardwareInventory>(h => h.DeviceId);

        modelBuilder.Entity<WindowsUpdateStatus>().HasKey(w => w.DeviceId);
        modelBuilder.Entity<Device>()
            .HasOne(d => d.WindowsUpdateStatus).WithOne().HasForeignKey<WindowsUpdateStatus>(w => w.DeviceId);
        // Pending items point at WindowsUpdateStatus through DeviceId, the status row's key, not
        // at Device directly.
        modelBuilder.Entity<WindowsUpdateStatus>()
            .HasMany(w => w.PendingItems).WithOne().HasForeignKey(i => i.DeviceId);

        // Keyed by DeviceId, so there is one status per device; no relation to Device is
        // configured here.
        modelBuilder.Entity<BitLockerStatus>().HasKey(b => b.DeviceId);

        modelBuilder.Entity<DeploymentJob>()
            .HasMany(j => j.History).WithOne().HasForeignKey(h => h.JobId);

        // Composite key: a device can be a target of the same scheduled job only once.
        modelBuilder.Entity<ScheduleTarget>().HasKey(t => new { t.ScheduledJobId, t.DeviceId });
        modelBuilder.Entity<ScheduledJob>()
            .HasMany(s => s.Targets).WithOne().HasForeignKey(t => t.ScheduledJobId);

        // Settings are found by their string key; there is no separate id.
        modelBuilder.Entity<Setting>().HasKey(s => s.Key);
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // SQLite gives DateTime values back as Unspecified; every stored value is UTC.
        configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
        // Also applies to nullable properties; null passes through unchanged.
        configurationBuilder.Properties<DateTime?>().HaveConversion<UtcDateTimeConverter>();
    }

    /// <summary>
    /// Writing leaves the value as is, so a Local or Unspecified value is stored without
    /// conversion. Reading only relabels the kind as Utc.
    /// </summary>
    private sealed class UtcDateTimeConverter() : ValueConverter<DateTime, DateTime>(
        v => v, v => DateTime.SpecifyKind(v, DateTimeKind.Utc));
}
