namespace AlleNo.Server.Data.Entities;

/// <summary>Ein Ablaufplan: geordnete Paket- und Skriptschritte.</summary>
public class Plan
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public List<PlanStep> Steps { get; set; } = [];
}

/// <summary>Ein Schritt eines Ablaufplans: genau ein Paket oder ein Skript.</summary>
public class PlanStep
{
    public Guid Id { get; set; }
    public Guid PlanId { get; set; }
    /// <summary>
    /// Sets the step sequence; this type does not enforce uniqueness within a plan.
    /// </summary>
    public int Order { get; set; }
    public Guid? PackageId { get; set; }
    public Package? Package { get; set; }
    public Guid? ScriptId { get; set; }
    public Script? Script { get; set; }
    public bool ContinueOnError { get; set; }
}

/// <summary>Ein Lauf eines Ablaufplans auf einem Gerät.</summary>
public class PlanRun
{
    public Guid Id { get; set; }
    public Guid PlanId { get; set; }
    public Plan? Plan { get; set; }
    public Guid DeviceId { get; set; }
    public Device? Device { get; set; }
    public Guid BatchId { get; set; }
    public int CurrentStepOrder { get; set; }
    public int TotalSteps { get; set; }
    public int FailedSteps { get; set; }
    public PlanRunStatus Status { get; set; }
    public string? Note { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public DateTime? FinishedAtUtc { get; set; }
    /// <summary>Auftrag des laufenden Schritts (ohne Navigation).</summary>
    public Guid? CurrentJobId { get; set; }
}

/// <summary>
/// Running is the zero value, so a new PlanRun starts as Running unless Status is set.
/// </summary>
public enum PlanRunStatus { Running, Completed, Failed, Cancelled }
