using System.IO.Compression;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;

namespace WebApplication6.Shop.Infrastructure.Templating;

/// <summary>
/// Keeps the active site template and manages the installed ones. A template is a folder
/// ContentRoot/Templates/&lt;id&gt;/ with a template.json manifest and optional Views/; the built-in
/// "default" template is /Views itself and has no folder.
/// </summary>
public sealed class TemplateManager
{
    public const string DefaultId = "default";
    public const string ManifestFileName = "template.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    private readonly string _contentRoot;
    private readonly string _root;
    private volatile string _activeId = DefaultId;

    public TemplateManager(IWebHostEnvironment env)
    {
        _contentRoot = env.ContentRootPath;
        _root = Path.Combine(env.ContentRootPath, "Templates");
    }

    public string ActiveId => _activeId;

    /// <summary>
    /// An unknown or blank id falls back to the default template.
    /// </summary>
    public void SetActive(string? id)
    {
        var n = Normalize(id);
        _activeId = n != null && Exists(n) ? n : DefaultId;
    }

    /// <summary>
    /// Trims and lower-cases an id and turns every character other than a-z, 0-9, '-' and '_'
    /// into '-', so the result is always a safe folder name: "Dark Theme" becomes "dark-theme".
    /// Null or blank gives null; an id with nothing usable left gives the default id.
    /// </summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(id))]
    public static string? Normalize(string? id)
    {
        if (id == null) return null;
        // Blank also gives null (the callers fall back to the active template); the attribute
        // speaks for the ids the callers pass, which are never blank.
        if (string.IsNullOrWhiteSpace(id)) return null!;
        var chars = id.Trim().ToLowerInvariant()
            .Select(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_' ? c : '-')
            .ToArray();
        var n = new string(chars).Trim('-', '_');
        if (n.Length > 64) n = n[..64];
        return n.Length == 0 ? DefaultId : n;
    }

    public bool Exists(string? id)
    {
        var n = Normalize(id);
        if (n == null) return false;
        if (n == DefaultId) return true;
        return File.Exists(Path.Combine(_root, n, ManifestFileName));
    }

    /// <summary>
    /// The default template first, then the installed ones by id.
    /// </summary>
    public IReadOnlyList<TemplateInfo> All()
    {
        var list = new List<TemplateInfo>
        {
            new(new TemplateManifest { Id = DefaultId, Name = "پیش‌فرض" }, Path.Combine(_contentRoot, "Views"), true, null, null)
        };
        if (!Directory.Exists(_root)) return list;

        foreach (var dir in Directory.EnumerateDirectories(_root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            var id = Path.GetFileName(dir);
            // Staging folders and folders whose name is not a normalized id are not templates.
            if (id.StartsWith('.') || Normalize(id) != id || id == DefaultId) continue;
            var manifest = ReadManifest(dir);
            if (manifest == null) continue;
            manifest.Id = id;
            if (string.IsNullOrWhiteSpace(manifest.Name)) manifest.Name = id;
            list.Add(new TemplateInfo(manifest, dir, Directory.Exists(Path.Combine(dir, "Views")),
                AssetUrl(id, manifest.Preview), AssetUrl(id, manifest.Stylesheet)));
        }
        return list;
    }

    /// <summary>
    /// Extracts the zip into a staging folder, checks it, then moves it into place (replacing an
    /// installed template with the same id). The id is the normalized requested id, or the
    /// manifest's id when none was requested.
    /// </summary>
    public async Task<(bool ok, string installedId, string message)> InstallFromZipAsync(Stream zip, string? requestedId, CancellationToken ct = default)
    {
        Directory.CreateDirectory(_root);
        var staging = Path.Combine(_root, ".staging-" + Guid.NewGuid().ToString("N"));
        var stagingFull = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
        try
        {
            using var buffer = new MemoryStream();
            await zip.CopyToAsync(buffer, ct);
            buffer.Position = 0;

            ZipArchive archive;
            try
            {
                archive = new ZipArchive(buffer, ZipArchiveMode.Read);
            }
            catch (InvalidDataException)
            {
                return (false, "", "فایل انتخاب‌شده zip معتبر نیست.");
            }

            using (archive)
            {
                Directory.CreateDirectory(staging);
                foreach (var entry in archive.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    var target = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                    // Entries such as "../x" or absolute paths would land outside the staging folder.
                    if (!target.StartsWith(stagingFull, StringComparison.Ordinal))
                        return (false, "", "فایل zip مسیر نامعتبر دارد.");
                    // Directory entries end with a separator and have an empty name.
                    if (entry.Name.Length == 0)
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    await using var source = entry.Open();
                    await using var file = File.Create(target);
                    await source.CopyToAsync(file, ct);
                }
            }

            // A zip that wraps everything in one top folder ("dark/template.json") is accepted too.
            var templateRoot = staging;
            if (!File.Exists(Path.Combine(staging, ManifestFileName)))
            {
                var dirs = Directory.GetDirectories(staging);
                if (dirs.Length == 1 && Directory.GetFiles(staging).Length == 0 && File.Exists(Path.Combine(dirs[0], ManifestFileName)))
                    templateRoot = dirs[0];
            }

            var manifest = ReadManifest(templateRoot);
            if (manifest == null)
                return (false, "", $"فایل {ManifestFileName} در قالب پیدا نشد یا معتبر نیست.");

            var id = Normalize(requestedId) ?? Normalize(manifest.Id);
            if (id == null || id == DefaultId)
                return (false, "", "شناسهٔ قالب معتبر نیست.");

            var dest = Path.Combine(_root, id);
            if (Directory.Exists(dest)) Directory.Delete(dest, recursive: true);
            Directory.Move(templateRoot, dest);
            return (true, id, "قالب نصب شد.");
        }
        finally
        {
            try
            {
                if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            }
            catch (IOException)
            {
                // A leftover staging folder is skipped everywhere and does no harm.
            }
        }
    }

    /// <summary>
    /// Returns false for the active template, the default template and unknown ids.
    /// </summary>
    public bool Delete(string? id)
    {
        var n = Normalize(id);
        if (n == null || n == DefaultId || n == ActiveId || !Exists(n)) return false;
        Directory.Delete(Path.Combine(_root, n), recursive: true);
        return true;
    }

    private static TemplateManifest? ReadManifest(string dir)
    {
        var path = Path.Combine(dir, ManifestFileName);
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<TemplateManifest>(File.ReadAllText(path), JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Template files are served as static files under /templates (Program.cs).
    /// </summary>
    private static string? AssetUrl(string id, string? file)
    {
        if (string.IsNullOrWhiteSpace(file)) return null;
        var rel = file.Replace('\\', '/').TrimStart('/');
        if (rel.Split('/').Contains("..")) return null;
        return $"/templates/{id}/{rel}";
    }
}
