/*
 * A refund event as returned to callers: its order, amount, optional reason and sender, and
 * creation time.
 */
namespace CampusErrand.App.RefundEvents;

public class RefundEventSummary
{
    public int Id { get; set; }
    public int OrderId { get; set; }
    public decimal Amount { get; set; }
    public string? Reason { get; set; }
    public string? Sender { get; set; }
    public DateTime CreatedAt { get; set; }
}
