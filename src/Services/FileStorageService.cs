namespace WebApplication6.Shop.Services;

/// <summary>
/// Saves uploaded files under wwwroot/uploads/&lt;folder&gt; with a random name and returns their
/// URL (/uploads/&lt;folder&gt;/&lt;file&gt;). Only known extensions within the size limits are kept.
/// </summary>
public class FileStorageService
{
    public const long MaxImageBytes = 5L * 1024 * 1024;
    public const long MaxEditorFileBytes = 10L * 1024 * 1024;

    private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".webp", ".gif" };
    private static readonly string[] MediaExtensions = { ".mp4", ".webm", ".mp3", ".ogg" };
    private static readonly string[] FileExtensions = { ".pdf", ".zip", ".doc", ".docx", ".xls", ".xlsx", ".txt" };

    private readonly string _uploadsRoot;

    public FileStorageService(IWebHostEnvironment env)
    {
        _uploadsRoot = Path.Combine(env.WebRootPath ?? Path.Combine(env.ContentRootPath, "wwwroot"), "uploads");
    }

    public Task<(bool ok, string? url, string? error)> SaveImageAsync(IFormFile file, string folder, CancellationToken ct = default)
        => SaveAsync(file, folder, ImageExtensions, MaxImageBytes,
            "فقط تصویر با پسوند jpg، png، webp یا gif پذیرفته می‌شود.",
            "حجم تصویر نباید بیشتر از ۵ مگابایت باشد.", ct);

    public Task<(bool ok, string? url, string? error)> SaveEditorFileAsync(IFormFile? file, EditorUploadKind kind, string folder, CancellationToken ct = default)
    {
        if (file == null || file.Length == 0)
            return Task.FromResult<(bool ok, string? url, string? error)>((false, null, "فایلی انتخاب نشده است."));

        return kind switch
        {
            EditorUploadKind.Image => SaveImageAsync(file, folder, ct),
            EditorUploadKind.Media => SaveAsync(file, folder, MediaExtensions, MaxEditorFileBytes,
                "فقط فایل صوتی یا ویدیویی mp4، webm، mp3 یا ogg پذیرفته می‌شود.",
                "حجم فایل نباید بیشتر از ۱۰ مگابایت باشد.", ct),
            _ => SaveAsync(file, folder, FileExtensions, MaxEditorFileBytes,
                "این نوع فایل پذیرفته نمی‌شود (pdf، zip، doc، docx، xls، xlsx، txt).",
                "حجم فایل نباید بیشتر از ۱۰ مگابایت باشد.", ct),
        };
    }

    private async Task<(bool ok, string? url, string? error)> SaveAsync(IFormFile file, string folder,
        string[] extensions, long maxBytes, string typeError, string sizeError, CancellationToken ct)
    {
        if (file == null || file.Length == 0) return (false, null, "فایلی انتخاب نشده است.");

        var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
        if (!extensions.Contains(ext)) return (false, null, typeError);
        if (file.Length > maxBytes) return (false, null, sizeError);

        var dir = Path.Combine(_uploadsRoot, folder);
        Directory.CreateDirectory(dir);
        var name = Guid.NewGuid().ToString("N") + ext;
        var path = Path.Combine(dir, name);
        try
        {
            await using var stream = new FileStream(path, FileMode.CreateNew);
            await file.CopyToAsync(stream, ct);
        }
        catch (IOException)
        {
            File.Delete(path);
            return (false, null, "ذخیرهٔ فایل ناموفق بود.");
        }

        return (true, $"/uploads/{folder}/{name}", null);
    }
}
