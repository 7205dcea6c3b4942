/*
 * Stores one user's runner certification: identity and school details, two commitment flags, and
 * the review outcome in Status, ReviewedAt, VerifiedBy and RejectReason. New rows start Pending
 * with CreatedAt set to the UTC construction time, and StatusText exposes the enum name without a
 * database column.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public class RunnerCertification
{

    [Key]
    public int Id { get; set; }


    public int UserId { get; set; }

    [MaxLength(32)]
    public string RealName { get; set; } = string.Empty;

    [MaxLength(20)]
    public string Phone { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to Pending, so a row built from a CertificationRequest, which has no status field,
    /// begins pending.
    /// </summary>
    public CertificationStatus Status { get; set; } = CertificationStatus.Pending;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? ReviewedAt { get; set; }

    [MaxLength(32)]
    public string? StudentId { get; set; }

    [MaxLength(64)]
    public string? School { get; set; }

    [MaxLength(64)]
    public string? Major { get; set; }

    [MaxLength(16)]
    public string? GradeLevel { get; set; }

    public bool HealthCommitment { get; set; }

    public bool SafetyCommitment { get; set; }

    /// <summary>
    /// Id of the staff member who reviewed it.
    /// </summary>
    public int? VerifiedBy { get; set; }

    [MaxLength(256)]
    public string? RejectReason { get; set; }

    [NotMapped]
    public string StatusText => Status.ToString();


    [ForeignKey("UserId")]
    public User? User { get; set; }
}
