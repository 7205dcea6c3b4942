/*
 * Lists every order with the given ShopId as summaries, in any status and newest first.
 */
namespace CampusErrand.App.OrdersSummary;

using CampusErrand.Data;
using CampusErrand.Models.Dtos;
using CampusErrand.Models.Extensions;
using Microsoft.EntityFrameworkCore;

public static class QueryShopOrdersAppService
{
    /// <summary>
    /// Every order placed at the shop, newest first.
    /// </summary>
    public static async Task<List<OrderSummaryResponse>> ExecuteAsync(int shopId, AppDbContext db)
    {
        // Sorting happens in the database, before summaries are built in memory.
        var orders = await db.Orders
            .Where(o => o.ShopId == shopId)
            .OrderByDescending(o => o.CreatedAt)
            .ToListAsync();
        return orders.Select(o => o.ToSummary()).ToList();
    }
}
