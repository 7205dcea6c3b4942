/*
 * A key-value setting row with the time it was last updated.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;

public class SystemConfig
{
    /// <summary>
    /// The string key is the primary key, so each key can appear only once.
    /// </summary>
    [Key]
    [MaxLength(64)]
    public string Key { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
