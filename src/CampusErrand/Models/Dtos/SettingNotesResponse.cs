/*
 * Stores a release-note entry: a version string and its description text, both empty by default.
 */
namespace CampusErrand.Models.Dtos;

public class SettingNotesResponse
{
    public int Id { get; set; }
    public string Version { get; set; } = string.Empty;
    public string NotesECDescription { get; set; } = string.Empty;
}
