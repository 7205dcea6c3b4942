/*
 * A logged event for a user: its type, a detail of up to 512 characters and the time.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;

public class SystemLog
{
    [Key]
    public int Id { get; set; }

    public int UserId { get; set; }

    [MaxLength(64)]
    public string EventType { get; set; } = string.Empty;

    [MaxLength(512)]
    public string Detail { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
