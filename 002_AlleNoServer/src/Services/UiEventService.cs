using Microsoft.Extensions.Logging;

using System.Threading.Channels;

namespace AlleNo.Server.Services;

/// <summary>
/// Verteilt server-seitige UI-Events an alle Abonnenten. Pro Abonnement gibt es einen
/// eigenen Handler.
/// </summary>
public sealed class UiEventService : IDisposable
{
    private readonly Channel<UiEvent> _channel = Channel.CreateUnbounded<UiEvent>(
        new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });

    private readonly List<Subscription> _subscriptions = [];
    private readonly object _sync = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly ILogger<UiEventService> _logger;

    public UiEventService(ILogger<UiEventService> logger)
    {
        _logger = logger;
        // The pump starts at construction and runs for the service's lifetime; the only reader,
        // matching SingleReader.
        _ = Task.Run(PumpAsync);
    }

    /// <summary>
    /// Überträgt ein UI-Ereignis an alle Abonnenten. Non-blocking: Liefert das Ereignis
    /// an das interne Channel ab, und <see cref="PumpAsync"/> verteilt es an die Handler.
    /// </summary>
    public void Publish(UiEvent uiEvent)
    {
        // Returns immediately and never waits; on an unbounded channel TryWrite only fails once
        // Dispose has completed the writer, and then the event is dropped without notice.
        _channel.Writer.TryWrite(uiEvent);
    }

    /// <summary>
    /// Abonnement auf UI-Ereignisse; Handler läuft im Hintergrundthread. Ausnahmen in
    /// Handlern werden geloggt, wirken sich aber nicht auf nachfolgende Abonnenten aus.
    /// </summary>
    public IDisposable Subscribe(Action<UiEvent> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        var subscription = new Subscription(this, handler);
        lock (_sync)
        {
            _subscriptions.Add(subscription);
        }

        return subscription;
    }

    private async Task PumpAsync()
    {
        try
        {
            await foreach (var uiEvent in _channel.Reader.ReadAllAsync(_cts.Token))
            {
                Subscription[] subscriptions;
                lock (_sync)
                {
                    // Snapshot under the lock so handlers run without holding it; a handler may
                    // dispose its own subscription or subscribe others, and those changes apply
                    // from the next event on.
                    subscriptions = [.. _subscriptions];
                }

                foreach (var subscription in subscriptions)
                {
                    try
                    {
                        // Handlers run one after another on the pump task, so a slow handler
                        // delays every later subscriber and event.
                        subscription.Handler(uiEvent);
                    }
                    catch (Exception ex)
                    {
                        // Logged and swallowed so one failing subscriber does not stop delivery to
                        // the rest.
                        _logger.LogWarning(ex, "UI-Event-Abonnent hat eine Ausnahme geworfen ({EventType}).", uiEvent.Type);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Dispose während des Lesens – normaler Ablauf beim Herunterfahren.
        }
    }

    private void Unsubscribe(Subscription subscription)
    {
        lock (_sync)
        {
            _subscriptions.Remove(subscription);
        }
    }

    public void Dispose()
    {
        // Complete the writer before cancelling so new Publish calls fail instead of queueing into
        // a channel nobody reads.
        _channel.Writer.TryComplete();
        _cts.Cancel();
        _cts.Dispose();
    }

    private sealed class Subscription : IDisposable
    {
        private readonly UiEventService _owner;
        private int _disposed;

        public Subscription(UiEventService owner, Action<UiEvent> handler)
        {
            _owner = owner;
            Handler = handler;
        }

        public Action<UiEvent> Handler { get; }

        public void Dispose()
        {
            // Only the first Dispose call unsubscribes; repeated or concurrent calls are no-ops.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _owner.Unsubscribe(this);
            }
        }
    }
}
