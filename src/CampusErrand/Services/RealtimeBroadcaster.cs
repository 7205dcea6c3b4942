namespace CampusErrand.Services;

using CampusErrand.Data;
using CampusErrand.Hubs.OrderHub;
using CampusErrand.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Announces order changes: sends the order id, the change type and the order's current status to the
/// clients of the order hub, whose context is handed over at start-up.
/// </summary>
public static class RealtimeBroadcaster
{
    public static IHubContext<OrderHub>? OrderHub { get; set; }

    public static async Task BroadcastOrderChangedAsync(AppDbContext db, string changeType, int orderId)
    {
        var status = await db.Orders.Where(o => o.Id == orderId).Select(o => (OrderStatus?)o.Status).FirstOrDefaultAsync();
        await OrderHub!.Clients.All.SendAsync("OrderChanged", new { orderId, changeType, status = status?.ToString() });
    }
}
