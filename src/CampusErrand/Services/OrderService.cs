namespace CampusErrand.Services;

using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Workers;
using Microsoft.EntityFrameworkCore;

public static class OrderService
{
    /// <summary>
    /// UTC time to the second and six random digits, the form of POST /api/orders.
    /// </summary>
    public static string GenerateOrderNo() => DateTime.UtcNow.ToString("yyyyMMddHHmmss") + Random.Shared.Next(100000, 999999);

    public static string GenerateComplaintNo() => "C" + GenerateOrderNo();

    /// <summary>
    /// Pricing of the two published order types, from the SystemConfigs keys price_errand, price_pickup_known,
    /// price_pickup_unknown and tip_enabled; absent keys give the 1.0 minimum commission and no tips.
    /// </summary>
    public static async Task<OrderPricingConfig> GetConfigAsync(AppDbContext db)
    {
        List<string> keys = ["price_errand", "price_pickup_known", "price_pickup_unknown", "tip_enabled"];
        var rows = await db.SystemConfigs.Where(c => keys.Contains(c.Key)).ToListAsync();
        decimal Price(string key) => decimal.TryParse(rows.FirstOrDefault(c => c.Key == key)?.Value, out var price) ? price : 1.0m;

        return new OrderPricingConfig(
            1,
            Price("price_errand"),
            Price("price_pickup_known"),
            Price("price_pickup_unknown"),
            rows.Any(c => c.Key == "tip_enabled" && c.Value == "true"),
            rows.Count > 0 ? rows.Max(c => c.UpdatedAt) : DateTime.MinValue);
    }

    /// <summary>
    /// An order still waiting for its payment cannot be accepted yet: it is queued for an immediate payment
    /// query. Returns null, so the caller goes on with the order it has.
    /// </summary>
    public static async Task<Order?> TryAdvancePayOrderBeforeAcceptAsync(AppDbContext db, OrderNotificationService notifications, Order order)
    {
        if (order.PayStatus == OrderPayStatus.PayPending && order.OutTradeNo != null)
        {
            order.NextPayQueryAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
            PaymentQueryWorker.Wake();
        }

        return null;
    }

    /// <summary>
    /// Adds delta to the runner's score, kept within 0..100; the caller saves.
    /// </summary>
    public static async Task UpdateRunnerScore(AppDbContext db, Order order, decimal delta, string reason)
    {
        if (order.RunnerId == null) return;
        var runner = await db.Users.FindAsync(order.RunnerId.Value);
        if (runner != null)
            runner.RunnerScore = (int)Math.Clamp(runner.RunnerScore + delta, 0, 100);
    }
}

public record OrderPricingConfig(int Id, decimal Errand, decimal PickupKnown, decimal PickupUnknown, bool TipEnabled, DateTime UpdatedAt);
