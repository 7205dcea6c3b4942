namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

/// <summary>
/// One movement in a wallet account. BusinessType and BusinessId point at the record that caused
/// it.
/// </summary>
public class WalletTransaction
{
    [Key]
    public int Id { get; set; }

    public WalletAccountType AccountType { get; set; }

    public WalletTransactionDirection Direction { get; set; }

    /// <summary>
    /// Stored with two decimal places and at most eight digits before the point.
    /// </summary>
    [Column(TypeName = "decimal(10,2)")]
    public decimal Amount { get; set; }

    [MaxLength(64)]
    public string BusinessType { get; set; } = string.Empty;

    /// <summary>
    /// Id of the record BusinessType names (e.g. an Appeal).
    /// </summary>
    public int? BusinessId { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
