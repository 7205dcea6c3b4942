namespace CampusErrand.App.OrdersSummary;

using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Models.Dtos;
using CampusErrand.Models.Extensions;
using Microsoft.EntityFrameworkCore;

public static class QueryPendingOrdersAppService
{
    /// <summary>
    /// Pending errand orders (no shop), the ones a runner can take; of one order type when it is given.
    /// </summary>
    public static async Task<List<OrderSummaryResponse>> ExecuteAsync(string? orderType, AppDbContext db)
    {
        var query = db.Orders.Where(o => o.Status == OrderStatus.Pending && o.ShopId == null);
        if (Enum.TryParse<OrderType>(orderType, true, out var type))
        {
            query = query.Where(o => o.OrderType == type);
        }

        var orders = await query.OrderByDescending(o => o.CreatedAt).ToListAsync();
        return orders.Select(o => o.ToSummary()).ToList();
    }
}
