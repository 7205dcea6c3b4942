/*
 * A named revenue split rule holding the platform's rate.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public class RevenueSplitRule
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Rule name, at most 64 characters. The rate column keeps four decimal places, so a value such
    /// as 0.1250 is stored exactly.
    /// </summary>
    [MaxLength(64)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The platform's share, as a fraction (0.1 = 10%).
    /// </summary>
    [Column(TypeName = "decimal(10,4)")]
    public decimal PlatformRate { get; set; }
}
