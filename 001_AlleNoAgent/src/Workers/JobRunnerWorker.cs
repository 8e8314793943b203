/*
 * Hosted service that first resumes a job left behind by an earlier run, then processes queued
 * jobs one at a time in queue order. A failing job is logged and does not stop the loop. Complete
 * is called for every job taken from the queue, including on failure or shutdown. Cancellation
 * from stoppingToken ends the service quietly.
 */
using AlleNo.Agent.Execution;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlleNo.Agent.Workers;

public sealed class JobRunnerWorker : BackgroundService
{
    private readonly JobQueue _queue;
    private readonly JobExecutor _jobExecutor;
    private readonly ILogger<JobRunnerWorker> _logger;

    public JobRunnerWorker(JobQueue queue, JobExecutor jobExecutor, ILogger<JobRunnerWorker> logger)
    {
        _queue = queue;
        _jobExecutor = jobExecutor;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _jobExecutor.ResumeOrphanedJobAsync(stoppingToken);

            await foreach (var job in _queue.Reader.ReadAllAsync(stoppingToken))
            {
                try
                {
                    await _jobExecutor.ExecuteAsync(job, stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Rethrows only when the host is stopping, so the outer catch ends the loop;
                    // any other cancellation is logged as a job failure.
                    throw;
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Auftrag {JobId} unerwartet abgebrochen.", job.JobId);
                }
                finally
                {
                    // Also runs when a shutdown exception is rethrown, so the queue is always told
                    // the job finished.
                    _queue.Complete(job.JobId);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
