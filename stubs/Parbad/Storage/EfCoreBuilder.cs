// Stand-in for the Parbad payment library's EF Core storage registration (UseEfCore).
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Parbad.Builder;
using Parbad.Storage.EntityFrameworkCore.Context;

namespace Parbad.Storage.EntityFrameworkCore.Builder;

public sealed class ParbadEfCoreOptions
{
    public Action<DbContextOptionsBuilder>? ConfigureDbContext { get; set; }
}

public static class ParbadEfCoreExtensions
{
    public static ParbadStorageBuilder UseEfCore(this ParbadStorageBuilder builder, Action<ParbadEfCoreOptions> configure)
    {
        var options = new ParbadEfCoreOptions();
        configure(options);
        builder.Services.AddDbContext<ParbadDataContext>(db => options.ConfigureDbContext?.Invoke(db));
        return builder;
    }
}
