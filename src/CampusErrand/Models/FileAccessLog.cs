/*
 * Records one access to a stored file: who accessed it, the purpose, when, and when the access
 * expires.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;

public class FileAccessLog
{
    [Key]
    public int Id { get; set; }

    public int FileMetadataId { get; set; }

    public int? UserId { get; set; }

    [MaxLength(64)]
    public string Purpose { get; set; } = string.Empty;

    public DateTime AccessedAt { get; set; } = DateTime.UtcNow;

    public DateTime ExpiresAt { get; set; }
}
