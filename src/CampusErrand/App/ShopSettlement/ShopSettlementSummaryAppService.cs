/*
 * Lists a shop's reward settlements newest first and totals their WithdrawnAmount.
 */
namespace CampusErrand.App.ShopSettlement;

using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Models.Dtos;
using Microsoft.EntityFrameworkCore;

public static class ShopSettlementSummaryAppService
{
    /// <summary>
    /// The shop's reward withdrawals, newest first, with their count and total.
    /// </summary>
    public static async Task<ShopSettlementSummaryResponse> ExecuteAsync(AppDbContext db, int shopId)
    {
        // Filtering on account type keeps a runner account with the same number from being
        // counted. An empty list gives a count and total of zero.
        var settlements = await db.RewardSettlements
            .Where(s => s.AccountType == RewardAccountType.Shop && s.AccountId == shopId)
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync();

        return new ShopSettlementSummaryResponse
        {
            ShopId = shopId,
            SettlementCount = settlements.Count,
            TotalWithdrawn = settlements.Sum(s => s.WithdrawnAmount),
            Settlements = settlements
        };
    }
}
