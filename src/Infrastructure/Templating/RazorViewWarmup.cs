/*
 * WarmupAsync resolves the template id and, behind a one-at-a-time gate, collects candidate view
 * paths with CollectPaths, compiles them in parallel through CompileManyAsync and logs the
 * compiled and failed counts. CollectPaths merges .cshtml files found on disk with template
 * counterparts of build-known /Views/ descriptors. It normalises every path to a forward-slash
 * app-relative form so the set drops duplicates, then orders the paths by Priority. Cancellation
 * is the only compile error that escapes.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Razor.Compilation;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WebApplication6.Shop.Infrastructure.Templating;

/// <summary>
/// Pre-compiles the Razor views of a template so the first visits don't pay for compilation.
///
/// View paths come from the template folder on disk and from the view metadata generated at
/// build time (ViewsFeature). Failures are logged and never block the site: the first real
/// request still compiles normally, it is just slower.
/// </summary>
public sealed class RazorViewWarmup
{
    private readonly IWebHostEnvironment _env;
    private readonly IViewCompilerProvider _compilerProvider;
    private readonly ApplicationPartManager _parts;
    private readonly TemplateManager _templates;
    private readonly ILogger<RazorViewWarmup> _log;
    /// <summary>
    /// Admits one warmup at a time, so overlapping calls compile their lists one after another
    /// instead of concurrently.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public RazorViewWarmup(IWebHostEnvironment env, IViewCompilerProvider compilerProvider,
        ApplicationPartManager parts, TemplateManager templates, ILogger<RazorViewWarmup> logger)
    {
        _env = env;
        _compilerProvider = compilerProvider;
        _parts = parts;
        _templates = templates;
        _log = logger;
    }

    public async Task WarmupAsync(string? templateId, CancellationToken ct = default)
    {
        // Development keeps the default on-demand compilation.
        if (_env.IsDevelopment()) return;
        // When Normalize yields null, the currently active template is warmed.
        var id = TemplateManager.Normalize(templateId) ?? _templates.ActiveId;

        // Waiting can throw on cancellation before the try block is entered, so the gate is
        // released only when it was actually taken.
        await _gate.WaitAsync(ct);
        try
        {
            var compiler = _compilerProvider.GetCompiler();
            var paths = CollectPaths(id);
            if (paths.Count == 0) return;

            var compiled = 0;
            var failed = 0;
            var sw = Stopwatch.StartNew();
            // The callback adds the failure count into the local variable so the log line can
            // report it.
            compiled += await CompileManyAsync(compiler, paths, ct, n => failed += n);

            _log.LogInformation("Razor warmup compiled {Compiled} views for template {TemplateId} in {Elapsed}ms ({Failed} failed)",
                compiled, id, sw.ElapsedMilliseconds, failed);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<int> CompileManyAsync(IViewCompiler compiler, IReadOnlyList<string> paths,
        CancellationToken ct, Action<int> failed)
    {
        if (paths.Count == 0) return 0;

        // Slot 0 counts successes and slot 1 counts failures. Interlocked keeps both exact while
        // several compiles run at once.
        var counts = new int[2];
        // Between one and four workers run, for example two on a two-core machine and four on an
        // eight-core one.
        var options = new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 1, 4) };
        await Parallel.ForEachAsync(paths, options, async (path, token) =>
        {
            token.ThrowIfCancellationRequested();
            // A failing view is logged and counted but does not stop the others.
            // OperationCanceledException is left to propagate, which ends the loop and
            // WarmupAsync.
            try
            {
                await compiler.CompileAsync(path);
                System.Threading.Interlocked.Increment(ref counts[0]);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                System.Threading.Interlocked.Increment(ref counts[1]);
                _log.LogWarning(e, "Razor warmup skipped {Path}", path);
            }
        });
        if (counts[1] > 0) failed(counts[1]);
        return counts[0];
    }

    private IReadOnlyList<string> CollectPaths(string templateId)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Seeds the set from disk with the shared Templates/_ViewStart.cshtml file and every view
        // under the template's folder.
        foreach (var rel in new[] { Path.Combine("Templates", "_ViewStart.cshtml"), Path.Combine("Templates", templateId) })
        {
            foreach (var path in EnumerateCshtml(rel)) TryAdd(set, path);
        }

        // Template counterparts of every view under /Views/ that the build knows about.
        var viewsFeature = new ViewsFeature();
        _parts.PopulateFeature(viewsFeature);
        const string ViewsPrefix = "/Views/";
        const string TemplatesPrefix = "/Templates/";
        foreach (var desc in viewsFeature.ViewDescriptors)
        {
            // Switching to forward slashes lets /Views/Home/Index.cshtml map to
            // /Templates/dark/Views/Home/Index.cshtml for template "dark". A null path becomes
            // empty and fails the prefix test.
            var p = desc.RelativePath?.Replace('\\', '/') ?? "";
            if (p.StartsWith(ViewsPrefix, StringComparison.OrdinalIgnoreCase))
                TryAdd(set, TemplatesPrefix + templateId + p);
        }

        // Active-template pages first, then the shared storefront views, then the rest.
        return set.OrderBy(p => Priority(p, templateId)).ThenBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private IEnumerable<string> EnumerateCshtml(string relativeRoot)
    {
        var full = Path.Combine(_env.ContentRootPath, relativeRoot);
        // The root may name a single .cshtml file, which is returned alone, or a folder searched
        // recursively. A missing path yields nothing.
        if (File.Exists(full) && full.EndsWith(".cshtml", StringComparison.OrdinalIgnoreCase))
        {
            yield return ToAppRelative(full);
            yield break;
        }

        if (!Directory.Exists(full))
            yield break;

        foreach (var file in Directory.EnumerateFiles(full, "*.cshtml", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(_env.ContentRootPath, file);
            // Files under any folder whose name starts with .staging- are skipped. Both separator
            // characters are checked.
            if (rel.Contains($"{Path.DirectorySeparatorChar}.staging-", StringComparison.OrdinalIgnoreCase))
                continue;
            if (rel.Contains($"{Path.AltDirectorySeparatorChar}.staging-", StringComparison.OrdinalIgnoreCase))
                continue;
            yield return ToAppRelative(file);
        }
    }

    private string ToAppRelative(string fullPath)
    {
        // Produces the app-relative form, for example /Templates/dark/Index.cshtml.
        var rel = Path.GetRelativePath(_env.ContentRootPath, fullPath).Replace('\\', '/');
        return "/" + rel;
    }

    private static void TryAdd(HashSet<string> set, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var p = path.Replace('\\', '/');
        // A leading slash and forward slashes make disk paths and descriptor paths compare equal
        // in the case-insensitive set.
        if (p[0] != '/') p = "/" + p;
        set.Add(p);
    }

    /// <summary>
    /// Lower values sort first. The active template's files and the template _ViewStart get 0, the
    /// listed storefront /Views/ paths get 1, other /Templates/ paths get 2 and anything else gets
    /// 3. Ties sort by path.
    /// </summary>
    private static int Priority(string path, string activeId)
    {
        if (path.StartsWith("/Templates/" + activeId + "/", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("/Templates/_ViewStart.cshtml", StringComparison.OrdinalIgnoreCase))
            return 0;
        if (path.StartsWith("/Views/Shared/", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("/Views/Home/", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("/Views/Products/", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("/Views/Cart/", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("/Views/Checkout/", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("/Views/_ViewStart.cshtml", StringComparison.OrdinalIgnoreCase))
            return 1;
        if (path.StartsWith("/Templates/", StringComparison.OrdinalIgnoreCase))
            return 2;
        return 3;
    }
}
