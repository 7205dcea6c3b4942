namespace CampusErrand.Services;

using CampusErrand.Data;
using CampusErrand.Models;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Announces order changes. No hub context is reachable from this static helper, so each change is
/// written to the console log with the order's current status.
/// </summary>
public static class RealtimeBroadcaster
{
    public static async Task BroadcastOrderChangedAsync(AppDbContext db, string changeType, int orderId)
    {
        var status = await db.Orders.Where(o => o.Id == orderId).Select(o => (OrderStatus?)o.Status).FirstOrDefaultAsync();
        Console.WriteLine($"[Realtime] order {orderId} {changeType}: {status}");
    }
}
