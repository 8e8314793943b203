namespace AlleNo.Agent.Inventory;

/// <summary>Signal vom Check-in an den Inventar-Lauf: der Server hat eine Inventur angefordert.</summary>
public sealed class InventoryTrigger
{
    private readonly SemaphoreSlim _signal = new(0, 1);

    /// <summary>Mehrere Anforderungen vor dem nächsten Lauf zählen als eine.</summary>
    public void Request()
    {
        try
        {
            _signal.Release();
        }
        catch (SemaphoreFullException)
        {
            // Schon angefordert.
        }
    }

    /// <summary>True = Anforderung kam (Upload erzwingen), false = Zeit abgelaufen.</summary>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
        => _signal.WaitAsync(timeout, cancellationToken);
}
