using System.Text.Json;
using AlleNo.Shared;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;

namespace AlleNo.Tests;

public class SharedContractTests
{
    [Fact]
    public void TolerantEnums_RoundTripAsNames_ReadIgnoringCase_AndUnknownNamesFallBack()
    {
        // JsonDefaults.Web writes enums by member name, not by number.
        var json = JsonSerializer.Serialize(BitLockerConversion.EncryptionInProgress, JsonDefaults.Web);
        Assert.Equal("\"EncryptionInProgress\"", json);
        Assert.Equal(BitLockerConversion.EncryptionInProgress, JsonSerializer.Deserialize<BitLockerConversion>(json, JsonDefaults.Web));
        // Names are read ignoring case.
        Assert.Equal(JobAction.RunScript, JsonSerializer.Deserialize<JobAction>("\"runscript\"", JsonDefaults.Web));
        // An unknown name falls back to Unknown instead of throwing.
        Assert.Equal(JobAction.Unknown, JsonSerializer.Deserialize<JobAction>("\"FormatDisk\"", JsonDefaults.Web));
        Assert.Equal(RemoteConsentOutcome.Unknown, JsonSerializer.Deserialize<RemoteConsentOutcome>("\"Maybe\"", JsonDefaults.Web));
        // RebootBehavior has no Unknown member: an unknown name reads as its default, Never.
        Assert.Equal(RebootBehavior.Never, JsonSerializer.Deserialize<RebootBehavior>("\"Explode\"", JsonDefaults.Web));
        // A number is not a name.
        Assert.Equal(JobAction.Unknown, JsonSerializer.Deserialize<JobAction>("2", JsonDefaults.Web));
    }

    [Fact]
    public void StrictEnums_RejectUnknownNames()
    {
        // JobStatus is read strictly, so an unknown name throws, unlike the tolerant enums above.
        Assert.ThrowsAny<JsonException>(() => JsonSerializer.Deserialize<JobStatus>("\"Teleported\"", JsonDefaults.Web));
    }

    [Fact]
    public void JobDto_TravelsWithNamesAndCamelCase_AndRoundTrips()
    {
        var job = new JobDto
        {
            JobId = Guid.NewGuid(),
            Action = JobAction.Install,
            PackageName = "7-Zip",
            Version = "24.09",
            InstallerType = InstallerType.Msi,
            WuSelection = WuUpdateSelection.All,
            SuccessExitCodes = [0, 3010],
        };
        var json = JsonSerializer.Serialize(job, JsonDefaults.Web);
        using var doc = JsonDocument.Parse(json);
        // Property names are written in camelCase, and enum values are written as names.
        Assert.Equal("Install", doc.RootElement.GetProperty("action").GetString());
        Assert.Equal("Msi", doc.RootElement.GetProperty("installerType").GetString());
        Assert.Equal("All", doc.RootElement.GetProperty("wuSelection").GetString());

        var back = JsonSerializer.Deserialize<JobDto>(json, JsonDefaults.Web)!;
        Assert.Equal(job.JobId, back.JobId);
        // The exit code list survives the round trip in order.
        Assert.Equal(new[] { 0, 3010 }, back.SuccessExitCodes);
    }

    [Fact]
    public void RequiredMembers_AreEnforcedOnTheWire()
    {
        // A request that lacks a required member fails to deserialize.
        Assert.ThrowsAny<JsonException>(() => JsonSerializer.Deserialize<CheckinRequest>("{\"hostname\":\"pc1\"}", JsonDefaults.Web));
        // Members absent from a response keep their defaults: a 30-second poll interval and an
        // empty, non-null job list.
        var response = JsonSerializer.Deserialize<CheckinResponse>("{}", JsonDefaults.Web)!;
        Assert.Equal(30, response.PollIntervalSeconds);
        Assert.Empty(response.Jobs);
    }

    [Fact]
    public void InventoryReport_RoundTripsHardwareLists()
    {
        var report = new InventoryReport
        {
            InventoryHash = "abc",
            Hardware = new HardwareDto
            {
                Manufacturer = "ACME",
                RamModules = [new RamModuleDto { CapacityMb = 8192, SpeedMhz = 3200 }],
                PhysicalDisks = [new PhysicalDiskDto { Model = "SSD", SizeGb = 476 }],
                Nics = [new NicDto { Name = "eth0", MacAddress = "00:11:22:33:44:55", IpAddresses = ["10.0.0.5"] }],
            },
            Software = [new SoftwareItemDto { DisplayName = "7-Zip", RegistryHive = "HKLM64" }],
        };
        // Nested hardware and software lists come back intact after a serialize and deserialize
        // round trip.
        var back = JsonSerializer.Deserialize<InventoryReport>(JsonSerializer.Serialize(report, JsonDefaults.Web), JsonDefaults.Web)!;
        Assert.Equal(8192, back.Hardware.RamModules[0].CapacityMb);
        Assert.Equal("10.0.0.5", back.Hardware.Nics[0].IpAddresses[0]);
        Assert.Equal("7-Zip", back.Software[0].DisplayName);
    }
}
