/*
 * An announcement the admin edits: content, where it shows, an optional display window, an
 * engagement setting, and a Status that starts at Editing.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;

public class AppAnnouncement
{
    [Key]
    public int Id { get; set; }

    [MaxLength(128)]
    public string? Title { get; set; }

    public string? Content { get; set; }

    /// <summary>
    /// "login" (signed-in users) or "staff".
    /// </summary>
    [MaxLength(16)]
    public string TargetScope { get; set; } = "login";

    [MaxLength(16)]
    public string Channel { get; set; } = "app";

    public bool IsPinned { get; set; }

    public bool IsMarquee { get; set; }

    /// <summary>
    /// StartAt and EndAt are both nullable, so either end of the window can be absent.
    /// </summary>
    public DateTime? StartAt { get; set; }

    public DateTime? EndAt { get; set; }

    /// <summary>
    /// Starts as "none", while EngagementRuleSummary starts empty.
    /// </summary>
    [MaxLength(32)]
    public string EngagementType { get; set; } = "none";

    [MaxLength(256)]
    public string EngagementRuleSummary { get; set; } = string.Empty;

    /// <summary>
    /// One of the AnnouncementStatus constants.
    /// </summary>
    public int Status { get; set; } = AnnouncementStatus.Editing;

    public DateTime? PublishAt { get; set; }
}
