namespace AlleNo.Server.Components.Shared;

/// <summary>Was die zeitgesteuerte Aktion ansteuert.</summary>
public enum ScheduleWhat { Plan, Package, Script }
