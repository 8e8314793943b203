using AlleNo.Server.Data;
using Microsoft.AspNetCore.Components.Server.Circuits;

namespace AlleNo.Server.Infrastructure;

/// <summary>
/// Die Datenbank-Sitzung lebt so lange wie der Browser-Tab. Damit jede Aktion in der Konsole auf dem
/// entscheidet, was die Datenbank gerade hält (und nicht auf Zeilen, die derselbe Tab früher geladen
/// hat, während die Agenten sie inzwischen geändert haben), beginnt jede Aktion mit leerem Change-Tracker.
/// </summary>
public sealed class FreshDbContextCircuitHandler(AlleNoDbContext db) : CircuitHandler
{
    private int _running;

    public override Func<CircuitInboundActivityContext, Task> CreateInboundActivityHandler(Func<CircuitInboundActivityContext, Task> next)
        => async context =>
        {
            // Eine noch laufende Aktion (etwa hinter einem offenen Dialog) behält ihre Zeilen.
            if (Interlocked.Increment(ref _running) == 1)
                db.ChangeTracker.Clear();
            try
            {
                await next(context);
            }
            finally
            {
                Interlocked.Decrement(ref _running);
            }
        };
}
