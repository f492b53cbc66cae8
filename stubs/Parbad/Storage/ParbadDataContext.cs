// Stand-in for the Parbad payment library's EF Core storage context.
using Microsoft.EntityFrameworkCore;

namespace Parbad.Storage.EntityFrameworkCore.Context;

public class ParbadDataContext(DbContextOptions<ParbadDataContext> options) : DbContext(options)
{
    public DbSet<ParbadPaymentRecord> Payments => Set<ParbadPaymentRecord>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        var payment = modelBuilder.Entity<ParbadPaymentRecord>();
        payment.Property(p => p.Token).HasMaxLength(64);
        payment.HasIndex(p => p.Token).IsUnique();
        payment.HasIndex(p => p.TrackingNumber);
        payment.Property(p => p.GatewayName).HasMaxLength(32);
        payment.Property(p => p.TransactionCode).HasMaxLength(64);
    }
}
