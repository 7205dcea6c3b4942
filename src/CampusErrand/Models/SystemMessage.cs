/*
 * A system message with title, content and thumbnail, sent to the audience chosen by TargetType.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;

public class SystemMessage
{
    [Key]
    public int Id { get; set; }

    [MaxLength(128)]
    public string Title { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;

    [MaxLength(512)]
    public string? ThumbnailUrl { get; set; }

    /// <summary>
    /// Defaults to All, the enum's 0 member. TargetUserIds only applies when this is Specified.
    /// </summary>
    public MessageTargetType TargetType { get; set; }

    /// <summary>
    /// JSON array of user ids.
    /// </summary>
    public string? TargetUserIds { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
