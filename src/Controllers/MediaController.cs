/*
 * Accepts file uploads for the rich-text editor through an authenticated POST that also checks the
 * antiforgery token. Admins pass straight through; any other caller must have a seller record with
 * Approved status. The kind string is mapped onto an EditorUploadKind, and the file goes to
 * FileStorageService, whose url or error is returned as JSON.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Controllers;

[Authorize]
public class MediaController : ShopControllerBase
{
    private readonly SellerService _sellers;
    private readonly FileStorageService _files;

    public MediaController(SellerService sellers, FileStorageService files)
    {
        _sellers = sellers;
        _files = files;
    }

    /// <summary>
    /// The request size limit and the multipart body limit are both 11534336 bytes (11 MiB), so
    /// neither rejects a body the other would allow.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [RequestSizeLimit(11534336L)]
    [RequestFormLimits(MultipartBodyLengthLimit = 11534336L)]
    public async Task<IActionResult> UploadEditorFile(
        IFormFile? file, string? kind, CancellationToken ct)
    {
        // Only approved sellers (or admins) may push files into the editor.
        if (!IsAdmin)
        {
            // A user with no id yields a null seller, which falls into the 403 branch below.
            var seller = CurrentUserId is { } uid
                ? await _sellers.GetByUserAsync(uid, ct)
                : null;
            if (seller is null || seller.Status != Domain.SellerStatus.Approved)
                return StatusCode(403, new { error = "اجازهٔ آپلود ندارید." });
        }

        // Matching ignores case, so "IMAGE" maps to Image, while null or any unknown value such as
        // "video" falls back to File.
        var editorKind = kind?.ToLowerInvariant() switch
        {
            "image" => EditorUploadKind.Image,
            "media" => EditorUploadKind.Media,
            _ => EditorUploadKind.File,
        };

        // The file is passed on unchecked; a false ok becomes a 400 carrying the service's error.
        var (ok, url, error) = await _files.SaveEditorFileAsync(file, editorKind, "editor", ct);
        if (!ok) return BadRequest(new { error });
        return Ok(new { url });
    }
}
