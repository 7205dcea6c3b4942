/*
 * Records that a user received an incentive of some type tied to an announcement, with the time it
 * was created.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;

public class CheckinIncentive
{
    [Key]
    public int Id { get; set; }

    public int UserId { get; set; }

    public int AnnouncementId { get; set; }

    [MaxLength(64)]
    public string IncentiveType { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
