using AlleNo.Shared.Dtos;

namespace AlleNo.Server.Services;

/// <summary>
/// Ergebnis einer Enrollment-Bearbeitung: Outcome plus optionale Antwort an den Agenten.
/// </summary>
public sealed record EnrollmentResult(EnrollOutcome Outcome, EnrollResponse? Response = null);
