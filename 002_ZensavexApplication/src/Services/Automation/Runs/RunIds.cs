using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Zensavex.Domain.Validation;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The formats of a run's identifiers - the legal forms and their generator.
/// </summary>
/// <remarks>
/// <para>
/// <b>Every parameter in this class named <c>id</c> is data that has not been
/// proven legal.</b> An id can end up inside a path, and
/// <c>Combine(root, "../../x")</c> is the way out of the root it was given. So
/// the boundary is <b>deny by default</b>: anything that is not provably an
/// identifier is refused.
/// </para>
/// <para>
/// An execution id is 1-64 characters of letters, digits, <c>-</c> and <c>_</c>,
/// starting with a letter or a digit, and must also pass the folder path rules.
/// </para>
/// </remarks>
public static partial class RunIds
{
    /// <summary>The lowercase RFC 4648 base32 alphabet.</summary>
    private const string Alphabet = "abcdefghijklmnopqrstuvwxyz234567";

    /// <summary>True when the value is a legal run id.</summary>
    public static bool IsValidRunId(string id) => id is not null && RunIdPattern().IsMatch(id);

    /// <summary>True when the value is a legal execution id.</summary>
    public static bool IsValidExecId(string id) => id is not null
        && SegmentPattern().IsMatch(id)
        && FolderPathRules.Validate(id, allowDot: true) is null;

    /// <summary>Generates <c>r-YYYYMMDD-xxxxxx</c> (UTC), with a random suffix.</summary>
    /// <remarks>
    /// The suffix is random, so nothing reads the index to find a free one.
    /// </remarks>
    public static string New(DateTimeOffset utcNow) => string.Create(CultureInfo.InvariantCulture, $"r-{utcNow.UtcDateTime:yyyyMMdd}-{RandomSuffix()}");

    /// <summary>Demands a legal run id.</summary>
    internal static void EnsureRunId(string? id, string paramName)
    {
        // A null id is passed on deliberately; IsValidRunId checks for null itself, so null is
        // refused here with the same exception as a malformed id.
        if (!IsValidRunId(id!))
        {
            throw new ArgumentException("Not a run id.", paramName);
        }
    }

    /// <summary>
    /// Demands a legal execution id.
    /// </summary>
    internal static void EnsureExecId(string? id, string paramName)
    {
        // Null reaches IsValidExecId, which refuses it before either pattern or path rule runs, so
        // null and malformed ids fail alike.
        if (!IsValidExecId(id!))
        {
            throw new ArgumentException("Not an execution id.", paramName);
        }
    }

    /// <summary>Six characters of a 32-character alphabet - ~30 bits of randomness.</summary>
    private static string RandomSuffix()
    {
        // Six bytes, one per output character; only the low five bits of each byte are used.
        Span<byte> random = stackalloc byte[6];
        RandomNumberGenerator.Fill(random);

        Span<char> output = stackalloc char[6];
        for (int i = 0; i < output.Length; i++)
        {
            // Masking with 31 keeps 0-31, exactly the alphabet's length, and since 256 is a
            // multiple of 32 every character is equally likely. Six characters give 6 x 5 = 30
            // bits, about 1.07 billion suffixes per day.
            output[i] = Alphabet[random[i] & 31];
        }

        // The result always matches [a-z2-7]{6}, the suffix the run-id pattern accepts.
        return new string(output);
    }

    /// <summary>Run ids - <c>r-YYYYMMDD-xxxxxx</c>.</summary>
    /// <remarks>
    /// Source-generated.
    /// </remarks>
    [GeneratedRegex(@"^r-[0-9]{8}-[a-z2-7]{6}\z", RegexOptions.CultureInvariant)]
    private static partial Regex RunIdPattern();

    /// <summary>
    /// Execution ids - 1-64 characters, starting with a letter or a digit.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_-]{0,63}\z", RegexOptions.CultureInvariant)]
    private static partial Regex SegmentPattern();
}
