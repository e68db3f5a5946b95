using Zensavex.Application.Dto.FolderSessions;
using System.Globalization;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// Bounds for the folder session warning thresholds.
/// </summary>
/// <remarks>
/// The defaults and bounds live here, one value per name, with parsing, clamping and formatting for
/// the persisted settings.
/// </remarks>
public static class FolderSessionLimits
{
    /// <summary>Default for the warning file count.</summary>
    public const int DefaultWarnFileCount = 20000;

    /// <summary>Lower bound. A threshold of zero would warn on every empty folder.</summary>
    public const int MinWarnFileCount = 1;

    /// <summary>
    /// Upper bound.
    /// </summary>
    public const int MaxWarnFileCount = 10_000_000;

    /// <summary>Default for the warning total in megabytes.</summary>
    public const int DefaultWarnTotalMegabytes = 1024;

    /// <summary>Lower bound in megabytes.</summary>
    public const int MinWarnTotalMegabytes = 1;

    /// <summary>Upper bound in megabytes: 1 TiB.</summary>
    public const int MaxWarnTotalMegabytes = 1024 * 1024;

    /// <summary>
    /// long so that BytesFor multiplies in 64 bits: 1048576 MB times 1048576 is 2^40 bytes, which
    /// overflows int.
    /// </summary>
    private const long BytesPerMegabyte = 1024 * 1024;

    /// <summary>Parses a persisted count, falling back to the default when absent or unreadable.</summary>
    public static int ParseWarnFileCount(string? stored) =>
        Parse(stored, MinWarnFileCount, MaxWarnFileCount, DefaultWarnFileCount);

    /// <summary>Clamps a count into bounds.</summary>
    public static int ClampWarnFileCount(int count) => Math.Clamp(count, MinWarnFileCount, MaxWarnFileCount);

    /// <summary>Formats a count for storage and display.</summary>
    public static string FormatWarnFileCount(int count) => count.ToString(CultureInfo.InvariantCulture);

    /// <summary>Parses a persisted total, falling back to the default when absent or unreadable.</summary>
    public static int ParseWarnTotalMegabytes(string? stored) =>
        Parse(stored, MinWarnTotalMegabytes, MaxWarnTotalMegabytes, DefaultWarnTotalMegabytes);

    /// <summary>Clamps a total into bounds.</summary>
    public static int ClampWarnTotalMegabytes(int megabytes) =>
        Math.Clamp(megabytes, MinWarnTotalMegabytes, MaxWarnTotalMegabytes);

    /// <summary>Formats a total for storage and display.</summary>
    public static string FormatWarnTotalMegabytes(int megabytes) =>
        megabytes.ToString(CultureInfo.InvariantCulture);

    /// <summary>The megabyte total in bytes.</summary>
    public static long BytesFor(int megabytes) => megabytes * BytesPerMegabyte;

    /// <summary>
    /// One read of the persisted threshold pair, defaults on absence or parse failure, clamped either
    /// way so the value always fits <see cref="FolderScanLimits"/>' invariants.
    /// </summary>
    internal static async Task<FolderScanLimits> ReadAsync(ISettingsService settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var files = await settings.GetAsync("folderSessions.warnFileCount", cancellationToken);
        var megabytes = await settings.GetAsync("folderSessions.warnTotalMegabytes", cancellationToken);
        // The two keys are read separately, so one bad value falls back alone while the other is
        // kept.
        return new FolderScanLimits(ParseWarnFileCount(files), ParseWarnTotalMegabytes(megabytes));
    }

    private static int Parse(string? stored, int min, int max, int fallback)
    {
        // Parsing as long lets out-of-range input clamp rather than fail: "99999999999" becomes
        // 10000000 rather than the default. Trim accepts padded values, and null or blank input
        // takes the fallback.
        if (!long.TryParse(stored?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            return fallback;
        }
        // The cast cannot truncate because the value is already clamped to int bounds.
        return (int)Math.Clamp(value, min, max);
    }
}
