namespace AlleNo.Server.Services;

/// <summary>Wie weit der Test-PC die ausgelieferte Agent-Version geprüft hat.</summary>
public enum TestDeviceGateState
{
    /// <summary>Kein Test-PC eingestellt: neue Versionen gehen sofort an alle.</summary>
    NoTestDevice,
    /// <summary>Auf dem Server liegt kein lesbares Agent-Paket.</summary>
    NoPackage,
    Testing,
    Passed,
    Failed,
    /// <summary>Test-PC gelöscht, stillgelegt oder seit über 24 Stunden offline.</summary>
    Unusable,
    /// <summary>Die Version ist von Hand ohne Test-PC freigegeben.</summary>
    Overridden,
}
