/*
 * Gathers a shop summary from four queries: order counts by status, the shop's name, its product
 * count and the goods amount of its completed orders.
 */
namespace CampusErrand.App.Summary;

using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Models.Dtos;
using Microsoft.EntityFrameworkCore;

public static class ShopSummaryAppService
{
    /// <summary>
    /// The shop's name, product count, order count per status and goods amount of its completed orders.
    /// </summary>
    public static async Task<ShopSummaryResponse> GetSummaryAsync(int shopId, AppDbContext db)
    {
        var counts = await db.Orders
            .Where(o => o.ShopId == shopId)
            .GroupBy(o => o.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToListAsync();

        // StatusCounts holds only statuses that have orders, and OrderCount is their sum. An
        // unknown shop yields a null name rather than an error. SumAsync over the nullable
        // GoodsAmount gives null when nothing matches, hence the fallback to 0.
        return new ShopSummaryResponse
        {
            ShopId = shopId,
            ShopName = await db.Shops.Where(s => s.Id == shopId).Select(s => s.Name).FirstOrDefaultAsync(),
            ProductCount = await db.ProductOrders.CountAsync(p => p.ShopId == shopId),
            OrderCount = counts.Sum(c => c.Count),
            StatusCounts = counts.ToDictionary(c => c.Status.ToString(), c => c.Count),
            CompletedGoodsAmount = await db.Orders
                .Where(o => o.ShopId == shopId && o.Status == OrderStatus.Completed)
                .SumAsync(o => o.GoodsAmount) ?? 0
        };
    }
}
