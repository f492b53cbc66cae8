/*
 * Plain data shapes for request and database tracing. Per-request counters, per-request and
 * per-error records, slow query entries and per-endpoint figures are gathered into
 * MetricsSnapshot, which also holds process CPU, memory and overall totals. EndpointStat keeps raw
 * running counters from which the public EndpointMetrics figures can be derived.
 */
using System.Collections.Concurrent;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace WebApplication6.Shop.Services
{
    /// <summary>
    /// Public fields rather than properties, so the two counters can be updated in place as queries
    /// run.
    /// </summary>
    public sealed class RequestDbStats
    {
        public int QueryCount;

        public double TotalMs;
    }

    public sealed class RequestTraceInfo
    {
        public string Path { get; set; } = string.Empty;

        public string Method { get; set; } = string.Empty;

        public int StatusCode { get; set; }

        public long ElapsedMs { get; set; }

        public int DbQueryCount { get; set; }

        public double DbTotalMs { get; set; }

        public DateTime Timestamp { get; set; }
    }

    public sealed class ErrorInfo
    {
        public DateTime Timestamp { get; set; }

        public string Path { get; set; } = string.Empty;

        public string Method { get; set; } = string.Empty;

        public string ExceptionType { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;

        public string StackTrace { get; set; } = string.Empty;
    }

    public sealed class MetricsSnapshot
    {
        public DateTime Timestamp { get; set; }

        public long TotalRequests { get; set; }

        public long TotalExceptions { get; set; }

        public double AvgLatencyMs { get; set; }

        public double CpuPercent { get; set; }

        public long MemoryBytes { get; set; }

        /// <summary>
        /// All four lists start empty, so a snapshot with no activity carries empty collections
        /// instead of null.
        /// </summary>
        public List<EndpointMetrics> Endpoints { get; set; } = new List<EndpointMetrics>();

        public List<SlowQueryInfo> SlowQueries { get; set; } = new List<SlowQueryInfo>();

        public List<RequestTraceInfo> RecentRequests { get; set; } = new List<RequestTraceInfo>();

        public List<ErrorInfo> RecentErrors { get; set; } = new List<ErrorInfo>();
    }

    public sealed class SlowQueryInfo
    {
        public string CommandText { get; set; } = string.Empty;

        public string? Parameters { get; set; }

        public double DurationMs { get; set; }

        public DateTime Timestamp { get; set; }
    }

    public sealed class EndpointMetrics
    {
        public string Path { get; set; } = string.Empty;

        public long Requests { get; set; }

        public long Errors { get; set; }

        public double AvgLatencyMs { get; set; }

        public long MaxLatencyMs { get; set; }
    }

    /// <summary>
    /// It keeps a latency total rather than an average, so an average such as 300 ms over 3
    /// requests, which is 100 ms, can be derived at read time. Its fields can be updated in place.
    /// </summary>
    internal sealed class EndpointStat
    {
        public long Requests;

        public long Errors;

        public long TotalLatencyMs;

        public long MaxLatencyMs;
    }
}
