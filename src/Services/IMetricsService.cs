namespace WebApplication6.Shop.Services;

public interface IMetricsService
{
    /// <summary>
    /// Elapsed time is whole milliseconds, while slow queries take fractional milliseconds.
    /// </summary>
    void RecordRequest(string path, string method, int statusCode, long elapsedMs, bool isException);
    void RecordSlowQuery(string commandText, double durationMs, string? parameters = null);
    void RecordTrace(RequestTraceInfo info);
    void RecordException(string path, string method, Exception exception);
    /// <summary>
    /// CPU is a percentage and memory is in bytes.
    /// </summary>
    void UpdateRuntimeMetrics(double cpuPercent, long memoryBytes);
    MetricsSnapshot GetSnapshot();
}
