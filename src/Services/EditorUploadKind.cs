using WebApplication6.Shop.Data;

namespace WebApplication6.Shop.Services;

/// <summary>
/// Members keep their default integers, 0 to 2 by position.
/// </summary>
public enum EditorUploadKind { Image, Media, File }
