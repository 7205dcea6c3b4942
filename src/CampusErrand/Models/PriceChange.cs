/*
 * A proposed change to an order's commission or goods amount, with the old and new prices, who
 * proposed it and its status.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public class PriceChange
{
    [Key]
    public int Id { get; set; }

    public int OrderId { get; set; }

    public int InitiatorId { get; set; }

    /// <summary>
    /// Tells which of the order's prices OriginalPrice and NewPrice refer to.
    /// </summary>
    public PriceChangeType ChangeType { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal OriginalPrice { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal NewPrice { get; set; }

    /// <summary>
    /// Defaults to Pending, the enum's 0 member.
    /// </summary>
    public PriceChangeStatus Status { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;


    [ForeignKey("OrderId")]
    public Order Order { get; set; } = null!;
}
