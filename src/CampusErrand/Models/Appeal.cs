/*
 * An appeal about an order, with an optional filer, type, reason, evidence and video URL text,
 * status, result text and optional platform compensation.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public class Appeal
{
    [Key]
    public int Id { get; set; }

    public int OrderId { get; set; }

    public int? UserId { get; set; }

    [MaxLength(32)]
    public string? AppealType { get; set; }

    [MaxLength(1024)]
    public string? Reason { get; set; }

    [MaxLength(2048)]
    public string? EvidenceUrls { get; set; }

    [MaxLength(2048)]
    public string? VideoUrls { get; set; }

    public AppealStatus Status { get; set; }

    [MaxLength(1024)]
    public string Result { get; set; } = string.Empty;

    /// <summary>
    /// decimal(10,2) holds up to 8 digits before the point and 2 after, e.g. 12345678.90.
    /// </summary>
    [Column(TypeName = "decimal(10,2)")]
    public decimal? PlatformCompensation { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
