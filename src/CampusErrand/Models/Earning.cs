/*
 * Database entity for a user's earning on one order: commission, platform fee and net amount, with
 * a status and the times it is frozen and available.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public class Earning
{
    [Key]
    public int Id { get; set; }

    public int UserId { get; set; }

    public int OrderId { get; set; }

    /// <summary>
    /// Nullable, unlike the fee columns, so an earning can be recorded with no goods amount.
    /// </summary>
    [Column(TypeName = "decimal(10,2)")]
    public decimal? GoodsAmount { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal Commission { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal PlatformFee { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal NetEarning { get; set; }

    /// <summary>
    /// Defaults to Frozen, the enum's 0 member, when not set.
    /// </summary>
    public EarningStatus Status { get; set; }

    public DateTime? FrozenUntil { get; set; }

    public DateTime? AvailableAt { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;


    [ForeignKey("OrderId")]
    public Order? Order { get; set; }
}
