namespace AlleNo.Server.Data.Entities;

/// <summary>Art des Zugriffs auf einen Wiederherstellungsschlüssel: im Klartext angezeigt oder
/// in die Zwischenablage kopiert.</summary>
public enum BitLockerKeyAccess { Shown, Copied }
