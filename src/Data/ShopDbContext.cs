/*
 * Entity Framework Core context for the shop on PostgreSQL. Each DbSet property calls Set<T>()
 * when it is read, so no set is stored in a field and every set shares this context's change
 * tracker. OnModelCreating declares the citext extension and the user-to-address relation.
 * ConfigureConventions maps every string property to citext before the model is built.
 */
using Microsoft.EntityFrameworkCore;
using WebApplication6.Shop.Domain;

namespace WebApplication6.Shop.Data;

public class ShopDbContext(DbContextOptions<ShopDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Users and Addresses are the only pair whose relation is configured here; the other sets rely
    /// on what EF finds in their entity types.
    /// </summary>
    public DbSet<ShopUser> Users => Set<ShopUser>();
    public DbSet<UserAddress> Addresses => Set<UserAddress>();
    public DbSet<Seller> Sellers => Set<Seller>();
    public DbSet<SellerSettlement> SellerSettlements => Set<SellerSettlement>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductVariant> ProductVariants => Set<ProductVariant>();
    public DbSet<CatalogProduct> CatalogProducts => Set<CatalogProduct>();
    public DbSet<CartItem> CartItems => Set<CartItem>();
    public DbSet<Coupon> Coupons => Set<Coupon>();
    public DbSet<CouponUsage> CouponUsages => Set<CouponUsage>();
    public DbSet<DeliveryWindow> DeliveryWindows => Set<DeliveryWindow>();
    public DbSet<Order> Orders => Set<Order>();
    public DbSet<OrderItem> OrderItems => Set<OrderItem>();
    public DbSet<SellerOrder> SellerOrders => Set<SellerOrder>();
    public DbSet<PaymentTransaction> PaymentTransactions => Set<PaymentTransaction>();
    public DbSet<ProductReview> ProductReviews => Set<ProductReview>();
    public DbSet<ContentPage> ContentPages => Set<ContentPage>();
    public DbSet<ContactMessage> ContactMessages => Set<ContactMessage>();
    public DbSet<Slider> Sliders => Set<Slider>();
    public DbSet<FooterWidget> FooterWidgets => Set<FooterWidget>();
    public DbSet<SiteSetting> SiteSettings => Set<SiteSetting>();
    public DbSet<LicensePlan> LicensePlans => Set<LicensePlan>();
    public DbSet<LicenseOrder> LicenseOrders => Set<LicenseOrder>();
    public DbSet<IssuedLicense> IssuedLicenses => Set<IssuedLicense>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Declaring the extension lets migrations create citext in the database. Without it, the
        // citext column type set in ConfigureConventions would name a type the database may not
        // have.
        modelBuilder.HasPostgresExtension("citext");
        // One user owns many addresses through UserAddress.UserId. WithOne() has no argument, so
        // UserAddress carries no navigation back to its user.
        modelBuilder.Entity<ShopUser>().HasMany(u => u.Addresses).WithOne().HasForeignKey(a => a.UserId);
    }

    /// <summary>
    /// The code was written for SQL Server, whose default collation ignores letter case: text
    /// columns are citext, so its comparisons and searches ignore it here too.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        => configurationBuilder.Properties<string>().HaveColumnType("citext");
}
