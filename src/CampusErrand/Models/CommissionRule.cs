namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

/// <summary>
/// One tier of the platform fee: commissions from MinAmount up to MaxAmount (open when null)
/// pay Rate, read as RateType says.
/// </summary>
public class CommissionRule
{
    [Key]
    public int Id { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal MinAmount { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal? MaxAmount { get; set; }

    [MaxLength(16)]
    public string RateType { get; set; } = string.Empty;

    [Column(TypeName = "decimal(10,4)")]
    public decimal Rate { get; set; }
}
