/*
 * A refund reported for an order: the amount, the reason and the sender, with its creation time.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public class RefundEvent
{
    [Key]
    public int Id { get; set; }

    public int OrderId { get; set; }

    /// <summary>
    /// Refunded amount, two decimal places; the refund summary copies it unchanged.
    /// </summary>
    [Column(TypeName = "decimal(10,2)")]
    public decimal Amount { get; set; }

    [MaxLength(256)]
    public string? Reason { get; set; }

    /// <summary>
    /// Who reported it.
    /// </summary>
    [MaxLength(64)]
    public string? Sender { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
