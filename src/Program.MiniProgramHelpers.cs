using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Models.Dtos;
using Microsoft.EntityFrameworkCore;

public partial class Program
{
    private static List<object> ValidateBannerRequest(BannerRequest request) => ValidateRequest(request);

    private static List<object> ValidateShopRequest(ShopRequest request) => ValidateRequest(request);

    private static List<object> ValidateDishRequest(DishRequest request) => ValidateRequest(request);

    /// <summary>
    /// The request's data-annotation rules as { field, message } items, field in camelCase.
    /// </summary>
    private static List<object> ValidateRequest(object request)
    {
        var results = new List<ValidationResult>();
        Validator.TryValidateObject(request, new ValidationContext(request), results, validateAllProperties: true);
        return results
            .Select(r => (object)new { field = JsonNamingPolicy.CamelCase.ConvertName(r.MemberNames.FirstOrDefault() ?? ""), message = r.ErrorMessage })
            .ToList();
    }

    /// <summary>
    /// A shop's packing fee for one order: nothing, the amount once, or the amount per item.
    /// </summary>
    private static decimal CalculatePackingFee(PackingFeeType feeType, decimal amount, int totalQuantity)
    {
        return feeType switch
        {
            PackingFeeType.PerOrder => amount,
            PackingFeeType.PerItem => amount * totalQuantity,
            _ => 0
        };
    }

    /// <summary>
    /// The platform's cut of a commission by the first rule whose MinAmount..MaxAmount holds it; no rule, no fee.
    /// RateType "Fixed": Rate is the fee itself; any other RateType: Rate is a fraction of the commission (0.1 = 10%).
    /// </summary>
    internal static decimal CalculatePlatformFee(decimal commission, List<CommissionRule> rules)
    {
        var rule = rules.FirstOrDefault(r => commission >= r.MinAmount && (r.MaxAmount == null || commission <= r.MaxAmount));
        if (rule == null)
            return 0;

        var fee = string.Equals(rule.RateType, "Fixed", StringComparison.OrdinalIgnoreCase) ? rule.Rate : commission * rule.Rate;
        return Math.Round(fee, 2);
    }

    /// <summary>
    /// Frozen earnings whose FrozenUntil has passed become Available.
    /// </summary>
    private static async Task TryUnfreezeEarnings(AppDbContext db)
    {
        var now = DateTime.UtcNow;
        var due = await db.Earnings
            .Where(e => e.Status == EarningStatus.Frozen && e.FrozenUntil <= now)
            .ToListAsync();
        if (due.Count == 0)
            return;

        foreach (var earning in due)
        {
            earning.Status = EarningStatus.Available;
            earning.AvailableAt = now;
        }
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// System messages the user may see, newest first: broadcasts, runner messages for runners, and
    /// messages whose TargetUserIds (JSON) hold the user.
    /// </summary>
    private static async Task<List<SystemMessage>> GetVisibleSystemMessagesForUser(AppDbContext db, int userId, User? user)
    {
        var messages = await db.SystemMessages
            .OrderByDescending(m => m.CreatedAt)
            .ToListAsync();

        return messages.Where(m => IsSystemMessageVisibleTo(m, userId, user)).ToList();
    }

    private static bool IsSystemMessageVisibleTo(SystemMessage m, int userId, User? user) => m.TargetType switch
    {
        MessageTargetType.All => true,
        MessageTargetType.Runners => user?.Role == UserRole.Runner,
        _ => m.TargetUserIds != null && (JsonSerializer.Deserialize<List<int>>(m.TargetUserIds)?.Contains(userId) ?? false)
    };
}
