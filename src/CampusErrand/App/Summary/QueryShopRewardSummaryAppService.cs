namespace CampusErrand.App.Summary;

using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Models.Dtos;
using CampusErrand.Service.Delivery;

public static class QueryShopRewardSummaryAppService
{
    /// <summary>
    /// What the shop was credited, what it withdrew and what it can still claim.
    /// </summary>
    public static Task<RewardBalanceResponse> ExecuteAsync(int shopId, AppDbContext db) =>
        new RewardEarningsSupport(db).GetBalanceAsync(RewardAccountType.Shop, shopId);
}
