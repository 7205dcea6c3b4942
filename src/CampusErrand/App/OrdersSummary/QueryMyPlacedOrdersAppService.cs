namespace CampusErrand.App.OrdersSummary;

using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Models.Dtos;
using CampusErrand.Models.Extensions;
using Microsoft.EntityFrameworkCore;

public static class QueryMyPlacedOrdersAppService
{
    /// <summary>
    /// The user's orders placed and not yet taken (Pending), newest first, each with a link to its details.
    /// </summary>
    public static async Task<List<OrderSummaryResponse>> ExecuteAsync(AppDbContext db, string baseUrl, int ownerId)
    {
        var orders = await db.Orders
            .Where(o => o.OwnerId == ownerId && o.Status == OrderStatus.Pending)
            .OrderByDescending(o => o.CreatedAt)
            .ToListAsync();
        return orders.Select(o => o.ToSummary(baseUrl)).ToList();
    }
}
