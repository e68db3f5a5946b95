using System.Globalization;
using Zensavex.Domain.Validation;

namespace Zensavex.Domain.Dto;

/// <summary>
/// Options for the optimistic write path (spec 64) — where
/// <see cref="AnchoredReplace"/> carries the apply anchor.
/// <see cref="TempName"/> controls where the write lands so a cancelled
/// apply stages in the destination folder: "cancellation never leaves new
/// files" needs the staging file to be watcher-observed. The watcher filter
/// (spec 66) excludes the server's stage convention anywhere in a path
/// (<see cref="IsTempName"/>), so the object of a write is the tracked rename
/// that follows — never the in-progress file. A staged file surviving a
/// crash is the spec's accepted orphan.
/// </summary>
public sealed record AnchoredWriteOptions(
    AnchoredReplace Replace,
    int? UnixMode = null,
    string? ExpectedContentSha256 = null,
    string? TempName = null)
{
    /// <summary>The naming convention — public so display-layer watchers can
    /// filter staged temp files (spec 66 companion note).</summary>
    public const string TempNamePrefix = ".zensavex-apply-";

    /// <summary>
    /// The temp (staging) file basename for an apply op:
    /// ".zensavex-apply-{applyId:N}-{opId}". Dot-led so the desktop watcher's
    /// <see cref="IsTempName"/> filter hides it in the destination folder
    /// exactly as in a save-temp folder.
    /// </summary>
    public static string TempNameFor(Guid applyId, int opId)
    {
        // A negative opId is rejected so the suffix after the last hyphen is always a plain run of
        // digits.
        ArgumentOutOfRangeException.ThrowIfNegative(opId);
        // Invariant culture keeps the digits the same on every machine locale. The "N" format
        // writes the Guid as 32 hex digits with no hyphens, so opId 7 yields ".zensavex-apply-" plus
        // 32 hex characters plus "-7".
        return string.Create(CultureInfo.InvariantCulture, $"{TempNamePrefix}{applyId:N}-{opId}");
    }

    /// <summary>
    /// True when <paramref name="name"/> is a basename this convention could
    /// have produced: the prefix plus a non-empty suffix, a plain portable
    /// single-segment name (no separators, not absolute — the same
    /// <see cref="FolderPathRules"/> rules every asset name obeys), and not
    /// itself nested (a temp name cannot produce a temp child). Leaf-policy
    /// validation still applies on top — never trust the prefix alone.
    /// </summary>
    public static bool IsTempName(string? name)
    {
        // The strict length check means the bare prefix alone is not a temp name. The prefix match
        // is ordinal, so case or culture never widens it. Any '/' rejects the name before the
        // folder-path rules run.
        return name is not null
            && name.Length > TempNamePrefix.Length
            && name.StartsWith(TempNamePrefix, StringComparison.Ordinal)
            && name.IndexOf('/') < 0
            && FolderPathRules.Validate(name, true) is null;
    }
}
