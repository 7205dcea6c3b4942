/*
 * A configurable entry holding a name, icon, target page path, sort position and enabled flag; new
 * entries default to enabled.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;

public class ServiceEntry
{
    [Key]
    public int Id { get; set; }

    [MaxLength(32)]
    public string Name { get; set; } = string.Empty;

    [MaxLength(512)]
    public string IconUrl { get; set; } = string.Empty;

    [MaxLength(256)]
    public string PagePath { get; set; } = string.Empty;

    public int SortOrder { get; set; }

    public bool IsEnabled { get; set; } = true;
}
