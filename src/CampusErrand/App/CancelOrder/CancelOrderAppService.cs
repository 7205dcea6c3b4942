/*
 * Cancels an order in Pending or Preparing, and its delivery order too while that delivery is
 * still Pending. A delivery in any other status is left as it is. Any other order status throws.
 */
namespace CampusErrand.App.CancelOrder;

using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Models.Dtos;
using CampusErrand.Models.Extensions;
using Microsoft.EntityFrameworkCore;

public static class CancelOrderAppService
{
    /// <summary>
    /// Cancels an order that is still Pending or Preparing, with its delivery order if no runner took it.
    /// </summary>
    public static async Task<OrderSummaryResponse> ExecuteAsync(int orderId, AppDbContext db)
    {
        var order = await db.Orders.Include(o => o.DeliveryOrder).FirstOrDefaultAsync(o => o.Id == orderId)
            ?? throw new InvalidOperationException("订单不存在");
        if (order.Status is not (OrderStatus.Pending or OrderStatus.Preparing))
            throw new InvalidOperationException("仅待接单或备货中的订单可取消");

        // One timestamp is shared, so the order and its delivery show the same CancelledAt.
        var now = DateTime.UtcNow;
        order.Status = OrderStatus.Cancelled;
        order.CancelledAt = now;
        // The null-conditional covers orders with no delivery order.
        if (order.DeliveryOrder?.Status == OrderStatus.Pending)
        {
            order.DeliveryOrder.Status = OrderStatus.Cancelled;
            order.DeliveryOrder.CancelledAt = now;
        }

        await db.SaveChangesAsync();
        return order.ToSummary();
    }
}
