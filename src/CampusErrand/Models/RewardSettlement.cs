namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

/// <summary>
/// A withdrawal of rewards from a shop's or runner's account. It waits for payout as Pending.
/// </summary>
public class RewardSettlement
{
    [Key]
    public int Id { get; set; }

    public RewardAccountType AccountType { get; set; }

    public int AccountId { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal WithdrawnAmount { get; set; }

    public WithdrawalStatus PaymentStatus { get; set; } = WithdrawalStatus.Pending;

    [MaxLength(256)]
    public string? Remark { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
