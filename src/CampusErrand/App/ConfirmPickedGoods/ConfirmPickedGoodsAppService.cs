namespace CampusErrand.App.ConfirmPickedGoods;

using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Models.Dtos;
using CampusErrand.Models.Extensions;
using CampusErrand.Service.Delivery;
using Microsoft.EntityFrameworkCore;

public static class ConfirmPickedGoodsAppService
{
    /// <summary>
    /// The prepared goods of a shop order left the shop: with the runner of its delivery order it is now
    /// Delivering; without a delivery order the buyer took them in the shop, so it completes and the shop is
    /// credited the goods amount.
    /// </summary>
    public static async Task<OrderSummaryResponse> ExecuteAsync(int orderId, AppDbContext db)
    {
        var order = await db.Orders.Include(o => o.DeliveryOrder).FirstOrDefaultAsync(o => o.Id == orderId)
            ?? throw new InvalidOperationException("订单不存在");
        if (order.Status != OrderStatus.Preparing)
            throw new InvalidOperationException("仅备货中的订单可确认取货");

        var now = DateTime.UtcNow;
        order.PickupConfirmedAt = now;
        if (order.DeliveryOrder == null)
        {
            order.Status = OrderStatus.Completed;
            order.CompletedAt = now;
            new RewardEarningsSupport(db).Credit(RewardAccountType.Shop, order.ShopId!.Value, order.Id, order.GoodsAmount ?? 0);
        }
        else
        {
            if (order.DeliveryOrder.RunnerId == null)
                throw new InvalidOperationException("配送单尚无跑腿员接单");
            order.Status = OrderStatus.Delivering;
        }

        await db.SaveChangesAsync();
        return order.ToSummary();
    }
}
