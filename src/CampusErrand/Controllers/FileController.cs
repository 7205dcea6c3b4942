/*
 * Accepts image uploads from signed-in users, stores them under wwwroot/uploads with random GUID
 * names, returns their public URL, and records upload metadata. The constructor makes sure the
 * folder exists, so actions can write without checking. Each file is written to disk first and
 * then recorded as public through FileMetadataWriter. ResolveFileIdAsync reads the access level
 * back and signs only private files.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Services;
using Microsoft.EntityFrameworkCore;

namespace CampusErrand.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class FileController : ControllerBase
{
    private readonly IWebHostEnvironment _env;
    private readonly string _uploadPath;

    public FileController(IWebHostEnvironment env)
    {
        _env = env;
        _uploadPath = Path.Combine(_env.WebRootPath, "uploads");
        Directory.CreateDirectory(_uploadPath);
    }

    // Upload image
    [HttpPost("upload")]
    [RequestFormLimits(MultipartBodyLengthLimit = 10485760)]
    public async Task<IActionResult> UploadImage(IFormFile file)
    {
        if (file == null || file.Length == 0)
        {
            return BadRequest(new { message = "请选择文件" });
        }

        var allowedExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".webp" };
        // Only the extension of the client's file name is checked, lower-cased so that "PHOTO.JPG"
        // passes.
        var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
        if (!allowedExtensions.Contains(extension))
        {
            return BadRequest(new { message = "仅支持 JPG/PNG/GIF/WEBP 格式" });
        }

        // The stored name ignores the client's name, so two uploads never collide.
        var fileName = $"{Guid.NewGuid()}{extension}";
        var filePath = Path.Combine(_uploadPath, fileName);

        using (var stream = new FileStream(filePath, FileMode.Create))
        {
            await file.CopyToAsync(stream);
        }

        var url = $"/uploads/{fileName}";

        // Track this upload in file_metadata (non-blocking on failure)
        var userId = TryGetUserIdFromHttpContext(HttpContext);
        await FileMetadataWriter.RecordUploadAsync(
            HttpContext.RequestServices,
            new FileMetadata("local", fileName, url, file.Length, AccessLevel: "public"),
            file.FileName,
            extension,
            userId);

        return Ok(new { url });
    }

    private static int? TryGetUserIdFromHttpContext(HttpContext context)
    {
        // Three claim types are accepted; a missing or non-numeric value gives null, and the
        // upload is then recorded with no owner.
        var claim = context.User?.Claims.FirstOrDefault(c => c.Type == ClaimTypes.NameIdentifier
            || c.Type == "sub"
            || c.Type == "userId");
        return claim != null && int.TryParse(claim.Value, out var id) ? id : null;
    }

    // Dual-read — resolve a fileMetadataId to a signed/public URL.
    // Returns null if the id doesn't exist (so callers can fall back to raw fileId).
    public static async Task<string?> ResolveFileIdAsync(IServiceProvider services, int fileMetadataId)
    {
        var metadataService = services.GetService<IFileMetadataService>();
        if (metadataService == null) return null;

        var metadata = await metadataService.GetByIdAsync(fileMetadataId);
        if (metadata == null) return null;

        // Private files get a short-lived signed download URL; any other access level returns the
        // stored URL as it is.
        if (metadata.AccessLevel == "private")
        {
            return await metadataService.CreateSignedUrlAsync(
                fileMetadataId, userId: null, purpose: "download");
        }

        return metadata.FileUrl;
    }
}
