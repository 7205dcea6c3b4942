/*
 * A referral commission amount, kept to two decimal places, with its creation time.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public class ReferralCommission
{
    [Key]
    public int Id { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal CommissionAmount { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
