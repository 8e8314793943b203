namespace AlleNo.Server.Services;

/// <summary>
/// Hintergrunddienst der wiederkehrenden Aufträge: löst einmal pro Minute die fälligen Pläne aus
/// (<see cref="ScheduleService.RunDueSchedulesAsync"/>), jeweils in einem eigenen DI-Scope.
/// </summary>
public sealed class ScheduleRunner(IServiceScopeFactory scopes, ILogger<ScheduleRunner> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        do
        {
            try
            {
                using var scope = scopes.CreateScope();
                await scope.ServiceProvider.GetRequiredService<ScheduleService>().RunDueSchedulesAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Wiederkehrende Aufträge konnten nicht ausgelöst werden.");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
