using Microsoft.AspNetCore.Mvc.Razor;

namespace WebApplication6.Shop.Infrastructure.Templating;

/// <summary>
/// Looks for views in the active template's folder before the default /Views locations, so a
/// template only has to ship the views it changes.
/// </summary>
public sealed class TemplateViewLocationExpander : IViewLocationExpander
{
    private const string Key = "template";
    private readonly TemplateManager _templates;

    public TemplateViewLocationExpander(TemplateManager templates)
    {
        _templates = templates;
    }

    /// <summary>
    /// The active id is part of the view lookup cache key, so switching templates takes effect
    /// on the next request.
    /// </summary>
    public void PopulateValues(ViewLocationExpanderContext context)
    {
        context.Values[Key] = _templates.ActiveId;
    }

    public IEnumerable<string> ExpandViewLocations(ViewLocationExpanderContext context, IEnumerable<string> viewLocations)
    {
        if (!context.Values.TryGetValue(Key, out var id) || string.IsNullOrEmpty(id) || id == TemplateManager.DefaultId)
            return viewLocations;

        return new[]
        {
            $"/Templates/{id}/Views/{{1}}/{{0}}.cshtml",
            $"/Templates/{id}/Views/Shared/{{0}}.cshtml",
        }.Concat(viewLocations);
    }
}
