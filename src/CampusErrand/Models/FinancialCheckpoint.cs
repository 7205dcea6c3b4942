/*
 * A named financial checkpoint with its creation time, type limited to 32 characters.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;

public class FinancialCheckpoint
{
    [Key]
    public int Id { get; set; }

    [MaxLength(32)]
    public string CheckpointType { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
