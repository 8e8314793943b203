using AlleNo.Shared.Dtos;

namespace AlleNo.Server.Services;

/// <summary>
/// Ergebnis einer Enrollment-Bearbeitung: Outcome plus optionale Antwort an den Agenten.
/// </summary>
public sealed record EnrollmentResult(EnrollOutcome Outcome, EnrollResponse? Response = null);

/// <summary>Ausgang einer Anmeldung eines Agents.</summary>
public enum EnrollOutcome
{
    /// <summary>Angemeldet; die Antwort trägt Geräte-Id und API-Token.</summary>
    Success,
    /// <summary>Anmeldeschlüssel unbekannt oder widerrufen.</summary>
    InvalidToken,
    /// <summary>Der PC ist stillgelegt und erhält keinen Zugang mehr.</summary>
    Retired,
    /// <summary>Der PC ist bekannt; die Neu-Anmeldung wartet auf die Bestätigung in der Oberfläche.</summary>
    AwaitingReEnrollApproval,
}
