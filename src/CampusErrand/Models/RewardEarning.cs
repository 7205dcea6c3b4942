namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

/// <summary>
/// A reward credited to a shop's or runner's account for an order.
/// </summary>
public class RewardEarning
{
    [Key]
    public int Id { get; set; }

    public RewardAccountType AccountType { get; set; }

    public int AccountId { get; set; }

    public int OrderId { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal Amount { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
