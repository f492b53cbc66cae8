using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Infrastructure;

/// <summary>
/// Singleton interceptor: adds each executed command to the current request's RequestDbStats and
/// reports commands slower than <see cref="SlowQueryMs"/> to the metrics service. Commands run
/// outside a request (startup, background services) are only checked for slowness.
/// </summary>
public sealed class EFSlowQueryInterceptor : DbCommandInterceptor
{
    public const double SlowQueryMs = 500;

    private readonly IHttpContextAccessor _http;
    private readonly IMetricsService _metrics;

    public EFSlowQueryInterceptor(IHttpContextAccessor http, IMetricsService metrics)
    {
        _http = http;
        _metrics = metrics;
    }

    public override DbDataReader ReaderExecuted(DbCommand command, CommandExecutedEventData eventData, DbDataReader result)
    {
        Record(command, eventData.Duration);
        return base.ReaderExecuted(command, eventData, result);
    }

    public override ValueTask<DbDataReader> ReaderExecutedAsync(DbCommand command, CommandExecutedEventData eventData, DbDataReader result, CancellationToken cancellationToken = default)
    {
        Record(command, eventData.Duration);
        return base.ReaderExecutedAsync(command, eventData, result, cancellationToken);
    }

    public override int NonQueryExecuted(DbCommand command, CommandExecutedEventData eventData, int result)
    {
        Record(command, eventData.Duration);
        return base.NonQueryExecuted(command, eventData, result);
    }

    public override ValueTask<int> NonQueryExecutedAsync(DbCommand command, CommandExecutedEventData eventData, int result, CancellationToken cancellationToken = default)
    {
        Record(command, eventData.Duration);
        return base.NonQueryExecutedAsync(command, eventData, result, cancellationToken);
    }

    public override object? ScalarExecuted(DbCommand command, CommandExecutedEventData eventData, object? result)
    {
        Record(command, eventData.Duration);
        return base.ScalarExecuted(command, eventData, result);
    }

    public override ValueTask<object?> ScalarExecutedAsync(DbCommand command, CommandExecutedEventData eventData, object? result, CancellationToken cancellationToken = default)
    {
        Record(command, eventData.Duration);
        return base.ScalarExecutedAsync(command, eventData, result, cancellationToken);
    }

    private void Record(DbCommand command, TimeSpan duration)
    {
        var ms = duration.TotalMilliseconds;
        try
        {
            // RequestServices may already be disposed when a command outlives its request; that
            // case is swallowed below like any other monitoring failure.
            if (_http.HttpContext?.RequestServices.GetService<RequestDbStats>() is { } stats)
            {
                // Commands of one request can run concurrently (separate contexts), hence the lock.
                lock (stats)
                {
                    stats.QueryCount++;
                    stats.TotalMs += ms;
                }
            }

            if (ms >= SlowQueryMs)
                _metrics.RecordSlowQuery(command.CommandText, ms);
        }
        catch
        {
            /* پایش هرگز نباید کوئری را خراب کند */
        }
    }
}
