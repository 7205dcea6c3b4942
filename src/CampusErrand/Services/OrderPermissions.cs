namespace CampusErrand.Services;

using CampusErrand.Data;
using CampusErrand.Models;
using Microsoft.EntityFrameworkCore;

public static class OrderPermissions
{
    /// <summary>
    /// The order if the actor owns or runs it, or whenever includeStaff is set (the caller then checks for
    /// online staff); else null.
    /// </summary>
    public static async Task<Order?> GetOrderForActorAsync(AppDbContext db, int orderId, int actorUserId, bool includeStaff)
    {
        var order = await db.Orders.AsNoTracking().FirstOrDefaultAsync(o => o.Id == orderId);
        return order != null && (includeStaff || order.OwnerId == actorUserId || order.RunnerId == actorUserId) ? order : null;
    }
}
