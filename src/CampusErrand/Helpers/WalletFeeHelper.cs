namespace CampusErrand.Helpers;

using CampusErrand.Data;
using CampusErrand.Models;
using Microsoft.EntityFrameworkCore;

public static class WalletFeeHelper
{
    /// <summary>
    /// Pays the runner of a completed order once: a frozen Earning, as POST /api/orders/{id}/confirm makes one
    /// (commission less the platform fee of the commission rules, frozen for the freeze_days setting, default 1 day),
    /// which the earnings views and withdrawals read. An order that has an Earning already gets none.
    /// </summary>
    public static async Task ReleaseRunnerSettlementAsync(AppDbContext db, int orderId)
    {
        var order = await db.Orders.AsNoTracking().FirstOrDefaultAsync(o => o.Id == orderId);
        if (order?.RunnerId == null || await db.Earnings.AnyAsync(e => e.OrderId == orderId))
            return;

        var platformFee = Program.CalculatePlatformFee(order.Commission, await db.CommissionRules.OrderBy(r => r.MinAmount).ToListAsync());

        var freezeDaysConfig = await db.SystemConfigs.FirstOrDefaultAsync(c => c.Key == "freeze_days");
        var freezeDays = int.TryParse(freezeDaysConfig?.Value, out var configDays) ? configDays : 1;

        db.Earnings.Add(new Earning
        {
            UserId = order.RunnerId.Value,
            OrderId = order.Id,
            GoodsAmount = order.GoodsAmount,
            Commission = order.Commission,
            PlatformFee = platformFee,
            NetEarning = order.Commission - platformFee,
            Status = EarningStatus.Frozen,
            FrozenUntil = DateTime.UtcNow.AddDays(freezeDays),
            CreatedAt = DateTime.UtcNow
        });
        await db.SaveChangesAsync();
    }
}
