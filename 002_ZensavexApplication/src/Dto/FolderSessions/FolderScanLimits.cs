/*
 * Warning thresholds for a scan's file count and size; an estimate triggers a warning when either
 * limit is passed.
 */
using Zensavex.Application.Services.FolderSessions;

namespace Zensavex.Application.Dto.FolderSessions;

public sealed record FolderScanLimits(int WarnFileCount, int WarnTotalMegabytes)
{
    public static FolderScanLimits Default { get; } = new(
        20_000,
        1024);

    /// <summary>
    /// Megabytes go through FolderSessionLimits.BytesFor, so the size test in IsExceededBy compares
    /// bytes with bytes.
    /// </summary>
    public long WarnTotalBytes => FolderSessionLimits.BytesFor(WarnTotalMegabytes);

    public bool IsExceededBy(FolderSizeEstimate estimate)
    {
        ArgumentNullException.ThrowIfNull(estimate);
        // Both tests are strict, so exactly 20,000 files under the default limits does not warn.
        return estimate.FileCount > WarnFileCount || estimate.TotalBytes > WarnTotalBytes;
    }
}
