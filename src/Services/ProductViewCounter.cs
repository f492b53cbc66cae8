using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;

namespace WebApplication6.Shop.Services
{
    /// <summary>
    /// Buffers product-page view counts in memory instead of doing a synchronous
    /// DB UPDATE on every visit.
    /// </summary>
    public class ProductViewCounter
    {
        /// <summary>
        /// Not readonly because Drain replaces the whole map with a fresh one.
        /// </summary>
        private ConcurrentDictionary<int, int> _pending = new();

        public void Add(int productId)
        {
            // The first view of a product stores 1 and each later view adds one, so three visits
            // leave 3.
            _pending.AddOrUpdate(productId, 1, (_, count) => count + 1);
        }

        /// <summary>Atomically swaps out the pending map so concurrent Add() calls go to a fresh one.</summary>
        public KeyValuePair<int, int>[] Drain()
        {
            // Skips the swap when nothing was viewed, so an idle tick allocates no new map.
            if (_pending.IsEmpty) return Array.Empty<KeyValuePair<int, int>>();
            var old = Interlocked.Exchange(ref _pending, new ConcurrentDictionary<int, int>());
            return old.ToArray();
        }
    }

    /// <summary>
    /// Background loop that periodically applies the accumulated view increments in one
    /// round-trip per product. Loss on crash is bounded to one interval, which is fine for
    /// an approximate view counter.
    /// </summary>
    public class ProductViewFlushService : BackgroundService
    {
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

        private readonly ProductViewCounter _counter;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<ProductViewFlushService> _logger;

        public ProductViewFlushService(ProductViewCounter counter, IServiceScopeFactory scopeFactory, ILogger<ProductViewFlushService> logger)
        {
            _counter = counter;
            _scopeFactory = scopeFactory;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            using var timer = new PeriodicTimer(Interval);

            try
            {
                while (await timer.WaitForNextTickAsync(stoppingToken))
                {
                    await FlushAsync(stoppingToken);
                }
            }
            catch (OperationCanceledException)
            {
                // shutdown — fall through to final flush
            }

            // Apply any remaining increments using a non-cancelled token so they land.
            await FlushAsync(CancellationToken.None);
        }

        private async Task FlushAsync(CancellationToken ct)
        {
            var pending = _counter.Drain();
            if (pending.Length == 0) return;

            try
            {
                // The DbContext is resolved from its own scope for each flush because this service
                // lives for the whole application.
                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<ShopDbContext>();

                foreach (var (productId, views) in pending)
                {
                    // Adds in one UPDATE without loading the row: a stored 100 plus 3 views
                    // becomes 103. An id with no row updates nothing.
                    await db.Products.Where(p => p.Id == productId)
                        .ExecuteUpdateAsync(s => s.SetProperty(p => p.ViewCount, p => p.ViewCount + views), ct);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Drained counts are not put back. Products already updated in this pass keep
                // their increments.
                _logger.LogError(ex, "Flushing {Count} product view counters failed", pending.Length);
            }
        }
    }
}
