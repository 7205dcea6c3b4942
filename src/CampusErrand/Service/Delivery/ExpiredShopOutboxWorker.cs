namespace CampusErrand.Service.Delivery;

using CampusErrand.Data;
using CampusErrand.Models;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Once a minute cancels the shop orders that the shop has not accepted (still Pending) past their DeadlineAt,
/// with their delivery orders that no runner took.
/// </summary>
public class ExpiredShopOutboxWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ExpiredShopOutboxWorker> _logger;

    public ExpiredShopOutboxWorker(IServiceScopeFactory scopeFactory, ILogger<ExpiredShopOutboxWorker> logger)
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
                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                var now = DateTime.UtcNow;
                var expired = await db.Orders
                    .Include(o => o.DeliveryOrder)
                    .Where(o => o.ShopId != null && o.Status == OrderStatus.Pending && o.DeadlineAt < now)
                    .ToListAsync(stoppingToken);
                foreach (var order in expired)
                {
                    order.Status = OrderStatus.Cancelled;
                    order.CancelledAt = now;
                    if (order.DeliveryOrder?.Status == OrderStatus.Pending)
                    {
                        order.DeliveryOrder.Status = OrderStatus.Cancelled;
                        order.DeliveryOrder.CancelledAt = now;
                    }
                }
                await db.SaveChangesAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Cancelling expired shop orders failed");
            }

            try
            {
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
