using System.Collections.Frozen;
using System.Globalization;
using System.Text;
using Zensavex.Domain.Validation;

namespace Zensavex.Application.Services.Automation;

/// <summary>
/// Turns a workflow's human name into its filesystem-safe identifier, and decides whether a
/// candidate identifier is allowed at all. Mirrors <c>flowcanvas.workflowSlug</c>.
/// </summary>
public static class WorkflowSlug
{
    /// <summary>
    /// The longest slug <see cref="FromName"/> produces before numbering. Kept under
    /// <see cref="MaxIdLength"/> so a short number can be appended without needing the
    /// truncation path in <see cref="Numbered"/>.
    /// </summary>
    public const int MaxSlugLength = 60;

    /// <summary>The longest identifier the workflow-id pattern allows.</summary>
    public const int MaxIdLength = 63;

    /// <summary>
    /// The fallback for a name with none of a–z / 0–9 / '-'. Matches flowcanvas's
    /// <c>automationcontract.WorkflowSlugFallback</c> so an identifier derived from a non-Latin
    /// name behaves interchangeably between the two editors.
    /// </summary>
    public const string Fallback = "workflow";

    /// <summary>
    /// Appended when a derived identifier matches a tool's own config or lock file
    /// (<see cref="FromName"/>), since a folder holding both the workflow file and that tool's
    /// own name-adjacent file would otherwise collide confusingly. Mirrors flowcanvas's
    /// <c>slug.go</c>.
    /// </summary>
    public const string ReservedSuffix = "-workflow";

    /// <summary>
    /// Hard and soft signs map to "", so they vanish instead of leaving a hyphen; values are
    /// lower-case only, and lookups happen after lower-casing.
    /// </summary>
    private static readonly FrozenDictionary<char, string> Cyrillic =
        new[]
        {
            ('а', "a"), ('б', "b"), ('в', "v"), ('г', "g"), ('д', "d"), ('е', "e"),
            ('ё', "yo"), ('ж', "zh"), ('з', "z"), ('и', "i"), ('й', "y"), ('к', "k"), ('л', "l"),
            ('м', "m"), ('н', "n"), ('о', "o"), ('п', "p"), ('р', "r"), ('с', "s"), ('т', "t"),
            ('у', "u"), ('ф', "f"), ('х', "kh"), ('ц', "ts"), ('ч', "ch"), ('ш', "sh"),
            ('щ', "shch"), ('ъ', ""), ('ы', "y"), ('ь', ""), ('э', "e"), ('ю', "yu"), ('я', "ya"),

            // Ukrainian and Belarusian letters Russian itself doesn't use.
            ('і', "i"), ('ї', "yi"), ('є', "ye"), ('ґ', "g"), ('ў', "u"),
        }.ToFrozenDictionary(p => p.Item1, p => p.Item2);

    /// <summary>
    /// Transliterates common Cyrillic characters to ASCII and collapses everything else to '-',
    /// mirroring flowcanvas's <c>workflowSlug</c> : the name is lower-cased first, so upper- and
    /// lower-case Cyrillic give the same identifier as the equivalent Latin name would, instead
    /// of the whole thing collapsing to <see cref="Fallback"/>. Never returns an empty string; a
    /// derived identifier matching a tool's own config or lock file gets
    /// <see cref="ReservedSuffix"/> appended so the derived identifier can never be one of those.
    /// </summary>
    public static string FromName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        var sb = new StringBuilder(name.Length);
        // Lower-casing before the lookup lets upper-case Cyrillic reach the table, which holds
        // lower-case keys only.
        string lowered = name.ToLowerInvariant();
        for (int i = 0; i < lowered.Length; i++)
        {
            char c = lowered[i];
            if (IsLowerAlphanumeric(c))
            {
                sb.Append(c);
                continue;
            }
            // A letter outside a–z, 0–9 and the table, such as an accented Latin one, becomes '-'
            // like any symbol; "Café Run" gives "caf-run".
            if (Cyrillic.TryGetValue(c, out string? tr))
            {
                sb.Append(tr);
                continue;
            }

            sb.Append('-');
        }

        // Collapsing first means truncation in Finish counts real characters, and "Мой  отчёт!"
        // becomes "moy-otchyot-" before its trailing hyphen is trimmed.
        string slug = Collapse(sb.ToString());
        return Finish(slug, MaxSlugLength);
    }

    /// <summary>
    /// Whether <paramref name="id"/> is an acceptable workflow identifier : matches
    /// <c>^[a-z0-9][a-z0-9-]{0,62}$</c> and isn't a name <c>Zensavex.Domain.Validation.FolderPathRules</c>
    /// reserves for a tool's own config or lock file.
    /// </summary>
    public static bool IsValidId(string? id)
    {
        if (string.IsNullOrEmpty(id) || id.Length > MaxIdLength)
        {
            return false;
        }
        // The first character must be a letter or digit, so an id starting with '-' is refused
        // even though '-' is allowed later.
        if (!IsLowerAlphanumeric(id[0]))
        {
            return false;
        }
        foreach (char c in id)
        {
            if (!IsLowerAlphanumeric(c) && c != '-')
            {
                return false;
            }
        }

        // The reserved check runs last, on an id already known to match the pattern.
        return !IsReserved(id);
    }

    /// <summary>
    /// Appends "-<paramref name="number"/>" for the de-duplication suffix used by
    /// <c>WorkflowLibraryService.CreateAsync</c>, trimming <paramref name="slug"/> first when
    /// needed since the slug must never exceed <see cref="MaxIdLength"/>. A trimmed slug can't
    /// end with '-' before the suffix, so no double hyphen appears in the result.
    /// </summary>
    internal static string Numbered(string slug, int number)
    {
        string suffix = "-" + number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // With slug of 63 characters and number 12, the suffix "-12" is 3 long, so the slug is cut
        // to 60 and any trailing hyphen is dropped before appending.
        string trimmedSlug = slug.Length + suffix.Length > MaxIdLength
            ? slug[..(MaxIdLength - suffix.Length)].TrimEnd('-')
            : slug;
        return Finish(trimmedSlug + suffix, MaxIdLength);
    }

    /// <summary>Whether <paramref name="stem"/> would collide with a tool's own config or lock file.</summary>
    private static bool IsReserved(string stem) =>
        FolderPathRules.Validate(stem + ".workflow.yaml", true) is not null;

    /// <summary>Truncates, trims edge hyphens, falls back to <see cref="Fallback"/> on empty input.</summary>
    private static string Finish(string slug, int maxLength)
    {
        if (slug.Length > maxLength)
        {
            slug = slug[..maxLength];
        }

        // Trimming after truncation removes a hyphen the cut may have exposed at the end.
        slug = slug.Trim('-');
        // The suffix is added after truncation, so a reserved slug can end up longer than
        // maxLength by the suffix's nine characters.
        return slug.Length == 0 ? Fallback : IsReserved(slug) ? slug + ReservedSuffix : slug;
    }

    /// <summary>Collapses runs of consecutive hyphens to a single one and drops leading ones.</summary>
    private static string Collapse(string text)
    {
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            // A hyphen is skipped when the output is empty or already ends with one, which drops
            // leading hyphens but can keep one trailing hyphen.
            if (text[i] == '-' && (sb.Length == 0 || sb[^1] == '-'))
            {
                continue;
            }

            sb.Append(text[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Only ASCII lower-case is accepted; char.IsLetterOrDigit would let Unicode letters through.
    /// </summary>
    private static bool IsLowerAlphanumeric(char c) =>
        (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9');
}
