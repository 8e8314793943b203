namespace AlleNo.Server.Services;

/// <summary>Art einer serverseitigen Änderung, auf die offene Seiten reagieren.</summary>
public enum UiEventType
{
    JobUpdated,
    PackageChanged,
    ScriptChanged,
    PlanChanged,
    SchedulesChanged,
    DeviceStatusChanged,
    InventoryUpdated,
    WindowsUpdateChanged,
    BitLockerChanged,
}
