/*
 * Collects request counts, latencies, errors, slow queries and traces in memory for concurrent
 * writers, and builds a point-in-time snapshot on demand. Per-path counters live in a concurrent
 * dictionary and are updated with Interlocked operations. The three logs are concurrent queues
 * trimmed from the front so each keeps about the newest 100 entries. CPU and memory figures are
 * pushed in through UpdateRuntimeMetrics, which the sampler service calls, and are stored as plain
 * fields. GetSnapshot reads the counters, derives averages, then sorts and caps each collection.
 */
using System.Collections.Concurrent;

namespace WebApplication6.Shop.Services
{
    public class InMemoryMetricsService : IMetricsService
    {
        /// <summary>
        /// Keyed by the raw path string, so each distinct path gets its own entry; entries are
        /// created lazily and nothing here removes them.
        /// </summary>
        private readonly ConcurrentDictionary<string, EndpointStat> _endpoints = new();
        private readonly ConcurrentQueue<SlowQueryInfo> _slowQueries = new();
        private readonly ConcurrentQueue<RequestTraceInfo> _traces = new();
        private readonly ConcurrentQueue<ErrorInfo> _errors = new();

        /// <summary>
        /// Counts both thrown exceptions and 5xx responses, so it can exceed the number of real
        /// exceptions.
        /// </summary>
        private long _totalRequests;
        private long _totalExceptions;
        /// <summary>
        /// Overwritten on each sampler update; a snapshot reads whatever value was stored last.
        /// </summary>
        private double _cpuPercent;
        private long _memoryBytes;

        private const int MaxTraceEntries = 100;
        private const int MaxErrorEntries = 100;
        private const int MaxSlowQueryEntries = 100;

        public void RecordRequest(string path, string method, int statusCode, long elapsedMs, bool isException)
        {
            Interlocked.Increment(ref _totalRequests);
            // A request counts as an error if it is flagged as an exception or its status is 500
            // or above; for example, a 503 with isException false still increments.
            if (isException || statusCode >= 500)
            {
                Interlocked.Increment(ref _totalExceptions);
            }

            // Concurrent requests on the same path share this one stat instance, whose counters
            // are changed in place by reference.
            var stat = _endpoints.GetOrAdd(path, _ => new EndpointStat());
            Interlocked.Increment(ref stat.Requests);
            Interlocked.Add(ref stat.TotalLatencyMs, elapsedMs);

            // Compare-and-swap loop: read the current max, take the larger value and write it only
            // if no other thread changed it meanwhile, otherwise retry; with current 120 and
            // elapsed 80, newMax stays 120 and the swap succeeds.
            long current;
            do
            {
                current = stat.MaxLatencyMs;
                var newMax = Math.Max(current, elapsedMs);
                if (Interlocked.CompareExchange(ref stat.MaxLatencyMs, newMax, current) == current) break;
            }
            while (true);

            if (isException || statusCode >= 500)
            {
                Interlocked.Increment(ref stat.Errors);
            }
        }

        public void UpdateRuntimeMetrics(double cpuPercent, long memoryBytes)
        {
            _cpuPercent = cpuPercent;
            _memoryBytes = memoryBytes;
        }

        public void RecordSlowQuery(string commandText, double durationMs, string? parameters = null)
        {
            // Command text is cut to 2000 characters and duration rounded to one decimal, so
            // 153.46 ms is stored as 153.5.
            _slowQueries.Enqueue(new SlowQueryInfo
            {
                CommandText = commandText.Length > 2000 ? commandText[..2000] : commandText,
                DurationMs = Math.Round(durationMs, 1),
                Timestamp = DateTime.UtcNow,
                Parameters = parameters
            });
            // Same front trimming as traces, so only the newest 100 slow queries are kept.
            while (_slowQueries.Count > MaxSlowQueryEntries)
            {
                _slowQueries.TryDequeue(out _);
            }
        }

        public void RecordTrace(RequestTraceInfo info)
        {
            _traces.Enqueue(info);
            // The queue is first-in first-out, so dequeuing while the count is above 100 drops the
            // oldest traces first.
            while (_traces.Count > MaxTraceEntries)
            {
                _traces.TryDequeue(out _);
            }
        }

        public void RecordException(string path, string method, Exception exception)
        {
            // StackTrace is null for an exception that was never thrown, so an empty string is
            // used before truncation to 2000 characters.
            var stackTrace = exception.StackTrace ?? string.Empty;
            _errors.Enqueue(new ErrorInfo
            {
                Path = path,
                Method = method,
                ExceptionType = exception.GetType().FullName ?? exception.GetType().Name,
                Message = exception.Message,
                StackTrace = stackTrace.Length > 2000 ? stackTrace[..2000] : stackTrace,
                Timestamp = DateTime.UtcNow
            });
            while (_errors.Count > MaxErrorEntries)
            {
                _errors.TryDequeue(out _);
            }
        }

        public MetricsSnapshot GetSnapshot()
        {
            var endpoints = new List<EndpointMetrics>();
            // Interlocked.Read gives a whole 64-bit read of each counter, but the counters are
            // read one at a time rather than as one set.
            var totalRequests = Interlocked.Read(ref _totalRequests);
            var totalExceptions = Interlocked.Read(ref _totalExceptions);

            long totalLatencyAll = 0;
            foreach (var kvp in _endpoints)
            {
                var stat = kvp.Value;
                var requests = Interlocked.Read(ref stat.Requests);
                var errors = Interlocked.Read(ref stat.Errors);
                var totalLatency = Interlocked.Read(ref stat.TotalLatencyMs);
                totalLatencyAll += totalLatency;
                // Guards against division by zero; 3 requests totalling 450 ms give 150.0.
                var avgLatency = requests > 0 ? (double)totalLatency / requests : 0;

                endpoints.Add(new EndpointMetrics
                {
                    Path = kvp.Key,
                    Requests = requests,
                    Errors = errors,
                    AvgLatencyMs = Math.Round(avgLatency, 1),
                    MaxLatencyMs = Interlocked.Read(ref stat.MaxLatencyMs)
                });
            }

            // Summed endpoint latency is divided by the global request count; 1000 ms over 8
            // requests gives 125.0.
            var avgLatencyAll = totalRequests > 0 ? (double)totalLatencyAll / totalRequests : 0;

            // Endpoints are ordered by request count and capped at 200; slow queries by duration,
            // up to 100; traces and errors newest first, 50 each.
            return new MetricsSnapshot
            {
                Timestamp = DateTime.UtcNow,
                TotalRequests = totalRequests,
                TotalExceptions = totalExceptions,
                AvgLatencyMs = Math.Round(avgLatencyAll, 1),
                CpuPercent = Math.Round(_cpuPercent, 1),
                MemoryBytes = _memoryBytes,
                Endpoints = endpoints
                    .OrderByDescending(e => e.Requests)
                    .Take(200)
                    .ToList(),
                SlowQueries = _slowQueries
                    .OrderByDescending(s => s.DurationMs)
                    .Take(100)
                    .ToList(),
                RecentRequests = _traces
                    .OrderByDescending(t => t.Timestamp)
                    .Take(50)
                    .ToList(),
                RecentErrors = _errors
                    .OrderByDescending(e => e.Timestamp)
                    .Take(50)
                    .ToList()
            };
        }
    }
}
