/*
 * Lets order participants file complaints and report problem orders, lets users read the
 * complaints on their orders or their own complaints, and gives customer-service staff ticket
 * lists and detail. Participant checks compare the caller with the order's OwnerId and RunnerId.
 * Staff actions first require GetOnlineCustomerServiceAsync to return no error. Issue reports are
 * passed to OrderCancellationService.ReportOrderIssueAsync with the shared notification instance,
 * while complaints are written here directly with a generated number and Pending status. Read
 * actions use AsNoTracking and project an explicit set of fields.
 */
using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CampusErrand.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public partial class ComplaintController(AppDbContext db) : ControllerBase
{
    // 提交投诉
    [HttpPost("submit")]
    public async Task<IActionResult> SubmitComplaint([FromBody] SubmitComplaintRequest request)
    {
        var (userId, error) = await GetCurrentUserIdAsync();
        if (error != null) return error;

        var user = await db.Users.FirstOrDefaultAsync(x => x.Id == userId);
        // A banned user is refused with 401, the same as a missing one.
        if (user == null || user.IsBanned) return Unauthorized(new { message = "用户不存在或已被禁用" });

        var order = await db.Orders.FirstOrDefaultAsync(x => x.Id == request.OrderId);
        if (order == null) return NotFound(new { message = "订单不存在" });
        // Only the owner or the assigned runner may complain about an order.
        if (order.OwnerId != userId && order.RunnerId != userId)
        {
            return StatusCode(403, new { message = "只能对自己参与的订单发起投诉" });
        }

        var complaintNo = OrderService.GenerateComplaintNo();
        // ToUserId is the other party: the runner when the owner complains, and the owner when the
        // runner complains. An owner complaining before anyone accepted the order gets a null
        // RunnerId here.
        var complaint = new Complaint
        {
            OrderId = request.OrderId,
            FromUserId = userId,
            ToUserId = order.OwnerId == userId ? order.RunnerId : order.OwnerId,
            ComplaintNo = complaintNo,
            ComplaintType = request.ComplaintType,
            Evidence = request.Evidence,
            Status = ComplaintStatus.Pending,
            CreatedAt = DateTime.UtcNow
        };

        db.Complaints.Add(complaint);
        await db.SaveChangesAsync();

        return Ok(new { message = "投诉提交成功，等待客服处理", complaintId = complaint.Id, complaintNo });
    }

    // 查询订单的投诉
    [HttpGet("order/{orderId}")]
    public async Task<IActionResult> GetComplaintsByOrder(int orderId, [FromQuery] int? userId = null)
    {
        var (currentUserId, error) = await GetCurrentUserIdAsync();
        if (error != null) return error;
        // One query checks both that the order exists and that the caller takes part in it, so a
        // missing order also gets 403 rather than 404.
        if (!await db.Orders.AnyAsync(x => x.Id == orderId && (x.OwnerId == currentUserId || x.RunnerId == currentUserId)))
            return StatusCode(403, new { message = "只能查看自己参与的订单的投诉" });

        // No OrderBy is applied, so rows come back in whatever order the database returns them.
        var complaints = await db.Complaints
            .AsNoTracking()
            .Where(x => x.OrderId == orderId)
            .Select(x => new
            {
                x.Id,
                x.OrderId,
                x.ComplaintType,
                x.Evidence,
                x.Status,
                x.AssignedTo,
                x.AssignedAt,
                x.Resolution,
                x.CompensationAmount,
                x.CreatedAt,
                x.ResolvedAt
            })
            .ToListAsync();

        return Ok(complaints);
    }

    // 查询用户的所有投诉
    [HttpGet("user/{userId}")]
    public async Task<IActionResult> GetComplaintsByUser(int userId, [FromQuery] string? status = null)
    {
        var (currentUserId, error) = await GetCurrentUserIdAsync();
        if (error != null) return error;
        // The path id must equal the caller's id; nobody can list another user's complaints here.
        if (currentUserId != userId) return StatusCode(403, new { message = "只能查看自己的投诉" });

        var query = db.Complaints.AsNoTracking().Where(x => x.FromUserId == userId);
        
        if (!string.IsNullOrEmpty(status))
        {
            // Status is compared as an exact string.
            query = query.Where(x => x.Status == status);
        }

        var complaints = await query.OrderByDescending(x => x.CreatedAt)
            .Select(x => new
            {
                x.Id,
                x.OrderId,
                x.ComplaintType,
                x.Status,
                x.Resolution,
                x.CreatedAt,
                x.ResolvedAt
            })
            .ToListAsync();

        return Ok(complaints);
    }

    // 订单标记为问题（用户/跑腿侧）
    [HttpPost("report-issue")]
    public async Task<IActionResult> ReportOrderIssue([FromBody] ReportOrderIssueRequest request)
    {
        var (authenticatedUserId, error) = await GetCurrentUserIdAsync();
        if (error != null) return error;

        var user = await db.Users.FirstOrDefaultAsync(x => x.Id == authenticatedUserId);
        if (user == null || user.IsBanned) return Unauthorized(new { message = "用户不存在或已被禁用" });

        var order = await db.Orders.FirstOrDefaultAsync(x => x.Id == request.OrderId);
        if (order == null) return NotFound(new { message = "订单不存在" });
        if (order.OwnerId != authenticatedUserId && order.RunnerId != authenticatedUserId)
        {
            return StatusCode(403, new { message = "只能对自己参与的订单发起问题上报" });
        }

        // Issues can be reported only at PickupConfirmed, InProgress or Delivered, so orders that
        // are pending, accepted or finished are refused.
        if (order.Status != OrderStatus.PickupConfirmed && order.Status != OrderStatus.InProgress && order.Status != OrderStatus.Delivered)
        {
            return BadRequest(new { message = "当前订单阶段不支持问题上报" });
        }

        // The service creates the issue record and sends notifications. This action only checks
        // the caller and the order stage first.
        var issue = await OrderCancellationService.ReportOrderIssueAsync(
            db,
            OrderNotificationService.Instance,
            order,
            authenticatedUserId,
            request.IssueType,
            request.Reason,
            request.Evidence,
            request.ExpectedAmount);

        // A null ExpectedAmount is reported as 0.
        return Ok(new
        {
            message = "问题已上报平台处理",
            issueId = issue.Id,
            orderId = order.Id,
            status = issue.Status,
            expectedAmount = issue.ExpectedAmount ?? 0m
        });
    }

    // 管理员查询客服工单（可按状态筛选）
    [HttpGet("admin/tickets")]
    public async Task<IActionResult> GetAdminTickets([FromQuery] string? status = null)
    {
        // Staff only; the staff id is discarded because the list is not limited to tickets
        // assigned to the caller.
        var (_, staffError) = await GetOnlineCustomerServiceAsync();
        if (staffError != null) return staffError;

        var ticketsQuery = db.Complaints.AsNoTracking();
        // A whitespace-only status counts as no filter here, while GetAllComplaints treats it as a
        // literal value.
        if (!string.IsNullOrWhiteSpace(status))
        {
            ticketsQuery = ticketsQuery.Where(x => x.Status == status);
        }

        var tickets = await ticketsQuery
            .OrderByDescending(x => x.CreatedAt)
            .Select(x => new
            {
                x.Id,
                x.OrderId,
                x.FromUserId,
                x.ToUserId,
                x.ComplaintType,
                x.Evidence,
                x.Status,
                x.AssignedTo,
                x.AssignedAt,
                x.Resolution,
                x.CompensationAmount,
                x.CreatedAt,
                x.ResolvedAt
            })
            .ToListAsync();

        return Ok(tickets);
    }

    // 管理员查询所有投诉
    [HttpGet("admin/all")]
    public async Task<IActionResult> GetAllComplaints([FromQuery] string? status = null)
    {
        // Same staff gate as the ticket list, with fewer fields and no evidence or assignment
        // data.
        var (_, staffError) = await GetOnlineCustomerServiceAsync();
        if (staffError != null) return staffError;

        var query = db.Complaints.AsNoTracking();
        
        if (!string.IsNullOrEmpty(status))
        {
            query = query.Where(x => x.Status == status);
        }

        var complaints = await query.OrderByDescending(x => x.CreatedAt)
            .Select(x => new
            {
                x.Id,
                x.OrderId,
                x.FromUserId,
                x.ToUserId,
                x.ComplaintType,
                x.Status,
                x.Resolution,
                x.CreatedAt,
                x.ResolvedAt
            })
            .ToListAsync();

        return Ok(complaints);
    }

    // 管理员查询单个投诉详情
    [HttpGet("admin/tickets/{id}")]
    public async Task<IActionResult> GetAdminTicketDetail(int id)
    {
        var (_, staffError) = await GetOnlineCustomerServiceAsync();
        if (staffError != null) return staffError;

        // The detail view adds AutoClosedAt, which the list views leave out.
        var complaint = await db.Complaints.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        if (complaint == null) return NotFound(new { message = "投诉不存在" });

        return Ok(new
        {
            complaint.Id,
            complaint.OrderId,
            complaint.FromUserId,
            complaint.ToUserId,
            complaint.ComplaintType,
            complaint.Evidence,
            complaint.Status,
            complaint.AssignedTo,
            complaint.AssignedAt,
            complaint.Resolution,
            complaint.CompensationAmount,
            complaint.CreatedAt,
            complaint.ResolvedAt,
            complaint.AutoClosedAt
        });
    }
}
