namespace CampusErrand.Service.Delivery;

using CampusErrand.Data;
using CampusErrand.Models;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Once a minute cancels the errand orders (no shop) still Pending past their DeadlineAt.
/// </summary>
public class ExpiredOrderOutboxProcessor : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger _logger;

    public ExpiredOrderOutboxProcessor(IServiceScopeFactory scopeFactory, ILogger<ExpiredOrderOutboxProcessor> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A new scope on each pass gives that pass its own DbContext, which this singleton
                // service cannot hold.
                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                await CancelExpiredAsync(db, DateTime.UtcNow, stoppingToken);
                // The overrides only change tracked entities. This single save stores all of a
                // pass's cancellations.
                await db.SaveChangesAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                // A failed pass is logged and the loop goes on. During shutdown the exception
                // propagates instead.
                _logger.LogWarning(ex, "Cancelling expired orders failed ({Worker})", GetType().Name);
            }

            try
            {
                // Cancellation during the wait is swallowed, and the loop condition then ends the
                // service.
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>
    /// Virtual so ExpiredShopOutboxWorker can choose a different set of orders inside the same
    /// loop.
    /// </summary>
    protected virtual async Task CancelExpiredAsync(AppDbContext db, DateTime now, CancellationToken stoppingToken)
    {
        // Only strictly past the deadline: an order due exactly now is cancelled on a later pass.
        var expired = await db.Orders
            .Where(o => o.ShopId == null && o.Status == OrderStatus.Pending && o.DeadlineAt < now)
            .ToListAsync(stoppingToken);
        foreach (var order in expired)
        {
            order.Status = OrderStatus.Cancelled;
            order.CancelledAt = now;
        }
    }
}
