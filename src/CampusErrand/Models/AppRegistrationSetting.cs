/*
 * Stores a registration mode of up to 16 characters with an optional update time.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;

public class AppRegistrationSetting
{
    [Key]
    public int Id { get; set; }

    [MaxLength(16)]
    public string? RegistrationMode { get; set; }

    public DateTime? UpdatedAt { get; set; }
}
