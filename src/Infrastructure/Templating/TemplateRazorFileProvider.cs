using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace WebApplication6.Shop.Infrastructure.Templating;

/// <summary>
/// Razor runtime-compilation file provider for template views: serves the paths under
/// /Templates/ from ContentRoot/Templates on disk, with change tokens so new or edited template
/// files are picked up. Every other path is not found; those views are the precompiled ones.
/// </summary>
public sealed class TemplateRazorFileProvider : IFileProvider
{
    private const string Prefix = "/Templates";
    private readonly PhysicalFileProvider _inner;

    public TemplateRazorFileProvider(string contentRoot)
    {
        var root = Path.Combine(contentRoot, "Templates");
        // PhysicalFileProvider needs an existing root. Dot-prefixed entries (the ".staging-"
        // folders) are excluded by its default filter.
        Directory.CreateDirectory(root);
        _inner = new PhysicalFileProvider(root);
    }

    public IFileInfo GetFileInfo(string subpath)
        => Map(subpath) is { } rel ? _inner.GetFileInfo(rel) : new NotFoundFileInfo(subpath);

    public IDirectoryContents GetDirectoryContents(string subpath)
        => Map(subpath) is { } rel ? _inner.GetDirectoryContents(rel) : NotFoundDirectoryContents.Singleton;

    public IChangeToken Watch(string filter)
        => Map(filter) is { } rel ? _inner.Watch(rel) : NullChangeToken.Singleton;

    /// <summary>
    /// "/Templates/x/Views/Home/Index.cshtml" becomes "x/Views/Home/Index.cshtml"; paths outside
    /// /Templates give null.
    /// </summary>
    private static string? Map(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var p = path.Replace('\\', '/');
        if (p[0] != '/') p = "/" + p;
        if (p.Equals(Prefix, StringComparison.OrdinalIgnoreCase)) return "";
        if (!p.StartsWith(Prefix + "/", StringComparison.OrdinalIgnoreCase)) return null;
        return p[(Prefix.Length + 1)..];
    }
}
