using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;

namespace WebApplication6.Shop.Services;

/// <summary>
/// Result of a product Excel import.
/// </summary>
public record ProductImportResult(
    int                   Created,
    int                   Updated,
    int                   VariantsWritten,
    List<string>          Errors,
    List<string>          Warnings)
{
    /// <summary>
    /// Warnings never count here; a null Errors list throws instead of returning false.
    /// </summary>
    public bool HasErrors => Errors.Count > 0;
}
