namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;

/// <summary>
/// A banner image with a link, a sort position among banners, an enabled flag that starts true, and
/// its creation time.
/// </summary>
public class Banner
{
    [Key]
    public int Id { get; set; }

    [MaxLength(512)]
    public string ImageUrl { get; set; } = string.Empty;

    public LinkType LinkType { get; set; }

    [MaxLength(512)]
    public string LinkUrl { get; set; } = string.Empty;

    public int SortOrder { get; set; }

    public bool IsEnabled { get; set; } = true;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
