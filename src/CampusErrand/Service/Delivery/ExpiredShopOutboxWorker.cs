namespace CampusErrand.Service.Delivery;

using CampusErrand.Data;
using CampusErrand.Models;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Once a minute cancels the shop orders that the shop has not accepted (still Pending) past their DeadlineAt,
/// with their delivery orders that no runner took.
/// </summary>
public class ExpiredShopOutboxWorker(IServiceScopeFactory scopeFactory, ILogger<ExpiredOrderOutboxProcessor> logger)
    : ExpiredOrderOutboxProcessor(scopeFactory, logger)
{
    protected override async Task CancelExpiredAsync(AppDbContext db, DateTime now, CancellationToken stoppingToken)
    {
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
    }
}
