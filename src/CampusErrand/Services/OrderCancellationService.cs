namespace CampusErrand.Services;

using CampusErrand.Data;
using CampusErrand.Models;

public static class OrderCancellationService
{
    /// <summary>
    /// Records a problem reported on an order in progress: the order is flagged as an exception and a
    /// pending ticket (a Complaint) is opened for customer service.
    /// </summary>
    public static async Task<OrderIssueReport> ReportOrderIssueAsync(
        AppDbContext db,
        OrderNotificationService notifications,
        Order order,
        int reporterId,
        string? issueType,
        string? reason,
        string? evidence,
        decimal? expectedAmount)
    {
        var now = DateTime.UtcNow;
        var ticket = new Complaint
        {
            OrderId = order.Id,
            FromUserId = reporterId,
            ToUserId = order.OwnerId == reporterId ? order.RunnerId : order.OwnerId,
            ComplaintType = issueType ?? string.Empty,
            Evidence = evidence,
            Status = ComplaintStatus.Pending,
            CreatedAt = now
        };
        db.Complaints.Add(ticket);

        order.IsException = true;
        order.ExceptionReason = reason;
        order.ExceptionAt = now;
        order.ExceptionReportedBy = reporterId;
        order.UpdatedAt = now;
        await db.SaveChangesAsync();

        return new OrderIssueReport(ticket.Id, ticket.Status, expectedAmount);
    }
}

public record OrderIssueReport(int Id, string Status, decimal? ExpectedAmount);
