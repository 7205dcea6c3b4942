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
    /// New certifications start as Pending.
    /// </summary>
    public CertificationStatus Status { get; set; } = CertificationStatus.Pending;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Stays null on creation; only CreatedAt gets a default.
    /// </summary>
    public DateTime? ReviewedAt { get; set; }


    [ForeignKey("UserId")]
    public User? User { get; set; }
}
