/*
 * A logged revenue split: the platform's profit and the activity subsidy, with its creation time.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public class RevenueSplitLog
{
    [Key]
    public int Id { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal PlatformProfit { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal ActivitySubsidy { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
