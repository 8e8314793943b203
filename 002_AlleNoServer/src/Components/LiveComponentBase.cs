using AlleNo.Server.Services;
using Microsoft.AspNetCore.Components;

namespace AlleNo.Server.Components;

/// <summary>
/// Basis der Seiten, die sich bei serverseitigen Änderungen selbst neu laden. Lädt beim ersten
/// Anzeigen und bei geänderten Parametern, abonniert die UI-Events, sobald die Seite interaktiv
/// ist, und führt Benutzeraktionen und Nachladen nacheinander aus, weil sich die Dienste einer
/// Verbindung einen DbContext teilen.
/// </summary>
public abstract class LiveComponentBase : ComponentBase, IDisposable
{
    [Inject] private UiEventService UiEvents { get; set; } = null!;
    [Inject] private ILogger<LiveComponentBase> Log { get; set; } = null!;

    private readonly SemaphoreSlim _exclusive = new(1, 1);
    private IReadOnlyDictionary<string, object?>? _lastParameters;
    private bool _parametersChanged;
    private IDisposable? _subscription;
    private int _reloadQueued;
    private bool _disposed;

    /// <summary>Wahr bis zum Ende des ersten Ladens und während <see cref="ReloadAsync"/>.</summary>
    protected bool IsLoading { get; private set; } = true;

    protected abstract Task LoadDataAsync();

    /// <summary>Ob ein UI-Event die Seite neu laden soll; ohne Überschreibung lädt jedes Event neu.</summary>
    protected virtual bool ShouldReload(UiEvent e) => true;

    public override Task SetParametersAsync(ParameterView parameters)
    {
        var current = parameters.ToDictionary();
        _parametersChanged = _lastParameters is null
            || current.Count != _lastParameters.Count
            || current.Any(p => !_lastParameters.TryGetValue(p.Key, out var old) || !Equals(old, p.Value));
        _lastParameters = new Dictionary<string, object?>(current);
        return base.SetParametersAsync(parameters);
    }

    protected override async Task OnParametersSetAsync()
    {
        if (!_parametersChanged)
            return;
        _parametersChanged = false;
        await ReloadAsync();
    }

    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender && !_disposed)
            _subscription = UiEvents.Subscribe(OnUiEvent);
    }

    /// <summary>Führt eine Aktion aus, während keine andere läuft, und zeichnet danach neu.</summary>
    protected async Task RunExclusiveAsync(Func<Task> action)
    {
        await _exclusive.WaitAsync();
        try
        {
            await action();
        }
        finally
        {
            _exclusive.Release();
        }
        if (!_disposed)
            StateHasChanged();
    }

    /// <summary>Lädt die Daten neu; die Seite zeigt währenddessen den Ladezustand.</summary>
    protected Task ReloadAsync() => RunExclusiveAsync(async () =>
    {
        IsLoading = true;
        try
        {
            await LoadDataAsync();
        }
        finally
        {
            IsLoading = false;
        }
    });

    private void OnUiEvent(UiEvent e)
    {
        if (_disposed || !ShouldReload(e) || Interlocked.Exchange(ref _reloadQueued, 1) == 1)
            return;
        _ = InvokeAsync(async () =>
        {
            try
            {
                await RunExclusiveAsync(() =>
                {
                    Interlocked.Exchange(ref _reloadQueued, 0);
                    return _disposed ? Task.CompletedTask : LoadDataAsync();
                });
            }
            catch (Exception ex)
            {
                Log.LogWarning(ex, "Live-Aktualisierung von {Page} fehlgeschlagen.", GetType().Name);
            }
        });
    }

    public void Dispose()
    {
        _disposed = true;
        _subscription?.Dispose();
    }
}
