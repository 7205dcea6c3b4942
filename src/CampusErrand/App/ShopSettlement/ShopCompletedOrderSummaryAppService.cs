/*
 * Summarises every completed order of a shop. The orders are loaded untracked with their delivery
 * orders. All reward earnings for those order ids come from one query.
 * ShopOrderSettlementAppService.ToSettlement then runs per order before goods amounts and shop
 * rewards are summed.
 */
namespace CampusErrand.App.ShopSettlement;

using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Models.Dtos;
using Microsoft.EntityFrameworkCore;

public static class ShopCompletedOrderSummaryAppService
{
    /// <summary>
    /// The shop's completed orders, latest first, each with its settlement, and their totals.
    /// </summary>
    public static async Task<ShopCompletedOrderSummaryResponse> ExecuteAsync(int shopId, AppDbContext db)
    {
        var orders = await db.Orders
            .AsNoTracking()
            .Include(o => o.DeliveryOrder)
            .Where(o => o.ShopId == shopId && o.Status == OrderStatus.Completed)
            .OrderByDescending(o => o.CompletedAt)
            .ToListAsync();
        var orderIds = orders.Select(o => o.Id).ToList();
        // Contains becomes an IN filter. With no completed orders the list is empty and every
        // total is zero.
        var credits = await db.RewardEarnings.Where(e => orderIds.Contains(e.OrderId)).ToListAsync();

        // Credits are split per order in memory, so an order with no credit shows Settled as
        // false.
        var settlements = orders
            .Select(o => ShopOrderSettlementAppService.ToSettlement(o, credits.Where(e => e.OrderId == o.Id)))
            .ToList();

        return new ShopCompletedOrderSummaryResponse
        {
            ShopId = shopId,
            CompletedCount = settlements.Count,
            GoodsAmount = settlements.Sum(s => s.GoodsAmount),
            ShopReward = settlements.Sum(s => s.ShopReward),
            Orders = settlements
        };
    }
}
