/*
 * Moves a shop order from Pending to Preparing. A missing order gets a 404. A non-shop order or
 * any other status goes back through RewardClaimAppService.Fail. Otherwise AcceptedAt is stamped
 * and the order is saved.
 */
namespace CampusErrand.App.AcceptOrder;

using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Models.Extensions;
using CampusErrand.Service.Delivery;
using Microsoft.EntityFrameworkCore;

public static class AcceptOrderAppService
{
    /// <summary>
    /// The shop accepts a Pending shop order and starts preparing it.
    /// </summary>
    public static async Task<IResult> ExecuteAsync(int orderId, AppDbContext db)
    {
        var order = await db.Orders.FirstOrDefaultAsync(o => o.Id == orderId);
        if (order == null) return Results.NotFound(new { code = 404, message = "订单不存在" });
        if (order.ShopId == null) return RewardClaimAppService.Fail("非店铺订单");
        // A second accept finds Preparing and fails here, so AcceptedAt keeps the time of the
        // first accept.
        if (order.Status != OrderStatus.Pending) return RewardClaimAppService.Fail("仅待接单状态的订单可接单");

        order.Status = OrderStatus.Preparing;
        order.AcceptedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
        return Results.Ok(order.ToSummary());
    }
}
