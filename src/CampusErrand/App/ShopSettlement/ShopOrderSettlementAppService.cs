/*
 * Reports one order's reward settlement and supplies the mapping the shop-wide summary reuses.
 * ExecuteAsync loads the order untracked with its delivery order. When the order is absent it
 * returns 404 through AppResult. Otherwise it passes every RewardEarning row of the order to
 * ToSettlement.
 */
namespace CampusErrand.App.ShopSettlement;

using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Models.Dtos;
using Microsoft.EntityFrameworkCore;

public static class ShopOrderSettlementAppService
{
    /// <summary>
    /// The order's reward settlement: its goods amount and the rewards credited for it; 404 when it does not exist.
    /// </summary>
    public static async Task<AppResult<ShopOrderSettlementResponse>> ExecuteAsync(int orderId, AppDbContext db)
    {
        var order = await db.Orders.AsNoTracking().Include(o => o.DeliveryOrder).FirstOrDefaultAsync(o => o.Id == orderId);
        if (order == null)
            return AppResult<ShopOrderSettlementResponse>.Fail(404, "订单不存在");

        var credits = await db.RewardEarnings.Where(e => e.OrderId == orderId).ToListAsync();
        return AppResult<ShopOrderSettlementResponse>.Ok(ToSettlement(order, credits));
    }

    /// <summary>
    /// RunnerId prefers the runner of the delivery order, which carries a shop order's goods, and
    /// falls back to the order's own runner. Settled is true once any credit exists, of any account
    /// type. For example, credits Shop 12 and Runner 3 give ShopReward 12 and RunnerReward 3.
    /// </summary>
    internal static ShopOrderSettlementResponse ToSettlement(Order order, IEnumerable<RewardEarning> credits) => new()
    {
        OrderId = order.Id,
        OrderNo = order.OrderNo,
        ShopId = order.ShopId,
        Status = order.Status.ToString(),
        GoodsAmount = order.GoodsAmount ?? 0,
        DeliveryOrderId = order.DeliveryOrderId,
        RunnerId = order.DeliveryOrder?.RunnerId ?? order.RunnerId,
        ShopReward = credits.Where(e => e.AccountType == RewardAccountType.Shop).Sum(e => e.Amount),
        RunnerReward = credits.Where(e => e.AccountType == RewardAccountType.Runner).Sum(e => e.Amount),
        Settled = credits.Any()
    };
}
