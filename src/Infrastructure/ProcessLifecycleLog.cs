using System.Diagnostics;
using System.Text;
using Microsoft.AspNetCore.Hosting;

namespace WebApplication6.Shop.Infrastructure;

/// <summary>
/// ثبت چرخهٔ عمر فرایند برای توضیح بازیافت اپلیکیشن پول در cPanel/FastPanel/IIS.
/// فایل <c>App_Data/lifecycle/lifecycle.log</c> رویدادهای START/READY/STOPPING/STOPPED/EXIT را
/// به‌صورت سطرهای جداشده با Tab همراه با زمان ذخیره می‌کند و فایل heartbeat هر پنج ثانیه به‌روز می‌شود.
/// ثبت START عمداً به <c>IHostApplicationLifetime</c> وابسته نیست تا حتی اگر میزبان
/// هرگز کامل بالا نیاید، رویدادهای چرخه ثبت شوند.
/// </summary>
public sealed class ProcessLifecycleLog
{
    /// <summary>رویداد چرخه‌ای شروع — PID/پول/پیکربندی در جزئیات.</summary>
    public const string ProcessStart = "START";
    public const string Ready = "READY";
    public const string Stopping = "STOPPING";
    public const string Stopped = "STOPPED";
    /// <summary>بسته شدن دستوری فرایند (ProcessExit).</summary>
    public const string Exit = "EXIT";
    /// <summary>استثنا مدیریت‌نشده.</summary>
    public const string Crash = "CRASH";
    /// <summary>فرایند قبلی بدون ثبت پایان مرد (heartbeat پاک نشده اما خودش رفته).</summary>
    public const string Unclean = "UNCLEAN";
    /// <summary>فرایند قبلی هنوز در حال heartbeat است — تداخل دو فرایند.</summary>
    public const string Overlap = "OVERLAP";

    /// <summary>
    /// ReportLeftoverHeartbeats treats a heartbeat file written within three intervals (15 s) as
    /// belonging to a live process.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Above 512 KB, the next write moves the log to lifecycle.old.log, replacing the previous one.
    /// Only one older generation is kept.
    /// </summary>
    private const long MaxLogBytes = 512 * 1024;
    private const string HeartbeatPrefix = "hb-";

    private readonly string _dir;
    private readonly string _logPath;
    private readonly string _heartbeatPath;
    private readonly Process _process = Process.GetCurrentProcess();
    private readonly Stopwatch _sinceStart = Stopwatch.StartNew();
    private readonly object _writeLock = new();
    private Timer? _heartbeat;
    private int _closed;

    public DateTime StartedUtc { get; } = DateTime.UtcNow;
    public int Pid => Environment.ProcessId;

    private ProcessLifecycleLog(string contentRootPath)
    {
        _dir = Path.Combine(contentRootPath, "App_Data", "lifecycle");
        _logPath = Path.Combine(_dir, "lifecycle.log");
        // Each PID gets its own heartbeat file, so overlapping processes never share one. The PID
        // is read back from the file name.
        _heartbeatPath = Path.Combine(_dir, $"{HeartbeatPrefix}{Pid}.txt");
    }

    /// <summary>
    /// در ابتدای <c>Program</c> فراخوانی شود؛ رویداد START فوراً ثبت و قلب‌زدن آغاز می‌شود
    /// حتی اگر میان‌افزار IIS یا ApplicationStarted دیرتر از نیاز وصل شود.
    /// </summary>
    public static ProcessLifecycleLog Start(string contentRootPath)
    {
        var log = new ProcessLifecycleLog(contentRootPath);
        try
        {
            Directory.CreateDirectory(log._dir);
            // This runs before START is written, so the OVERLAP and UNCLEAN lines for earlier
            // processes come before this process's START.
            log.ReportLeftoverHeartbeats();
        }
        catch
        {
            // خطای IO در ثبت وضعیت نباید راه‌اندازی برنامه را متوقف کند.
        }

        // Bytes are converted to MB by integer division, e.g. 2147483648 becomes 2048.
        var memoryLimit = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024;
        log.Write(ProcessStart,
            $"pool={Environment.GetEnvironmentVariable("APP_POOL_ID") ?? "-"} " +
            $"cpus={Environment.ProcessorCount} gc={(System.Runtime.GCSettings.IsServerGC ? "server" : "workstation")} " +
            $"memlimit={memoryLimit}MB");

        // The stack trace is cut to three lines joined by " / ", keeping the entry on one log
        // line.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            log.Write(Crash, e.ExceptionObject is Exception inner
                ? $"{inner.GetType().FullName}: {inner.Message} | {FirstLines(inner.StackTrace, 3)}"
                : e.ExceptionObject?.ToString() ?? "unknown");
        // Both ProcessExit and ApplicationStopped call Close, and only the first call records
        // anything.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => log.Close(Exit);

        // A zero due time writes the heartbeat file at once, before the host has finished
        // starting.
        log._heartbeat = new Timer(_ => log.WriteHeartbeat(), null, TimeSpan.Zero, HeartbeatInterval);
        return log;
    }

    /// <summary>
    /// وقتی میزبان کاملاً بالا آمد یا در حال خاتمه است، خلاصهٔ منابع
    /// (CPU, WorkingSet, GC heap, threadpool) را ثبت می‌کند تا بعداً بتوان علت را تحلیل کرد.
    /// </summary>
    public void Attach(IHostApplicationLifetime lifetime)
    {
        // Both sides of since-process-start are local times, because Process.StartTime is local.
        lifetime.ApplicationStarted.Register(() =>
            Write(Ready, $"startup={_sinceStart.Elapsed.TotalSeconds:0.0}s " +
                         $"since-process-start={(DateTime.Now - _process.StartTime).TotalSeconds:0.0}s {Resources()}"));
        lifetime.ApplicationStopping.Register(() => Write(Stopping, $"uptime={Uptime()} {Resources()}"));
        lifetime.ApplicationStopped.Register(() => Close(Stopped));
    }

    /// <summary>آخرین رویدادهای ثبت‌شده به‌ترتیب از جدیدترین به قدیمی.</summary>
    public IReadOnlyList<LifecycleEntry> ReadRecent(int count)
    {
        try
        {
            if (!File.Exists(_logPath))
            {
                return Array.Empty<LifecycleEntry>();
            }
            // The share flags let writers append and rotation move the file while it is being
            // read.
            using var stream = new FileStream(_logPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            // Only the last count lines are kept while streaming, so memory is bounded by count. A
            // count of zero returns an empty list.
            var lines = new Queue<string>(count + 1);
            while (reader.ReadLine() is { } line)
            {
                lines.Enqueue(line);
                if (lines.Count > count)
                {
                    lines.Dequeue();
                }
            }
            // Malformed lines, for which Parse returns null, are dropped, so fewer than count
            // entries may come back. lifecycle.old.log is not read.
            return lines
                .Reverse()
                .Select(LifecycleEntry.Parse)
                .OfType<LifecycleEntry>()
                .ToList();
        }
        catch
        {
            return Array.Empty<LifecycleEntry>();
        }
    }

    private void Close(string evt)
    {
        // Exchange guarantees a single close even when both shutdown callbacks race.
        if (Interlocked.Exchange(ref _closed, 1) == 1)
        {
            return;
        }
        // _closed is already set, and WriteHeartbeat checks it, so a tick that starts after this
        // point does not recreate the heartbeat file.
        _heartbeat?.Dispose();
        Write(evt, $"uptime={Uptime()} {Resources()}");
        try
        {
            File.Delete(_heartbeatPath);
        }
        catch
        {
            // پاک‌کردن انجام نشد، فرایند بعدی UNCLEAN را ثبت می‌کند.
        }
    }

    private void ReportLeftoverHeartbeats()
    {
        foreach (var file in Directory.EnumerateFiles(_dir, $"{HeartbeatPrefix}*.txt"))
        {
            if (string.Equals(file, _heartbeatPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var otherPid = Path.GetFileNameWithoutExtension(file)[HeartbeatPrefix.Length..];
            var lastSeenUtc = File.GetLastWriteTimeUtc(file);
            var last = SafeRead(file);
            // A recent file belongs to another process, so it is left in place.
            var recent = DateTime.UtcNow - lastSeenUtc < HeartbeatInterval * 3;
            if (recent)
            {
                Write(Overlap, $"previous-pid={otherPid} still alive, last={last}");
                continue;
            }
            // Stale files are deleted so each dead process is reported as UNCLEAN once.
            Write(Unclean, $"previous-pid={otherPid} died without shutdown, last-heartbeat={last}");
            try
            {
                File.Delete(file);
            }
            catch
            {
                // اگر پاک‌کردن ممکن نبود (در حال استفاده)، فرایند بعدی UNCLEAN را دوباره می‌بیند.
            }
        }
    }

    private void WriteHeartbeat()
    {
        if (Volatile.Read(ref _closed) == 1)
        {
            return;
        }
        try
        {
            File.WriteAllText(_heartbeatPath,
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} uptime={Uptime()} {Resources()}");
        }
        catch
        {
            // heartbeat اختیاری است؛ عدم دسترسی (قفل/مجوز) نباید برنامه را ببندد.
        }
    }

    private void Write(string evt, string detail)
    {
        // Format is tab-separated time, PID, event and detail. Detail comes last, so Parse's split
        // limit of 4 keeps any tabs inside it.
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}\t{Pid}\t{evt}\t{detail}{Environment.NewLine}";
        var bytes = Encoding.UTF8.GetBytes(line);
        lock (_writeLock)
        {
            // IO and permission errors, such as another process holding the file, get three
            // attempts 50 ms apart. Other errors, or a third failure, drop the line silently.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    RotateIfLarge();
                    using var stream = new FileStream(_logPath, FileMode.Append, FileAccess.Write,
                        FileShare.ReadWrite | FileShare.Delete);
                    stream.Write(bytes);
                    return;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    Thread.Sleep(50);
                }
                catch
                {
                    return;
                }
            }
        }
    }

    private void RotateIfLarge()
    {
        var info = new FileInfo(_logPath);
        if (info.Exists && info.Length > MaxLogBytes)
        {
            File.Move(_logPath, Path.Combine(_dir, "lifecycle.old.log"), overwrite: true);
        }
    }

    private string Uptime() => $"{_sinceStart.Elapsed.TotalSeconds:0}s";

    private string Resources()
    {
        double cpuSeconds;
        try
        {
            cpuSeconds = _process.TotalProcessorTime.TotalSeconds;
        }
        catch
        {
            // -1 marks CPU time as unavailable.
            cpuSeconds = -1;
        }

        return $"cpu={cpuSeconds:0.0}s ws={Environment.WorkingSet / 1024 / 1024}MB " +
               $"gcheap={GC.GetTotalMemory(false) / 1024 / 1024}MB threads={ThreadPool.ThreadCount}";
    }

    private static string SafeRead(string path)
    {
        try
        {
            return File.ReadAllText(path).Trim();
        }
        catch
        {
            return "?";
        }
    }

    private static string FirstLines(string? text, int count) =>
        text is null ? "" : string.Join(" / ", text.Split('\n').Take(count).Select(l => l.Trim()));
}

public sealed record LifecycleEntry(string Time, string Pid, string Event, string Detail)
{
    public static LifecycleEntry? Parse(string line)
    {
        var fields = line.Split('\t', 4);
        if (fields.Length != 4)
        {
            return null;
        }
        return new LifecycleEntry(fields[0], fields[1], fields[2], fields[3]);
    }
}
