/*
 * Plain data types for a template. TemplateManifest holds its declared metadata and feature
 * switches, and TemplateInfo pairs a manifest with its directory, whether it has views, and its
 * resolved preview and stylesheet URLs.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace WebApplication6.Shop.Infrastructure.Templating;

public class TemplateManifest
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Version { get; set; }
    public string? Author { get; set; }
    public string? Description { get; set; }
    public string? Preview { get; set; }
    public string? Stylesheet { get; set; }
    public TemplateFeatures Features { get; set; } = new();
}

public class TemplateFeatures
{
    public bool BottomNav { get; set; }
}

public record TemplateInfo(
    TemplateManifest Manifest,
    string Directory,
    bool HasViews,
    string? PreviewUrl,
    string? StylesheetUrl);
