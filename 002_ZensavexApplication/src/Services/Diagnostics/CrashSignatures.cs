using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>Finds the same failure across crash records.</summary>
internal static partial class CrashSignatures
{
    private const int TopFrames = 5;

    /// <summary>The newest record's signature, with how many records share its first type and top frames. Null when there is no record.</summary>
    public static CrashSignature? FromRecords(IReadOnlyList<CrashRecord> records)
    {
        // Callers may pass records in any order; the newest is found by time, not position.
        if (records.Count == 0)
            return null;
        var newest = records.OrderByDescending(r => r.Utc).First();
        var type = newest.TypeChain.Count > 0 ? newest.TypeChain[0] : null;
        var hash = HashFrames(ManagedFrames(newest.Text));
        // Every record whose first type and top frames match the newest.
        // An empty type chain matches only another empty one.
        var count = records.Count(r => (r.TypeChain.Count > 0 ? r.TypeChain[0] : null) == type
            && HashFrames(ManagedFrames(r.Text)) == hash);
        // The newest record always matches itself; Max guards a count of zero anyway.
        return new CrashSignature("managed", type, null, hash, Math.Max(1, count));
    }

    /// <summary>Finds what failed from startup's own output, for when that failure aborted startup itself and left no record.</summary>
    public static CrashSignature? FromStartupText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // First occurrence is the outermost exception.
        var type = ExceptionType().Match(text) is { Success: true } m
            ? m.Groups["type"].Value : null;
        var frames = ManagedFrames(text);
        if (type is null && frames.Count == 0)
            return null;
        return new CrashSignature("startup", type, null, HashFrames(frames), 1);
    }

    /// <summary>The type and method of each managed frame, outermost first, without the addresses or file paths that differ on every machine around the same failure.</summary>
    public static IReadOnlyList<string> ManagedFrames(string text) =>
        [.. FrameMethod().Matches(text).Select(m => m.Groups["method"].Value).Take(TopFrames)];

    public static string? HashFrames(IEnumerable<string> frames)
    {
        var top = frames.Take(TopFrames).ToList();
        // No managed frames: no hash rather than the hash of nothing, which every unsymbolicated crash would otherwise share.
        if (top.Count == 0)
            return null;
        // First 16 hex characters, 64 bits of the SHA-256: enough to tell signatures apart, short
        // enough to show.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', top))))[..16];
    }

    /// <summary>
    /// Captures only the method name before the parenthesis, dropping parameters, addresses and "
    /// in file:line" suffixes. Times out after one second.
    /// </summary>
    [GeneratedRegex(@"^\s*at (?<method>[\w.`<>$+|,\[\]]+)\(", RegexOptions.Multiline | RegexOptions.CultureInvariant, 1000)]
    private static partial Regex FrameMethod();

    /// <summary>
    /// Lookarounds keep the match from starting or ending mid-identifier.
    /// </summary>
    [GeneratedRegex(@"(?<![\w.])(?<type>[A-Za-z_][\w]*(?:\.[A-Za-z_][\w]*)*(?:Exception|Error))(?![\w])",
        RegexOptions.CultureInvariant, 1000)]
    private static partial Regex ExceptionType();
}
