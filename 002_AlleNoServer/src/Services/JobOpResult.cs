namespace AlleNo.Server.Services;

/// <summary>Ergebnis eines Agent-Berichts zu einem Auftrag.</summary>
public enum JobOpResult { Ok, NotFound, Cancelled }
