namespace CampusErrand.App.OrdersSummary;

using CampusErrand.Data;
using CampusErrand.Models.Dtos;
using CampusErrand.Models.Extensions;
using Microsoft.EntityFrameworkCore;

public static class QueryMyAcceptedOrdersAppService
{
    /// <summary>
    /// Orders the runner took, latest accepted first, each with a link to its details.
    /// </summary>
    public static async Task<List<OrderSummaryResponse>> ExecuteAsync(AppDbContext db, string baseUrl, int runnerId)
    {
        var orders = await db.Orders
            .Where(o => o.RunnerId == runnerId)
            .OrderByDescending(o => o.AcceptedAt)
            .ToListAsync();
        return orders.Select(o => o.ToSummary(baseUrl)).ToList();
    }
}
