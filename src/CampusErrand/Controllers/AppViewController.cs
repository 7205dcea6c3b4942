/*
 * Serves app-facing views: the announcement feed for the signed-in user with per-user read, audit
 * and popup timings, admin announcement create, update and publish, admin self and preference
 * views, runner recommendations and a finance dashboard. Engagement with an announcement is kept
 * as rows, not flags. Read and audit add SystemLog rows whose Detail embeds the announcement id,
 * and remind adds a CheckinIncentive row. The feed then derives wasRead, wasAudited and the
 * seconds-since values from those rows. Most actions first resolve the caller through
 * GetCurrentUserIdAsync or GetOnlineCustomerServiceAsync and return that helper's error result
 * unchanged when it has one.
 */
using System.Security.Claims;
using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CampusErrand.Controllers;

[ApiController]
[Route("api/app")]
[Authorize]
public partial class AppViewController(AppDbContext db, IPushNotificationService pushNotificationService, ILogger<OrderNotificationService> notificationLogger) : ControllerBase
{
    /// <summary>
    /// Pay state takes precedence: every listed pay status decides the label before the order
    /// status is looked at. For example, orderStatus 5 with FullyRefunded gives "refund", while
    /// orderStatus 5 with any pay status not listed gives "completed". Order codes with no mapping,
    /// such as 8, give null.
    /// </summary>
    private static string? GetOrderDisplayStatus(int orderStatus, int? payStatus)
    {
        return payStatus switch
        {
            OrderPayStatus.NoYe => "refund",
            OrderPayStatus.PayPending => "payPending",
            OrderPayStatus.PayFailed => "payFailed",
            OrderPayStatus.RefundPending => "refund",
            OrderPayStatus.RefundFailed => "refund",
            OrderPayStatus.PartialRefunded => "refund",
            OrderPayStatus.FullyRefunded => "refund",
            _ => orderStatus switch
            {
                0 => "pending",
                1 => "accepted",
                2 => "pickupConfirmed",
                3 => "inProgress",
                4 => "delivered",
                5 => "completed",
                6 => "cancelled",
                7 => "refunded",
                10 => "pendingTimeout",
                11 => "confirmTimeout",
                15 => "abandoned",
                _ => null
            }
        };
    }

    [HttpGet("announcements")]
    public async Task<IActionResult> GetAnnouncements()
    {
        var (userId, error) = await GetCurrentUserIdAsync();
        if (error != null) return error;
        // user may be null when the id has no row; the scope filters below then hide items scoped
        // to login or staff.
        var user = await db.Users.FirstOrDefaultAsync(x => x.Id == userId);

        // Only published items are shown. Scope "login" needs an existing user, scope "staff"
        // needs the Staff role, and any other scope is visible to everyone. Pinned items come
        // first, then the newest publish time, then the highest id as a stable tiebreak.
        var items = await db.AppAnnouncements
            .Where(x => x.Status == AnnouncementStatus.Published)
            .Where(x => x.TargetScope != "login" || user != null)
            .Where(x => x.TargetScope != "staff" || (user != null && user.Role == UserRole.Staff))
            .OrderByDescending(x => x.IsPinned)
            .ThenByDescending(x => x.PublishAt)
            .ThenByDescending(x => x.Id)
            .ToListAsync();

        // This projection runs in memory over the loaded list and is lazy, so its nested database
        // queries run when the result is serialised: five extra queries per announcement. Log
        // matching accepts both Detail forms, the one written by the read and audit actions below
        // and the annId= form.
        var data = items.Select(a => new
        {
            a.Id,
            a.Title,
            a.Content,
            a.TargetScope,
            a.Channel,
            a.IsPinned,
            a.IsMarquee,
            a.StartAt,
            a.EndAt,
            a.EngagementType,
            a.EngagementRuleSummary,
            secondsSinceViewed = db.SystemLogs
                .Where(l => l.UserId == userId)
                .Where(l => l.EventType == "announcement_view" || l.EventType == "engagement_view")
                .Where(l => l.Detail == $"公告ID：{a.Id}" || l.Detail == $"annId={a.Id}")
                .OrderByDescending(l => l.CreatedAt)
                .Select(l => (int?)EF.Functions.DateDiffSecond(l.CreatedAt, DateTime.UtcNow))
                .FirstOrDefault(),
            secondsSinceAudited = db.SystemLogs
                .Where(l => l.UserId == userId)
                .Where(l => l.EventType == "announcement_audit" || l.EventType == "engagement_audit")
                .Where(l => l.Detail == $"公告ID：{a.Id}" || l.Detail == $"annId={a.Id}")
                .OrderByDescending(l => l.CreatedAt)
                .Select(l => (int?)EF.Functions.DateDiffSecond(l.CreatedAt, DateTime.UtcNow))
                .FirstOrDefault(),
            secondsSinceReminded = db.CheckinIncentives
                .Where(i => i.UserId == userId)
                .Where(i => i.IncentiveType == "announcement_popup" || i.IncentiveType == "engagement_popup")
                .Where(i => i.AnnouncementId == a.Id)
                .OrderByDescending(i => i.CreatedAt)
                .Select(i => (int?)EF.Functions.DateDiffSecond(i.CreatedAt, DateTime.UtcNow))
                .FirstOrDefault(),
            wasRead = db.SystemLogs
                .Where(l => l.UserId == userId)
                .Where(l => l.EventType == "announcement_view" || l.EventType == "engagement_view")
                .Any(l => l.Detail == $"公告ID：{a.Id}" || l.Detail == $"annId={a.Id}"),
            wasAudited = db.SystemLogs
                .Where(l => l.UserId == userId)
                .Where(l => l.EventType == "announcement_audit" || l.EventType == "engagement_audit")
                .Any(l => l.Detail == $"公告ID：{a.Id}" || l.Detail == $"annId={a.Id}")
        });
        return Ok(data);
    }

    [HttpGet("admin/announcements")]
    public async Task<IActionResult> GetAdminAnnouncements(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        [FromQuery] int? status = null,
        [FromQuery] string? searchKeyword = null)
    {
        // Out-of-range paging is clamped rather than rejected: a page below 1 becomes 1, and a
        // pageSize outside 1..100 becomes 20, so pageSize=500 yields 20.
        page = page < 1 ? 1 : page;
        pageSize = pageSize is < 1 or > 100 ? 20 : pageSize;
        var query = db.AppAnnouncements.AsQueryable();
        // Only statuses 0, 1 and 2 filter; any other number is ignored and every status is
        // returned.
        if (status is 0 or 1 or 2)
            query = query.Where(a => a.Status == status.Value);

        if (!string.IsNullOrWhiteSpace(searchKeyword))
        {
            // The keyword is trimmed, then matched as a substring of title or content. Null fields
            // are guarded so those rows simply do not match.
            var keyword = searchKeyword.Trim();
            query = query.Where(a =>
                (a.Title != null && a.Title.Contains(keyword)) ||
                (a.Content != null && a.Content.Contains(keyword)));
        }

        var totalCount = await query.CountAsync();
        var items = await query
            .OrderByDescending(x => x.IsPinned)
            .ThenByDescending(x => x.PublishAt)
            .ThenByDescending(x => x.Id)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(a => new
            {
                a.Id,
                a.Title,
                a.Content,
                a.TargetScope,
                a.Channel,
                a.IsPinned,
                a.IsMarquee,
                a.StartAt,
                a.EndAt,
                a.EngagementType,
                a.EngagementRuleSummary,
                a.Status,
                a.PublishAt
            })
            .ToListAsync();
        return Ok(new { Items = items, TotalCount = totalCount, Page = page, PageSize = pageSize });
    }

    [HttpGet("admin/preferences")]
    public async Task<IActionResult> GetAdminPreferences()
    {
        // autoReply and startupMarquee below are fixed values and are not read from storage; only
        // nickname and signature come from the user row.
        var (adminId, staffError) = await GetOnlineCustomerServiceAsync();
        if (staffError != null) return staffError;
        var admin = await db.Users.FirstOrDefaultAsync(x => x.Id == adminId);

        return Ok(new
        {
            nickname = admin?.Nickname,
            signature = admin?.Signature,
            autoReply = false,
            startupMarquee = true
        });
    }

    [HttpPost("admin/preferences")]
    public async Task<IActionResult> UpdateAdminPreferences([FromBody] AdminPreferencesRequest request)
    {
        var (adminId, staffError) = await GetOnlineCustomerServiceAsync();
        if (staffError != null) return staffError;
        var admin = await db.Users.FirstOrDefaultAsync(x => x.Id == adminId);
        if (admin == null) return NotFound(new { message = "管理员不存在" });
        // Nickname is kept when the request's value is blank, but Signature is always overwritten,
        // so leaving it out clears it. AutoReply and StartupMarquee are echoed back without being
        // stored.
        admin.Nickname = string.IsNullOrWhiteSpace(request.Nickname) ? admin.Nickname : request.Nickname;
        admin.Signature = request.Signature;
        await db.SaveChangesAsync();
        return Ok(new
        {
            message = "本地偏好设置已保存，开机跑马灯和自动回复暂不承诺生效",
            nickname = admin.Nickname,
            signature = admin.Signature,
            autoReply = request.AutoReply,
            startupMarquee = request.StartupMarquee
        });
    }

    [HttpGet("admin/announcements/{annId}")]
    public async Task<IActionResult> GetAdminAnnouncement(int annId)
    {
        // Returns the whole entity. No check beyond the class-level [Authorize] is applied here.
        var item = await db.AppAnnouncements.FirstOrDefaultAsync(a => a.Id == annId);
        if (item == null) return NotFound(new { message = "公告不存在" });
        return Ok(item);
    }

    [HttpPost("admin/announcements")]
    [Authorize(Policy = PermissionCodes.AdminAny)]
    public async Task<IActionResult> CreateAnnouncement([FromBody] AnnouncementRequest request)
    {
        // Title is the only required field. Omitted values default to scope login, channel app,
        // engagement none and status Editing.
        if (string.IsNullOrWhiteSpace(request.Title))
            return BadRequest(new { message = "title不能为空" });
        var item = new AppAnnouncement
        {
            Title = request.Title,
            Content = request.Content,
            TargetScope = request.TargetScope ?? "login",
            Channel = request.Channel ?? "app",
            IsPinned = request.IsPinned ?? false,
            IsMarquee = request.IsMarquee ?? false,
            StartAt = request.StartAt,
            EndAt = request.EndAt,
            EngagementType = string.IsNullOrWhiteSpace(request.EngagementType) ? "none" : request.EngagementType,
            EngagementRuleSummary = request.EngagementRuleSummary ?? "未配置激励规则",
            Status = request.Status ?? AnnouncementStatus.Editing,
            PublishAt = request.Status == AnnouncementStatus.Published ? DateTime.UtcNow : null
        };
        db.AppAnnouncements.Add(item);
        await db.SaveChangesAsync();
        return Ok(new { item.Id, message = "公告已创建", title = item.Title, status = item.Status, targetScope = item.TargetScope, channel = item.Channel });
    }

    [HttpPut("admin/announcements/{annId}")]
    [Authorize(Policy = PermissionCodes.AdminAny)]
    public async Task<IActionResult> UpdateAnnouncement(int annId, [FromBody] AnnouncementRequest request)
    {
        var item = await db.AppAnnouncements.FirstOrDefaultAsync(a => a.Id == annId);
        if (item == null) return NotFound(new { message = "公告不存在" });
        // This is a partial update. Title, TargetScope and Channel change only when the new value
        // is non-blank; Content and the engagement fields change whenever they are non-null, so
        // Content can be set to an empty string but Title cannot. StartAt and EndAt cannot be
        // cleared, because null means "leave unchanged".
        if (!string.IsNullOrWhiteSpace(request.Title))
            item.Title = request.Title;
        if (request.Content != null)
            item.Content = request.Content;
        if (!string.IsNullOrWhiteSpace(request.TargetScope))
            item.TargetScope = request.TargetScope;
        if (!string.IsNullOrWhiteSpace(request.Channel))
            item.Channel = request.Channel;
        if (request.IsPinned.HasValue)
            item.IsPinned = request.IsPinned.Value;
        if (request.IsMarquee.HasValue)
            item.IsMarquee = request.IsMarquee.Value;
        if (request.StartAt.HasValue)
            item.StartAt = request.StartAt;
        if (request.EndAt.HasValue)
            item.EndAt = request.EndAt;
        if (request.EngagementType != null)
            item.EngagementType = request.EngagementType;
        if (request.EngagementRuleSummary != null)
            item.EngagementRuleSummary = request.EngagementRuleSummary;
        if (request.Status.HasValue)
        {
            item.Status = request.Status.Value;
            // Sending Published again refreshes PublishAt every time, which moves the item up in
            // the newest-first ordering. Other statuses leave PublishAt unchanged.
            if (request.Status.Value == AnnouncementStatus.Published)
                item.PublishAt = DateTime.UtcNow;
        }
        // Update marks every column as modified, so the whole row is written back.
        db.AppAnnouncements.Update(item);
        await db.SaveChangesAsync();
        return Ok(new { item.Id, message = "公告已更新", status = item.Status });
    }

    [HttpPost("admin/announcements/{annId}/publish")]
    [Authorize(Policy = PermissionCodes.AdminAny)]
    public async Task<IActionResult> PublishAnnouncement(int annId)
    {
        var item = await db.AppAnnouncements.FirstOrDefaultAsync(a => a.Id == annId);
        if (item == null) return NotFound(new { message = "公告不存在" });
        // Publishing does not depend on the current status: it always sets Published and moves
        // PublishAt to now.
        item.Status = AnnouncementStatus.Published;
        item.PublishAt = DateTime.UtcNow;
        db.AppAnnouncements.Update(item);
        await db.SaveChangesAsync();
        return Ok(new { item.Id, message = "公告已发布" });
    }

    [HttpPost("admin/announcements/{annId}/read")]
    public async Task<IActionResult> MarkAnnouncementRead(int annId)
    {
        var (userId, error) = await GetCurrentUserIdAsync();
        if (error != null) return error;

        if (!await db.AppAnnouncements.AnyAsync(a => a.Id == annId))
            return NotFound(new { message = "公告不存在" });

        // Writes the engagement_view event with the Detail format the feed's wasRead and
        // secondsSinceViewed queries match. Calling it twice adds two rows, which the feed handles
        // because it uses Any and the newest row.
        db.SystemLogs.Add(new Models.SystemLog
        {
            UserId = userId,
            EventType = "engagement_view",
            Detail = $"公告ID：{annId}"
        });
        await db.SaveChangesAsync();
        return Ok(new { message = "公告已确认" });
    }

    [HttpPost("admin/announcements/{annId}/audit")]
    public async Task<IActionResult> AuditAnnouncement(int annId)
    {
        var (userId, error) = await GetCurrentUserIdAsync();
        if (error != null) return error;

        if (!await db.AppAnnouncements.AnyAsync(a => a.Id == annId))
            return NotFound(new { message = "公告不存在" });

        // Same as the read marker but with engagement_audit, which feeds wasAudited and
        // secondsSinceAudited.
        db.SystemLogs.Add(new Models.SystemLog
        {
            UserId = userId,
            EventType = "engagement_audit",
            Detail = $"公告ID：{annId}"
        });
        await db.SaveChangesAsync();
        return Ok(new { message = "留痕已记录" });
    }

    [HttpPost("admin/announcements/{annId}/remind")]
    public async Task<IActionResult> RemindAnnouncement(int annId)
    {
        var (userId, error) = await GetCurrentUserIdAsync();
        if (error != null) return error;

        if (!await db.AppAnnouncements.AnyAsync(a => a.Id == annId))
            return NotFound(new { message = "公告不存在" });

        // A popup record keyed by AnnouncementId; the feed's secondsSinceReminded reads the newest
        // such row.
        db.CheckinIncentives.Add(new Models.CheckinIncentive
        {
            UserId = userId,
            AnnouncementId = annId,
            IncentiveType = "engagement_popup"
        });
        await db.SaveChangesAsync();
        return Ok(new { message = "已闪现", announcementId = annId });
    }

    [HttpGet("admin/user")]
    public async Task<IActionResult> GetAdminSelfView()
    {
        var (adminId, staffError) = await GetOnlineCustomerServiceAsync();
        if (staffError != null) return staffError;

        var admin = await db.Users.FirstOrDefaultAsync(x => x.Id == adminId);
        if (admin == null) return NotFound(new { message = "管理员不存在" });

        var today = DateTime.Today;
        // Complaints assigned to this admin and resolved since local midnight. ResolvedAt is
        // checked for null explicitly before the date comparison.
        var todayProcessed = await db.Complaints.CountAsync(x => x.AssignedTo == adminId && x.ResolvedAt != null && x.ResolvedAt >= today);
        var pending = await db.Complaints.CountAsync(x => x.AssignedTo == adminId && x.Status == ComplaintStatus.Processing);

        return Ok(new
        {
            adminId,
            nickname = admin.Nickname,
            phone = admin.Phone,
            avatarUrl = admin.AvatarUrl,
            signature = admin.Signature,
            isOnline = await db.CustomerServiceStaffs.AnyAsync(x => x.UserId == adminId && x.IsOnline),
            todayProcessed,
            pending
        });
    }

    [HttpGet("admin/recommendations")]
    public async Task<IActionResult> GetRecommendedUsers()
    {
        // Approved runners who are not banned, best score first, then newest account. The join
        // yields one row per approved certification, so a user with several approved rows can
        // appear more than once.
        var query = from user in db.Users
                    join cert in db.RunnerCertifications on user.Id equals cert.UserId
                    where cert.Status == RunnerCertificationStatus.Approved && !user.IsBanned
                    orderby user.RunnerScore descending, user.CreatedAt descending
                    select new
                    {
                        user.Id,
                        user.Nickname,
                        user.RunnerScore
                    };

        var items = await query.Take(20).ToListAsync();
        return Ok(items);
    }

    [HttpPost("admin/recommendations")]
    public async Task<IActionResult> UpdateRecommendedUsers([FromBody] IdsRequest request)
    {
        // Authorization here rests on the stored Role: a missing claim gives 401, and a missing
        // row or a role other than Admin gives 403.
        var currentUserId = this.GetUserId();
        if (currentUserId == null)
            return Unauthorized(new { message = "未授权" });

        var admin = await db.Users.FirstOrDefaultAsync(x => x.Id == currentUserId.Value);
        if (admin == null || admin.Role != UserRole.Admin)
            return StatusCode(403, new { message = "需要管理员权限" });

        // A null Ids list is echoed as an empty array.
        return Ok(new { message = "推荐用户已更新（暂未持久化）", ids = request.Ids ?? [] });
    }

    [HttpGet("admin/finance/summary")]
    [Authorize(Policy = PermissionCodes.AdminAny)]
    public async Task<IActionResult> GetFinanceView()
    {
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        // Withdrawal statuses counted as outstanding; the list becomes an IN clause in the count
        // query below.
        var withdrawPendingStatuses = new List<WalletWithdrawStatus>
        {
            WalletWithdrawStatus.Pending,
            WalletWithdrawStatus.ManualReview,
            WalletWithdrawStatus.Accepted,
            WalletWithdrawStatus.Processing
        };

        // Same revenue rule as the admin finance summary: Confirmed orders by CreatedAt, with an
        // empty sum turned into 0.
        var todayRevenue = await db.Orders
            .Where(x => x.Status == OrderStatus.Confirmed && x.CreatedAt >= today)
            .SumAsync(x => (decimal?)x.TotalAmount) ?? 0;
        var monthRevenue = await db.Orders
            .Where(x => x.Status == OrderStatus.Confirmed && x.CreatedAt >= monthStart)
            .SumAsync(x => (decimal?)x.TotalAmount) ?? 0;

        var data = new
        {
            revenue = new
            {
                today = todayRevenue,
                thisMonth = monthRevenue
            },
            profitSummary = new
            {
                today = await db.WalletTransactions
                    .Where(x => x.AccountType == WalletAccountType.Platform && x.CreatedAt >= today)
                    .SumAsync(x => (decimal?)x.Amount) ?? 0,
                thisMonth = await db.WalletTransactions
                    .Where(x => x.AccountType == WalletAccountType.Platform && x.CreatedAt >= monthStart)
                    .SumAsync(x => (decimal?)x.Amount) ?? 0
            },
            disbursementSummary = new
            {
                today = await db.WalletTransactions
                    .Where(x => x.Direction == WalletTransactionDirection.Credit && x.CreatedAt >= today)
                    .SumAsync(x => (decimal?)x.Amount) ?? 0,
                thisMonth = await db.WalletTransactions
                    .Where(x => x.Direction == WalletTransactionDirection.Credit && x.CreatedAt >= monthStart)
                    .SumAsync(x => (decimal?)x.Amount) ?? 0
            },
            discrepancy = new
            {
                withdrawPending = await db.WalletWithdrawRequests.CountAsync(x => withdrawPendingStatuses.Contains(x.Status)),
                refundPending = await db.Orders.CountAsync(x => x.PayStatus == OrderPayStatus.RefundPending || x.PayStatus == OrderPayStatus.RefundFailed),
                complaintFreeze = await db.Appeals.CountAsync(x => x.Status == AppealStatus.Approved && !db.WalletTransactions.Any(t => t.BusinessType == "appeal_manual_compensation" && t.BusinessId == x.Id)),
                openComplaints = await db.Complaints.CountAsync(x => x.Status != ComplaintStatus.Resolved)
            }
        };

        return Ok(data);
    }
}
