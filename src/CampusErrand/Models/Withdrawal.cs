namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

/// <summary>
/// A user's payout request. Status follows the same WithdrawalStatus values as reward settlements.
/// </summary>
public class Withdrawal
{
    [Key]
    public int Id { get; set; }

    public int UserId { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal Amount { get; set; }

    public PaymentMethod PaymentMethod { get; set; }

    /// <summary>
    /// Never null, at most 512 characters.
    /// </summary>
    [MaxLength(512)]
    public string QrCodeImage { get; set; } = string.Empty;

    public WithdrawalStatus Status { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
