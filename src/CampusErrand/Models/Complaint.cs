/*
 * A complaint a user files about an order, optionally against another user, carrying assignment, a
 * resolution with optional compensation, and resolved or auto-closed times.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public class Complaint
{
    [Key]
    public int Id { get; set; }

    [MaxLength(32)]
    public string? ComplaintNo { get; set; }

    public int OrderId { get; set; }

    public int FromUserId { get; set; }

    /// <summary>
    /// Nullable, so a complaint need not name another user.
    /// </summary>
    public int? ToUserId { get; set; }

    [MaxLength(32)]
    public string ComplaintType { get; set; } = string.Empty;

    [MaxLength(2048)]
    public string? Evidence { get; set; }

    /// <summary>
    /// One of the ComplaintStatus constants.
    /// </summary>
    [MaxLength(16)]
    public string? Status { get; set; }

    public int? AssignedTo { get; set; }

    public DateTime? AssignedAt { get; set; }

    [MaxLength(1024)]
    public string? Resolution { get; set; }

    /// <summary>
    /// Two-decimal amount, with at most 8 digits before the point.
    /// </summary>
    [Column(TypeName = "decimal(10,2)")]
    public decimal? CompensationAmount { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? ResolvedAt { get; set; }

    public DateTime? AutoClosedAt { get; set; }
}
