namespace CampusErrand.Service.Delivery;

using CampusErrand.App.ShopSettlement;
using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Models.Extensions;

public static class ConfirmOrderRewardAppService
{
    /// <summary>
    /// A shop order whose goods its delivery order's runner took (Delivering) arrived: it completes, the shop is
    /// credited the goods amount and the runner the delivery order's commission. A delivery order that already
    /// completed on its own paid its runner through earnings, so it is not credited again.
    /// </summary>
    public static async Task<IResult> ExecuteAsync(Order order, AppDbContext db)
    {
        if (order.Status != OrderStatus.Delivering)
            return RewardClaimAppService.Fail("仅配送中的订单可确认赏金");

        var support = new RewardEarningsSupport(db);
        var delivery = order.DeliveryOrder!;
        var now = DateTime.UtcNow;

        order.Status = OrderStatus.Completed;
        order.CompletedAt = now;
        if (order.ShopId != null)
            support.Credit(RewardAccountType.Shop, order.ShopId.Value, order.Id, order.GoodsAmount ?? 0);

        if (delivery.RunnerId != null && delivery.Status != OrderStatus.Completed)
        {
            delivery.Status = OrderStatus.Completed;
            delivery.CompletedAt = now;
            support.Credit(RewardAccountType.Runner, delivery.RunnerId.Value, order.Id, delivery.Commission);
        }

        await db.SaveChangesAsync();
        return (await ShopOrderSettlementAppService.ExecuteAsync(order.Id, db)).ToApiResult();
    }
}
