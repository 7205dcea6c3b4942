namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

/// <summary>
/// One stored upload. The constructor parameters carry the property names, so EF can build rows
/// through it too.
/// </summary>
[Table("file_metadata")]
public class FileMetadata(string StorageProvider, string FilePath, string FileUrl, long FileSize, string AccessLevel)
{
    [Key]
    public int Id { get; set; }

    [MaxLength(32)]
    public string StorageProvider { get; set; } = StorageProvider;

    [MaxLength(512)]
    public string FilePath { get; set; } = FilePath;

    [MaxLength(512)]
    public string FileUrl { get; set; } = FileUrl;

    public long FileSize { get; set; } = FileSize;

    /// <summary>
    /// "public" or "private"; private files are served through signed URLs.
    /// </summary>
    [MaxLength(16)]
    public string AccessLevel { get; set; } = AccessLevel;

    [MaxLength(256)]
    public string? OriginalFileName { get; set; }

    [MaxLength(16)]
    public string? Extension { get; set; }

    public int? UploadedBy { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
