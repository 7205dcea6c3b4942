/*
 * Database row for a release note; the version is limited to 32 characters.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;

public class Note
{
    [Key]
    public int Id { get; set; }

    [MaxLength(32)]
    public string Version { get; set; } = string.Empty;

    public string NotesECDescription { get; set; } = string.Empty;
}
