namespace CampusErrand.Services;

using CampusErrand.Models;

public static class OrderTimeoutService
{
    /// <summary>
    /// How long a runner has to pick up an accepted order.
    /// </summary>
    public static readonly TimeSpan PickupTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// How long the owner has to confirm a picked-up or delivered order.
    /// </summary>
    public static readonly TimeSpan ConfirmTimeout = TimeSpan.FromHours(24);
}

public static class BusinessTimeService
{
    public const string PickupPrompt = "请尽快取货";
    public const string ConfirmPrompt = "请尽快确认收货";

    /// <summary>
    /// Sets the order's timeout from now: PickupTimeoutAt while it is Accepted, else ConfirmTimeoutAt. The caller saves.
    /// </summary>
    public static ScheduledTimeout Schedule(Order order, TimeSpan timeout, string prompt)
    {
        var atUtc = DateTime.UtcNow.Add(timeout);
        if (order.Status == OrderStatus.Accepted)
            order.PickupTimeoutAt = atUtc;
        else
            order.ConfirmTimeoutAt = atUtc;
        return new ScheduledTimeout(atUtc, prompt);
    }
}

public record ScheduledTimeout(DateTime AtUtc, string Prompt);
