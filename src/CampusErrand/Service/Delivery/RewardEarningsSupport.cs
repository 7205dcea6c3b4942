namespace CampusErrand.Service.Delivery;

using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Models.Dtos;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// The reward ledger of shops and runners: the balance is what was credited less what was withdrawn.
/// </summary>
public class RewardEarningsSupport
{
    private readonly AppDbContext _db;

    public RewardEarningsSupport(AppDbContext db)
    {
        _db = db;
    }

    public async Task<RewardBalanceResponse> GetBalanceAsync(RewardAccountType accountType, int accountId)
    {
        var credited = await _db.RewardEarnings
            .Where(e => e.AccountType == accountType && e.AccountId == accountId)
            .SumAsync(e => e.Amount);
        var withdrawn = await _db.RewardSettlements
            .Where(s => s.AccountType == accountType && s.AccountId == accountId)
            .SumAsync(s => s.WithdrawnAmount);

        return new RewardBalanceResponse
        {
            AccountType = accountType,
            AccountId = accountId,
            TotalCredited = credited,
            TotalWithdrawn = withdrawn,
            WithdrawableBalance = credited - withdrawn
        };
    }

    /// <summary>
    /// Adds a credit for an order; the caller saves it together with the change that earned it.
    /// </summary>
    public void Credit(RewardAccountType accountType, int accountId, int orderId, decimal amount)
    {
        _db.RewardEarnings.Add(new RewardEarning
        {
            AccountType = accountType,
            AccountId = accountId,
            OrderId = orderId,
            Amount = amount
        });
    }

    /// <summary>
    /// Records a settlement row that takes the amount off the balance.
    /// </summary>
    public async Task<RewardSettlement> WithdrawAsync(RewardAccountType accountType, int accountId, decimal amount, string remark)
    {
        var balance = await GetBalanceAsync(accountType, accountId);
        if (amount <= 0 || amount > balance.WithdrawableBalance)
            throw new InvalidOperationException("可领取赏金不足");

        var settlement = new RewardSettlement
        {
            AccountType = accountType,
            AccountId = accountId,
            WithdrawnAmount = amount,
            Remark = remark
        };
        _db.RewardSettlements.Add(settlement);
        await _db.SaveChangesAsync();
        return settlement;
    }
}
