using System;
using System.Globalization;

namespace Zensavex.App.ViewModels;

/// <summary>
/// How report items read in a size: whole kilobytes (at least 1) below a megabyte, otherwise
/// megabytes with one decimal.
/// </summary>
internal static class ReportSizes
{
    private const long Kilobyte = 1024;
    private const long Megabyte = 1024 * 1024;

    /// <summary>
    /// Below a megabyte the value rounds up to whole KB and never shows 0: 0 bytes gives "1 KB",
    /// 1,500 bytes gives "2 KB". From a megabyte up it shows one decimal, so 1,572,864 bytes gives
    /// "1.5 MB". Invariant culture keeps the separators the same whatever the locale.
    /// </summary>
    public static string Format(long bytes) =>
        bytes < Megabyte
            ? Math.Max(1, (long)Math.Ceiling(bytes / (double)Kilobyte)).ToString("N0", CultureInfo.InvariantCulture) + " KB"
            : (bytes / (double)Megabyte).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
}
