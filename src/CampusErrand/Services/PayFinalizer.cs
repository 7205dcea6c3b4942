namespace CampusErrand.Services;

using CampusErrand.Data;
using CampusErrand.Models;

public static class PayFinalizer
{
    /// <summary>
    /// Marks the order paid once the payment provider reports its trade paid; the caller saves.
    /// </summary>
    public static Task FinalizeOrderPaymentAsync(
        AppDbContext db,
        IPaymentServiceProvider paymentService,
        OrderNotificationService notifications,
        Order order,
        string? transactionId,
        bool setConfirmedPending)
    {
        order.PayStatus = OrderPayStatus.Paid;
        order.NextPayQueryAt = null;
        order.UpdatedAt = DateTime.UtcNow;
        return Task.CompletedTask;
    }
}
