using System.Threading.Channels;
using AlleNo.Shared.Dtos;

namespace AlleNo.Agent.Execution;

/// <summary>
/// Warteschlange der vom Server gelieferten Aufträge. Der Server liefert einen Auftrag bei jedem
/// Check-in erneut, bis er bestätigt ist; ein Auftrag, der schon wartet oder läuft, wird daher nicht
/// noch einmal eingereiht.
/// </summary>
public sealed class JobQueue
{
    private readonly Channel<JobDto> _channel = Channel.CreateUnbounded<JobDto>();
    private readonly HashSet<Guid> _queuedOrRunning = [];

    public ChannelReader<JobDto> Reader => _channel.Reader;

    /// <summary>False, wenn der Auftrag schon wartet oder läuft.</summary>
    public bool TryEnqueue(JobDto job)
    {
        lock (_queuedOrRunning)
        {
            if (!_queuedOrRunning.Add(job.JobId))
            {
                return false;
            }
        }

        return _channel.Writer.TryWrite(job);
    }

    /// <summary>Kein Auftrag wartet oder läuft (Agent-Update).</summary>
    public bool IsIdle
    {
        get
        {
            lock (_queuedOrRunning)
            {
                return _queuedOrRunning.Count == 0;
            }
        }
    }

    /// <summary>Der Auftrag ist fertig (gleich wie): eine neue Lieferung darf wieder eingereiht werden.</summary>
    public void Complete(Guid jobId)
    {
        lock (_queuedOrRunning)
        {
            _queuedOrRunning.Remove(jobId);
        }
    }
}
