namespace AlleNo.Server.Data.Entities;

/// <summary>Zielkreis einer zeitgesteuerten Aktion.</summary>
public enum ScheduleTargetMode { AllDevices, Kind, Devices }
