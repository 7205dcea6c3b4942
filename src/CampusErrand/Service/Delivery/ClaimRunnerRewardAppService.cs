namespace CampusErrand.Service.Delivery;

using CampusErrand.Data;
using CampusErrand.Models;

public static class ClaimRunnerRewardAppService
{
    /// <summary>
    /// Withdraws the runner's whole reward balance; throws when there is nothing to claim.
    /// </summary>
    public static async Task<RewardSettlement> ExecuteAsync(int runnerId, AppDbContext db)
    {
        var support = new RewardEarningsSupport(db);
        var balance = await support.GetBalanceAsync(RewardAccountType.Runner, runnerId);
        if (balance.WithdrawableBalance <= 0)
            throw new InvalidOperationException("暂无可领取赏金");

        return await support.WithdrawAsync(RewardAccountType.Runner, runnerId, balance.WithdrawableBalance, remark: $"runner:{runnerId}");
    }
}
