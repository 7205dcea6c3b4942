namespace CampusErrand.App.OrdersSummary;

using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Models.Dtos;
using CampusErrand.Models.Extensions;
using Microsoft.EntityFrameworkCore;

public class QueryAllOrdersRequest
{
    /// <summary>
    /// Only orders of this status; every order when null.
    /// </summary>
    public OrderStatus? Status { get; set; }
}

public static class QueryAllOrdersAppService
{
    public static async Task<List<OrderSummaryResponse>> ExecuteAsync(QueryAllOrdersRequest request, AppDbContext db)
    {
        var orders = await db.Orders
            .Where(o => request.Status == null || o.Status == request.Status)
            .OrderByDescending(o => o.CreatedAt)
            .ToListAsync();
        return orders.Select(o => o.ToSummary()).ToList();
    }

    /// <summary>
    /// An OrderStatus from its name or number; throws for any other value.
    /// </summary>
    public static OrderStatus ParseStatus(string status) =>
        Enum.TryParse<OrderStatus>(status, true, out var parsed) && Enum.IsDefined(parsed)
            ? parsed
            : throw new ArgumentException("无效的订单状态");
}
