namespace CampusErrand.Services;

using CampusErrand.Models;

public static class FileMetadataWriter
{
    /// <summary>
    /// Records an upload in file_metadata; a failure is logged and does not fail the upload.
    /// </summary>
    public static async Task RecordUploadAsync(IServiceProvider services, FileMetadata metadata, string originalFileName, string extension, int? userId)
    {
        try
        {
            metadata.OriginalFileName = originalFileName;
            metadata.Extension = extension;
            metadata.UploadedBy = userId;
            await services.GetRequiredService<IFileMetadataService>().RecordAsync(metadata);
        }
        catch (Exception ex)
        {
            services.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(FileMetadataWriter))
                .LogWarning(ex, "Upload {FilePath} was not recorded in file_metadata", metadata.FilePath);
        }
    }
}
