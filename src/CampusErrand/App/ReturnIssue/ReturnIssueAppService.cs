namespace CampusErrand.App.ReturnIssue;

using CampusErrand.App.RefundEvents;
using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Models.Extensions;

public class ReturnOrderIssueRequest
{
    public string? Reason { get; set; }

    /// <summary>
    /// Amount asked back; the order's total when not given.
    /// </summary>
    public decimal? Amount { get; set; }
}

public static class ReturnIssueAppService
{
    /// <summary>
    /// Records the return issue as a refund event of the order; null when the order does not exist.
    /// </summary>
    public static async Task<RefundEventSummary?> ExecuteAsync(int orderId, ReturnOrderIssueRequest request, string sender, AppDbContext db)
    {
        var order = await db.Orders.FindAsync(orderId);
        if (order == null) return null;

        var refundEvent = new RefundEvent
        {
            OrderId = orderId,
            Amount = request.Amount ?? order.TotalAmount,
            Reason = request.Reason,
            Sender = sender
        };
        db.RefundEvents.Add(refundEvent);
        await db.SaveChangesAsync();
        return refundEvent.ToSummary();
    }
}
