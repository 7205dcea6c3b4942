/*
 * Serves the admin API: paged lists of users, orders, appeals, runner certifications and financial
 * checkpoints, dashboard counters and finance totals, the stored registration mode, and approval
 * or rejection of runner certifications. The class-level policy gates every action, and the two
 * review actions also need GetOnlineCustomerServiceAsync to return no error before they touch
 * data. Each list builds one IQueryable, narrows it with the optional filters, counts that
 * filtered set, then sorts newest first and skips (page - 1) * pageSize rows. TotalCount therefore
 * reflects the filters but not the paging. Read actions never save; the settings and review
 * actions change tracked entities and commit them with a single SaveChangesAsync.
 */
using CampusErrand.Data;
using CampusErrand.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CampusErrand.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize(Policy = PermissionCodes.AdminAny)]
public partial class AdminController(AppDbContext db) : ControllerBase
{
    /// <summary>
    /// Turns any input into one of the two accepted modes, with VerifyAll as the fallback for both
    /// blank and unrecognised values. For example, null gives VerifyAll, and a value such as
    /// "closed" also gives VerifyAll because it is neither Open nor VerifyAll after trimming and
    /// lower-casing.
    /// </summary>
    private static string NormalizeRegistrationMode(string? mode)
    {
        // Null, empty and whitespace-only input take the default branch, so Trim is never called
        // on null.
        var normalized = string.IsNullOrWhiteSpace(mode)
            ? RegistrationModes.VerifyAll
            : mode.Trim().ToLowerInvariant();

        // An unknown value is mapped to the default here rather than rejected;
        // UpdateRegistrationSettings detects that case by comparing its input with this result.
        return normalized is RegistrationModes.Open or RegistrationModes.VerifyAll
            ? normalized
            : RegistrationModes.VerifyAll;
    }

    // 查询所有用户或筛选用户
    [HttpGet("users")]
    public async Task<IActionResult> GetUsers(
        [FromQuery] int? page = 1,
        [FromQuery] int? pageSize = 50,
        [FromQuery] string? searchKeyword = null,
        [FromQuery] string? roleType = null,
        [FromQuery] bool? isBanned = null)
    {
        // Starts from every user row. Each filter below narrows the same query, and an empty or
        // unparseable filter is skipped rather than reported as an error.
        var query = db.Users.AsQueryable();

        // 按搜索关键词筛选
        if (!string.IsNullOrEmpty(searchKeyword))
        {
            // The keyword is a substring match on nickname, phone or login account. A null login
            // account is compared as an empty string, so that row can still match on the other two
            // fields. Any % or _ inside the keyword reaches LIKE unchanged and acts as a wildcard.
            query = query.Where(u =>
                EF.Functions.Like(u.Nickname, $"%{searchKeyword}%") ||
                EF.Functions.Like(u.Phone, $"%{searchKeyword}%") ||
                EF.Functions.Like(u.LoginAccount ?? "", $"%{searchKeyword}%"));
        }

        // 按角色筛选
        if (!string.IsNullOrEmpty(roleType) && Enum.TryParse<UserRole>(roleType, true, out var roleValue))
        {
            // Enum.TryParse ignores case and also accepts numeric strings. A roleType that fails
            // to parse leaves the role unfiltered instead of returning no rows.
            query = query.Where(u => u.Role == roleValue);
        }

        // 按封禁状态筛选
        if (isBanned != null)
        {
            // Only applied when the parameter is sent, so leaving it out returns banned and active
            // users together.
            query = query.Where(u => u.IsBanned == isBanned);
        }

        // Counted before ordering and paging, so TotalCount is the size of the whole filtered set.
        var totalCount = await query.CountAsync();
        // A missing page or pageSize falls back to 1 and 50. For example, page=3 with pageSize=20
        // skips 40 rows and takes 20. HasRunnerCertification is a per-row subquery that is true
        // when any approved certification row exists for that user.
        var items = await query
            .OrderByDescending(u => u.CreatedAt)
            .Skip((page.GetValueOrDefault(1) - 1) * pageSize.GetValueOrDefault(50))
            .Take(pageSize.GetValueOrDefault(50))
            .Select(u => new
            {
                u.Id,
                u.Nickname,
                Phone = u.Phone,
                u.LoginAccount,
                u.SchoolCode,
                u.IsBanned,
                RoleType = (int)u.Role,
                u.RunnerScore,
                HasRunnerCertification = db.RunnerCertifications.Any(c => c.UserId == u.Id && c.Status == RunnerCertificationStatus.Approved),
                u.CreatedAt
            })
            .ToListAsync();

        // Page and PageSize echo the same defaults used for Skip and Take, so the client sees the
        // values that were actually applied.
        return Ok(new { Items = items, TotalCount = totalCount, Page = page ?? 1, PageSize = pageSize ?? 50 });
    }

    // 查询所有任务
    [HttpGet("orders")]
    public async Task<IActionResult> GetOrders(
        [FromQuery] int? page = 1,
        [FromQuery] int? pageSize = 50,
        [FromQuery] string? status = null,
        [FromQuery] string? orderType = null)
    {
        // Follows the same filter, count and page pattern as GetUsers.
        var query = db.Orders.AsQueryable();

        // Status and orderType accept enum names in any case, or numbers. A value that fails to
        // parse is ignored silently.
        if (!string.IsNullOrEmpty(status) && Enum.TryParse<OrderStatus>(status, true, out var orderStatus))
        {
            query = query.Where(o => o.Status == orderStatus);
        }

        if (!string.IsNullOrEmpty(orderType) && Enum.TryParse<OrderType>(orderType, true, out var orderTypeEnum))
        {
            query = query.Where(o => o.OrderType == orderTypeEnum);
        }

        var totalCount = await query.CountAsync();
        // Enum fields are sent as their names via ToString, whereas GetUsers returns the role as
        // an int.
        var items = await query
            .OrderByDescending(o => o.CreatedAt)
            .Skip((page.GetValueOrDefault(1) - 1) * pageSize.GetValueOrDefault(50))
            .Take(pageSize.GetValueOrDefault(50))
            .Select(o => new
            {
                o.Id,
                o.OrderNo,
                o.OwnerId,
                o.RunnerId,
                OrderType = o.OrderType.ToString(),
                Status = o.Status.ToString(),
                o.ItemName,
                o.DeliveryLocation,
                o.Commission,
                o.GoodsAmount,
                o.TotalAmount,
                o.CreatedAt,
                o.AcceptedAt,
                o.CompletedAt
            })
            .ToListAsync();

        return Ok(new { Items = items, TotalCount = totalCount, Page = page ?? 1, PageSize = pageSize ?? 50 });
    }

    // 查询所有申诉
    [HttpGet("appeals")]
    public async Task<IActionResult> GetAppeals(
        [FromQuery] int? page = 1,
        [FromQuery] int? pageSize = 50,
        [FromQuery] int? status = null)
    {
        // Same paging defaults as the other lists: page 1 and 50 rows.
        var query = db.Appeals.AsQueryable();

        if (status != null)
        {
            // Status is an integer compared with the enum's underlying value, so a number outside
            // the enum simply matches no rows.
            query = query.Where(a => (int)a.Status == status);
        }

        var totalCount = await query.CountAsync();
        // Sorted newest first before paging, so page 1 always holds the most recently created
        // appeals.
        var items = await query
            .OrderByDescending(a => a.CreatedAt)
            .Skip((page.GetValueOrDefault(1) - 1) * pageSize.GetValueOrDefault(50))
            .Take(pageSize.GetValueOrDefault(50))
            .Select(a => new
            {
                a.Id,
                a.OrderId,
                a.UserId,
                a.AppealType,
                a.Reason,
                a.EvidenceUrls,
                a.VideoUrls,
                Status = a.Status.ToString(),
                a.Result,
                a.PlatformCompensation,
                a.CreatedAt
            })
            .ToListAsync();

        return Ok(new { Items = items, TotalCount = totalCount, Page = page ?? 1, PageSize = pageSize ?? 50 });
    }

    /// <summary>
    /// Dashboard counters, each run as its own COUNT query and awaited one after another.
    /// </summary>
    [HttpGet("summary")]
    public async Task<IActionResult> GetSummary()
    {
        // pendingAppeals counts approved appeals that have no wallet transaction of type
        // appeal_manual_compensation whose BusinessId points at them. openComplaints leaves out
        // rows whose status is null as well as resolved ones.
        var data = new
        {
            userCount = await db.Users.CountAsync(),
            orderCount = await db.Orders.CountAsync(),
            pendingOrders = await db.Orders.CountAsync(x => x.Status == OrderStatus.Pending),
            acceptedOrders = await db.Orders.CountAsync(x => x.Status == OrderStatus.Accepted),
            pickupConfirmedOrders = await db.Orders.CountAsync(x => x.Status == OrderStatus.PickupConfirmed),
            pendingAppeals = await db.Appeals.CountAsync(x => x.Status == AppealStatus.Approved && !db.WalletTransactions.Any(t => t.BusinessType == "appeal_manual_compensation" && t.BusinessId == x.Id)),
            openComplaints = await db.Complaints.CountAsync(x => x.Status != null && x.Status != ComplaintStatus.Resolved),
            revenueRules = await db.RevenueSplitRules.CountAsync(),
            adminRoles = await db.AdminRoles.CountAsync()
        };

        return Ok(data);
    }

    /// <summary>
    /// Finance totals for today and for the current calendar month.
    /// </summary>
    [HttpGet("finance-summary")]
    public async Task<IActionResult> GetFinanceSummary()
    {
        // Both window starts come from local midnight via DateTime.Today. On the 17th, for
        // example, the windows begin at midnight on the 17th and at midnight on the 1st.
        var today = DateTime.Today;
        var month = new DateTime(today.Year, today.Month, 1);

        // Each sum casts to decimal? so an empty set gives null instead of throwing, and ?? 0
        // turns that null into zero. Revenue counts Confirmed orders by their CreatedAt, not by
        // when they were confirmed.
        var data = new
        {
            todayConfirmedRevenue = await db.Orders
                .Where(x => x.Status == OrderStatus.Confirmed && x.CreatedAt >= today)
                .SumAsync(x => (decimal?)x.TotalAmount) ?? 0,
            monthConfirmedRevenue = await db.Orders
                .Where(x => x.Status == OrderStatus.Confirmed && x.CreatedAt >= month)
                .SumAsync(x => (decimal?)x.TotalAmount) ?? 0,
            todayProfit = await db.RevenueSplitLogs
                .Where(x => x.CreatedAt >= today)
                .SumAsync(x => (decimal?)x.PlatformProfit) ?? 0,
            todayActivityExpense = await db.RevenueSplitLogs
                .Where(x => x.CreatedAt >= today)
                .SumAsync(x => (decimal?)x.ActivitySubsidy) ?? 0,
            todayReferrerPayout = await db.ReferralCommissions
                .Where(x => x.CreatedAt >= today)
                .SumAsync(x => (decimal?)x.CommissionAmount) ?? 0,
            pendingRefunds = await db.Orders.CountAsync(x =>
                x.PayStatus == OrderPayStatus.RefundPending ||
                x.PayStatus == OrderPayStatus.RefundFailed),
            pendingAppealCompensations = await db.Appeals.CountAsync(x =>
                x.Status == AppealStatus.Approved &&
                !db.WalletTransactions.Any(t => t.BusinessType == "appeal_manual_compensation" && t.BusinessId == x.Id)),
            openComplaints = await db.Complaints.CountAsync(x => x.Status != null && x.Status != ComplaintStatus.Resolved)
        };

        return Ok(data);
    }

    /// <summary>
    /// Pages checkpoint rows with a default page size of 20, newest first. It returns the full
    /// entities, and its response has no Page or PageSize echo.
    /// </summary>
    [HttpGet("financial-checkpoints")]
    public async Task<IActionResult> GetFinancialCheckpoints(
        [FromQuery] int? page = 1,
        [FromQuery] int? pageSize = 20,
        [FromQuery] string? checkpointType = null)
    {
        var query = db.FinancialCheckpoints.AsQueryable();
        // The type filter is an exact match, and a whitespace-only type counts as no filter.
        if (!string.IsNullOrWhiteSpace(checkpointType))
            query = query.Where(x => x.CheckpointType == checkpointType);

        var totalCount = await query.CountAsync();
        var items = await query
            .OrderByDescending(x => x.CreatedAt)
            .Skip((page.GetValueOrDefault(1) - 1) * pageSize.GetValueOrDefault(20))
            .Take(pageSize.GetValueOrDefault(20))
            .ToListAsync();

        return Ok(new { Items = items, TotalCount = totalCount });
    }

    [HttpGet("registration-settings")]
    public async Task<IActionResult> GetRegistrationSettings()
    {
        // Only the first settings row is read. With an empty table the response still reports the
        // default mode, and updatedAt is null.
        var setting = await db.AppRegistrationSettings.FirstOrDefaultAsync();
        return Ok(new
        {
            registrationMode = NormalizeRegistrationMode(setting?.RegistrationMode),
            updatedAt = setting?.UpdatedAt
        });
    }

    [HttpPost("registration-settings")]
    public async Task<IActionResult> UpdateRegistrationSettings([FromBody] UpdateRegistrationSettingsRequest request)
    {
        // Validation reuses normalisation: if normalising changed the value, ignoring case and
        // outer spaces, the input was not an accepted mode. Null or blank input is rejected too,
        // because the default VerifyAll no longer equals it.
        var mode = NormalizeRegistrationMode(request.RegistrationMode);
        if (!string.Equals(mode, request.RegistrationMode?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest(new { message = "registrationMode必须是open或verify_all" });
        }

        // The table is treated as a single-row store: the first row is updated, and a row is
        // created only when the table is empty.
        var setting = await db.AppRegistrationSettings.FirstOrDefaultAsync();
        if (setting == null)
        {
            setting = new AppRegistrationSetting();
            // The new row is added first and filled in below, so insert and update share one code
            // path and one save.
            db.AppRegistrationSettings.Add(setting);
        }

        // The normalised value is stored, so saved casing and spacing are always in the canonical
        // form.
        setting.RegistrationMode = mode;
        setting.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();

        return Ok(new { message = "注册模式已更新", registrationMode = setting.RegistrationMode, updatedAt = setting.UpdatedAt });
    }

    [HttpGet("runner-certifications")]
    public async Task<IActionResult> GetRunnerCertifications(
        [FromQuery] int? page = 1,
        [FromQuery] int? pageSize = 50,
        [FromQuery] int? status = null)
    {
        // Filters certifications by the integer value of their status; leaving status out lists
        // every status.
        var query = db.RunnerCertifications.AsQueryable();

        if (status != null)
        {
            query = query.Where(c => (int)c.Status == status);
        }

        var totalCount = await query.CountAsync();
        // Paging runs on certifications before the inner join with users. A certification whose
        // user row is gone is dropped after paging, so that page can hold fewer than pageSize
        // items while TotalCount still counts the row. UserName comes from the certification's
        // RealName, and VerifiedAt is ReviewedAt.
        var items = await query
            .OrderByDescending(c => c.CreatedAt)
            .Skip((page.GetValueOrDefault(1) - 1) * pageSize.GetValueOrDefault(50))
            .Take(pageSize.GetValueOrDefault(50))
            .Join(db.Users,
                c => c.UserId,
                u => u.Id,
                (c, u) => new { Cert = c, User = u })
            .Select(x => new
            {
                x.Cert.UserId,
                UserName = x.Cert.RealName,
                x.User.Phone,
                x.Cert.StudentId,
                x.Cert.School,
                x.Cert.Major,
                x.Cert.GradeLevel,
                x.User.IsBanned,
                x.Cert.Status,
                x.Cert.StatusText,
                x.Cert.HealthCommitment,
                x.Cert.SafetyCommitment,
                x.Cert.CreatedAt,
                VerifiedAt = x.Cert.ReviewedAt,
                x.Cert.VerifiedBy,
                x.Cert.RejectReason
            })
            .ToListAsync();

        return Ok(new { Items = items, TotalCount = totalCount, Page = page ?? 1, PageSize = pageSize ?? 50 });
    }

    [HttpPost("runner-certifications/{userId}/approve")]
    public async Task<IActionResult> ApproveRunnerCertification(int userId, [FromBody] ReviewRunnerCertificationRequest request)
    {
        // The reviewer must pass GetOnlineCustomerServiceAsync, and the id it returns is saved as
        // VerifiedBy.
        var (adminId, staffError) = await GetOnlineCustomerServiceAsync();
        if (staffError != null) return staffError;

        // Only the newest certification row for the user is reviewed; older rows keep their
        // status.
        var cert = await db.RunnerCertifications
            .Where(c => c.UserId == userId)
            .OrderByDescending(c => c.CreatedAt)
            .FirstOrDefaultAsync();
        if (cert == null)
        {
            return NotFound(new { message = "跑腿认证申请不存在" });
        }

        cert.Status = RunnerCertificationStatus.Approved;
        // RejectReason is cleared so that an application rejected earlier carries no old reason
        // once approved.
        cert.RejectReason = null;
        cert.VerifiedBy = adminId;
        cert.ReviewedAt = DateTime.UtcNow;

        var user = await db.Users.FirstOrDefaultAsync(x => x.Id == userId);
        // If the user row is missing, the role promotion is skipped, but the certification is
        // still approved.
        if (user != null)
        {
            user.Role = UserRole.Runner;
            user.RunnerCertifyStatus = RunnerCertificationStatus.Approved;
        }

        // The certification change and the user change commit together in this one save.
        await db.SaveChangesAsync();

        return Ok(new
        {
            message = "跑腿认证已通过",
            userId = cert.UserId,
            status = cert.Status,
            verifiedAt = cert.ReviewedAt,
            verifiedBy = adminId
        });
    }

    [HttpPost("runner-certifications/{userId}/reject")]
    public async Task<IActionResult> RejectRunnerCertification(int userId, [FromBody] ReviewRunnerCertificationRequest request)
    {
        var (adminId, staffError) = await GetOnlineCustomerServiceAsync();
        if (staffError != null) return staffError;

        var cert = await db.RunnerCertifications
            .Where(c => c.UserId == userId)
            .OrderByDescending(c => c.CreatedAt)
            .FirstOrDefaultAsync();
        if (cert == null)
        {
            return NotFound(new { message = "跑腿认证申请不存在" });
        }

        // Rejection changes RunnerCertifyStatus but leaves Role untouched, so a user who already
        // holds the Runner role keeps it.
        cert.Status = RunnerCertificationStatus.Rejected;
        // The reason is stored exactly as sent and may be null.
        cert.RejectReason = request.Reason;
        cert.VerifiedBy = adminId;
        cert.ReviewedAt = DateTime.UtcNow;

        var user = await db.Users.FirstOrDefaultAsync(x => x.Id == userId);
        if (user != null)
        {
            user.RunnerCertifyStatus = RunnerCertificationStatus.Rejected;
        }

        await db.SaveChangesAsync();

        return Ok(new
        {
            message = "跑腿认证已驳回",
            userId = cert.UserId,
            status = cert.Status,
            verifiedBy = adminId
        });
    }
}
