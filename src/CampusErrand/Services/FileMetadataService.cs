/*
 * Stores file metadata rows and builds time-limited signed URLs for them. CreateSignedUrlAsync
 * loads the metadata, writes an access row with its expiry to FileAccessLogs, then signs the file
 * path with the Jwt:Secret setting. FileUrlSigner calls the same static Sign, so both give
 * identical signatures for the same path and expiry.
 */
using System.Security.Cryptography;
using System.Text;
using CampusErrand.Data;
using CampusErrand.Models;
using Microsoft.EntityFrameworkCore;

namespace CampusErrand.Services;

public interface IFileMetadataService
{
    Task<FileMetadata> RecordAsync(FileMetadata metadata, CancellationToken ct = default);
    Task<FileMetadata?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<string> CreateSignedUrlAsync(
        int fileMetadataId,
        int? userId,
        string purpose,
        TimeSpan? ttl = null,
        CancellationToken ct = default);
}

public interface IFileUrlSigner
{
    string Sign(string filePath, DateTime expiresAtUtc);
}

public class FileMetadataService(AppDbContext db, IConfiguration configuration) : IFileMetadataService
{
    public async Task<FileMetadata> RecordAsync(FileMetadata metadata, CancellationToken ct = default)
    {
        // CreatedAt is always set here, overwriting any value the caller supplied.
        metadata.CreatedAt = DateTime.UtcNow;
        db.FileMetadatas.Add(metadata);
        await db.SaveChangesAsync(ct);
        return metadata;
    }

    public async Task<FileMetadata?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        return await db.FileMetadatas.AsNoTracking()
            .FirstOrDefaultAsync(f => f.Id == id, ct);
    }

    public async Task<string> CreateSignedUrlAsync(
        int fileMetadataId,
        int? userId,
        string purpose,
        TimeSpan? ttl = null,
        CancellationToken ct = default)
    {
        // An empty purpose throws before any lookup; a missing file throws
        // InvalidOperationException.
        if (string.IsNullOrWhiteSpace(purpose))
            throw new ArgumentException("purpose is required", nameof(purpose));

        var metadata = await GetByIdAsync(fileMetadataId, ct)
            ?? throw new InvalidOperationException("file not found");

        // Links expire after 5 minutes unless a ttl is given.
        var effectiveTtl = ttl ?? TimeSpan.FromMinutes(5);
        var expiresAtUtc = DateTime.UtcNow.Add(effectiveTtl);

        db.FileAccessLogs.Add(new FileAccessLog
        {
            FileMetadataId = fileMetadataId,
            UserId = userId,
            Purpose = purpose,
            AccessedAt = DateTime.UtcNow,
            ExpiresAt = expiresAtUtc
        });
        // The access row is saved before signing, so if the secret is missing, the row is already
        // stored when the exception is thrown.
        await db.SaveChangesAsync(ct);

        var signingSecret = configuration["Jwt:Secret"] ?? throw new InvalidOperationException("Jwt:Secret is not configured");
        // The URL carries the expiry's Unix seconds and the hex signature, joined by a dash, in
        // the sign query parameter.
        var sig = Sign(metadata.FilePath, expiresAtUtc, signingSecret);

        // URL format matches existing UrlSigner: {path}?sign={expires}-{sig}
        return $"{metadata.FileUrl}?sign={new DateTimeOffset(expiresAtUtc).ToUnixTimeSeconds()}-{sig}";
    }

    /// <summary>
    /// Hex SHA-256 of path, Unix expiry seconds and secret joined with no separators; a checker
    /// must rebuild exactly the same string. A UTC-kind DateTime gives the expected seconds.
    /// </summary>
    public static string Sign(string filePath, DateTime expiresAtUtc, string signingSecret)
    {
        var expires = new DateTimeOffset(expiresAtUtc).ToUnixTimeSeconds().ToString();
        var raw = $"{filePath}{expires}{signingSecret}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }
}

public class FileUrlSigner(IConfiguration configuration) : IFileUrlSigner
{
    public string Sign(string filePath, DateTime expiresAtUtc)
    {
        var signingSecret = configuration["Jwt:Secret"] ?? throw new InvalidOperationException("Jwt:Secret is not configured");
        return FileMetadataService.Sign(filePath, expiresAtUtc, signingSecret);
    }
}
