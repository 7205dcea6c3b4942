/*
 * Builds an order query filtered by optional status, order type and shopId. It then reads one page
 * of it newest first, along with the count and TotalAmount sum of all filtered orders. Status
 * parsing is shared with QueryAllOrdersAppService.ParseStatus. An unknown status or type throws
 * ArgumentException.
 */
namespace CampusErrand.App.OrdersSummary;

using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Models.Dtos;
using CampusErrand.Models.Extensions;
using Microsoft.EntityFrameworkCore;

public static class GetOrdersSummaryAppService
{
    /// <summary>
    /// Count and total amount of the orders of a status and type (each optional; the query's shopId narrows to
    /// one shop), with one page of them (query page, pageSize: 1 and 20 by default, at most 100 a page).
    /// </summary>
    public static async Task<OrdersSummaryResponse> ExecuteAsync(string? status, string? orderType, AppDbContext db, HttpContext httpContext)
    {
        var query = db.Orders.AsQueryable();
        if (!string.IsNullOrEmpty(status))
        {
            var orderStatus = QueryAllOrdersAppService.ParseStatus(status);
            query = query.Where(o => o.Status == orderStatus);
        }

        if (!string.IsNullOrEmpty(orderType))
        {
            // Enum.TryParse also accepts numbers, so IsDefined rejects values such as 99 that
            // parse but name no member.
            if (!Enum.TryParse<OrderType>(orderType, true, out var type) || !Enum.IsDefined(type))
                throw new ArgumentException("无效的订单类型");
            query = query.Where(o => o.OrderType == type);
        }

        var parameters = httpContext.Request.Query;
        // A missing or non-numeric shopId skips this filter instead of failing.
        if (int.TryParse(parameters["shopId"], out var shopId))
        {
            query = query.Where(o => o.ShopId == shopId);
        }

        // page=0 or -3 falls back to 1. pageSize=500 becomes 100, and pageSize=0 becomes 20. Page
        // 3 with size 20 skips 40 orders.
        var page = int.TryParse(parameters["page"], out var requestedPage) && requestedPage > 0 ? requestedPage : 1;
        var pageSize = int.TryParse(parameters["pageSize"], out var requestedSize) && requestedSize > 0 ? Math.Min(requestedSize, 100) : 20;

        var orders = await query
            .OrderByDescending(o => o.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        // Count and sum run on the unpaged query, so Total can exceed Orders.Count.
        return new OrdersSummaryResponse
        {
            Total = await query.CountAsync(),
            TotalAmount = await query.SumAsync(o => o.TotalAmount),
            Page = page,
            PageSize = pageSize,
            Orders = orders.Select(o => o.ToSummary()).ToList()
        };
    }
}
