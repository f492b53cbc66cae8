/*
 * Runs in the background, measuring this process's CPU use and working set every five seconds and
 * passing them to the metrics service. CPU is derived from the change in total processor time
 * between samples, so the first reading arrives only after one interval. The loop ends when the
 * stopping token is cancelled.
 */
using System.Diagnostics;

namespace WebApplication6.Shop.Services
{
    public class MetricsSamplerHostedService : BackgroundService
    {
        private readonly IMetricsService _metrics;
        private readonly TimeSpan _interval = TimeSpan.FromSeconds(5);

        public MetricsSamplerHostedService(IMetricsService metrics)
        {
            _metrics = metrics;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var process = Process.GetCurrentProcess();
            // The baseline is taken before the loop so the first sample covers the first interval.
            var lastTotalProcTime = process.TotalProcessorTime;
            var lastTime = DateTime.UtcNow;
            var processorCount = Environment.ProcessorCount;

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // On shutdown the delay throws TaskCanceledException, and catching it exits
                    // the loop.
                    await Task.Delay(_interval, stoppingToken);
                }
                catch (TaskCanceledException)
                {
                    break;
                }

                try
                {
                    // Refresh makes the later reads of processor time and working set current
                    // instead of cached.
                    process.Refresh();
                    var now = DateTime.UtcNow;
                    var currentProcTime = process.TotalProcessorTime;
                    var elapsedMs = (now - lastTime).TotalMilliseconds;
                    var procMs = (currentProcTime - lastTotalProcTime).TotalMilliseconds;
                    // Processor time over wall time, divided by core count; 2500 ms over 5000 ms
                    // on 4 cores gives 12.5 percent.
                    var cpuPercent = elapsedMs > 0
                        ? (procMs / elapsedMs / processorCount) * 100d
                        : 0;

                    // If a sample throws before here, the baseline is not advanced and the next
                    // sample covers the longer span.
                    lastTime = now;
                    lastTotalProcTime = currentProcTime;

                    _metrics.UpdateRuntimeMetrics(cpuPercent, process.WorkingSet64);
                }
                catch
                {
                    // ignore metrics collection errors
                }
            }
        }
    }
}
