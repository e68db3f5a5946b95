using System.Collections.Frozen;
using System.Text;
using Zensavex.Domain.Validation;

namespace Zensavex.Application.Services.Automation;

/// <summary>
/// How a workflow's name becomes the id it is run by, and the check that a name on the command line is a
/// safe file path.
/// </summary>
/// <remarks>
/// The id doubles as the file's bare name — <c>smoke-bbcode.workflow.yaml</c> answers to
/// <c>zensavex run smoke-bbcode</c> — so one string has to be a file name, a path segment, a command-line
/// argument, and a stable label. Zensavex lowercases a name and folds anything outside letters and digits to
/// a hyphen. A name that folds to nothing becomes <c>workflow</c>, and an id that names a reserved file
/// gets <c>-workflow</c> appended, so a person's workflow never answers to a file Zensavex owns.
/// </remarks>
public static class WorkflowSlug
{
    /// <summary>Longest slug, so a file name stays well inside the path limits a filesystem places on it.</summary>
    public const int MaxSlugLength = 60;

    /// <summary>Longest id: the slug, <c>-workflow</c>, and a collision counter.</summary>
    public const int MaxIdLength = 63;

    /// <summary>The slug when the name folds to nothing — a name of only punctuation, an emoji, or another
    /// script outside the Cyrillic letters <see cref="FromName"/> maps.</summary>
    public const string Fallback = "workflow";

    /// <summary>
    /// Appended when a name would land on a file name Zensavex owns, so such a workflow can still exist.
    /// </summary>
    public const string ReservedSuffix = "-workflow";

    /// <summary>
    /// Letters folding would strip entirely, mapped to their Latin spelling before it runs. Transliteration
    /// happens only when an id is created, so the id is already chosen and a later change to this map could
    /// not alter it.
    /// </summary>
    private static readonly FrozenDictionary<char, string> Cyrillic = new Dictionary<char, string>
    {
        ['а'] = "a", ['б'] = "b", ['в'] = "v", ['г'] = "g", ['д'] = "d", ['е'] = "e", ['ё'] = "yo", ['ж'] = "zh",
        ['з'] = "z", ['и'] = "i", ['й'] = "y", ['к'] = "k", ['л'] = "l", ['м'] = "m", ['н'] = "n", ['о'] = "o",
        ['п'] = "p", ['р'] = "r", ['с'] = "s", ['т'] = "t", ['у'] = "u", ['ф'] = "f", ['х'] = "kh", ['ц'] = "ts",
        ['ч'] = "ch", ['ш'] = "sh", ['щ'] = "shch", ['ъ'] = "", ['ы'] = "y", ['ь'] = "", ['э'] = "e", ['ю'] = "yu",
        ['я'] = "ya", ['і'] = "i", ['ї'] = "yi", ['є'] = "ye", ['ґ'] = "g", ['ў'] = "u",
    }.ToFrozenDictionary();

    /// <summary>
    /// The slug for <paramref name="name"/>: lowercase ASCII letters and digits, hyphens between words,
    /// at most <see cref="MaxSlugLength"/> characters.
    /// </summary>
    /// <remarks>Folding rather than stripping keeps the name readable in a path: every character outside
    /// ASCII letters and digits becomes a hyphen. Cyrillic is the deliberate exception: it is mapped
    /// explicitly above rather than left to yield nothing.</remarks>
    public static string FromName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        var builder = new StringBuilder(name.Length);
        // Lowercasing comes first so the range test below and the Cyrillic map, which holds only
        // lowercase letters, see capitals as well.
        string normalized = name.ToLowerInvariant();

        foreach (char character in normalized)
        {
            bool retained = character is >= 'a' and <= 'z' or >= '0' and <= '9';

            if (retained)
            {
                builder.Append(character);
            }
            else if (Cyrillic.TryGetValue(character, out string? romanized))
            {
                // A soft or hard sign maps to an empty string and adds nothing, so it neither
                // splits a word nor leaves a hyphen.
                builder.Append(romanized);
            }
            else
            {
                builder.Append('-');
            }
        }

        // Collapse runs before Finish so the length cap counts the collapsed text; "Smoke
        // BBCode!" becomes "smoke-bbcode-" and then "smoke-bbcode".
        return Finish(Collapse(builder.ToString()), MaxSlugLength);
    }

    /// <summary>
    /// <c>true</c> when <paramref name="id"/> has the shape of a generated id — lowercase letter or digit
    /// first, then lowercase letters, digits, or hyphens — and does not name a reserved file.
    /// </summary>
    public static bool IsValidId(string? id)
    {
        // An empty id, one over 63 characters, or one starting with a hyphen is refused before the
        // per-character loop runs.
        if (string.IsNullOrEmpty(id) || id.Length > MaxIdLength || !IsLowerAlphanumeric(id[0]))
        {
            return false;
        }

        foreach (char character in id)
        {
            if (!IsLowerAlphanumeric(character) && character != '-')
            {
                return false;
            }
        }

        // Shape alone is not enough: an id like a reserved name passes the loop but must never
        // reach a file Zensavex owns.
        return !IsReserved(id);
    }

    /// <summary>
    /// The id for the <paramref name="number"/>-th file wanting <paramref name="slug"/>: <c>slug-2</c>,
    /// <c>slug-3</c>, …, still within <see cref="MaxIdLength"/>.
    /// </summary>
    /// <remarks>Numbering rather than truncating the base keeps the id readable; it is trimmed only to fit
    /// <c>-N</c>. The caller owns availability — it probes each candidate against the folder.</remarks>
    internal static string Numbered(string slug, int number)
    {
        string suffix = "-" + number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The stem is cut only when slug and suffix together pass MaxIdLength; a 62-character slug
        // with "-10" keeps its first 60 characters.
        string stem = slug.Length + suffix.Length > MaxIdLength
            ? slug[..(MaxIdLength - suffix.Length)].TrimEnd('-')
            : slug;

        // Finish runs again so a numbered id that lands on a reserved name still gets the suffix.
        return Finish(stem + suffix, MaxIdLength);
    }

    private static bool IsReserved(string stem)
    {
        // The validator checks a full file name, so the stem gets the workflow extension before it is checked.
        return FolderPathRules.Validate(stem + ".workflow.yaml", requireWorkflowExtension: true) is not null;
    }

    private static string Finish(string slug, int maxLength)
    {
        // Truncation can end in a hyphen, and a leading one is as wrong as a trailing one.
        if (slug.Length > maxLength)
        {
            // Cutting before trimming means a name whose cap falls just after a hyphen still ends
            // on a letter or digit.
            slug = slug[..maxLength];
        }

        slug = slug.Trim('-');

        if (slug.Length == 0)
        {
            // A name of only punctuation or unmapped script reaches here as an empty string after
            // trimming, so it becomes "workflow".
            return Fallback;
        }

        // Appending "-workflow" can push an id past maxLength; MaxIdLength leaves room for that
        // suffix.
        return IsReserved(slug) ? slug + ReservedSuffix : slug;
    }

    private static string Collapse(string text)
    {
        var builder = new StringBuilder(text.Length);

        foreach (char character in text)
        {
            // A hyphen is kept only when something other than a hyphen precedes it, so runs shrink
            // to one and leading hyphens drop; a trailing one is left for Finish.
            if (character != '-' || builder.Length != 0 && builder[^1] != '-')
            {
                builder.Append(character);
            }
        }

        return builder.ToString();
    }

    private static bool IsLowerAlphanumeric(char character) =>
        character is >= 'a' and <= 'z' or >= '0' and <= '9';
}
