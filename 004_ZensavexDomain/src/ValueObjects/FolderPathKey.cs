using System.Text;

using Zensavex.Domain.Validation;

namespace Zensavex.Domain.ValueObjects;

/// <summary>
/// A path under an opened folder, relative to it and in canonical form.
/// </summary>
/// <remarks>
/// <para>
/// The canonical form is what makes two spellings of one place the same key. Separators are
/// slashes, and the form is Unicode Normalization Form C, so a name Finder spells in decomposed
/// form and a name Explorer spells in composed form are one entry rather than two.
/// </para>
/// <para>
/// Case is not part of the form, because whether two names differ in case is a property of the
/// file system under them.
/// </para>
/// </remarks>
public readonly record struct FolderPathKey : IEquatable<FolderPathKey>
{
    private readonly string _value;

    /// <summary>The folder itself.</summary>
    public static readonly FolderPathKey Root;

    /// <summary>
    /// Only TryFrom and Append construct keys, so a stored value is always already NFC with slash
    /// separators.
    /// </summary>
    private FolderPathKey(string value) => _value = value;

    /// <summary>The path in its canonical form.</summary>
    /// <remarks>Default-constructed, this is the folder itself rather than being null.</remarks>
    public string Value => _value ?? string.Empty;

    /// <summary>Whether this key names the folder itself rather than something beneath it.</summary>
    public bool IsRoot => Value.Length == 0;

    /// <summary>The components from the root down. Empty for the root itself.</summary>
    public IReadOnlyList<string> Components
        => IsRoot ? Array.Empty<string>() : Value.Split('/');

    /// <summary>Makes a key from a folder-relative path, or says which rule it breaks.</summary>
    public static FolderPathKey From(string relativePath)
    {
        if (!TryFrom(relativePath, out var key, out var reason))
        {
            throw new ArgumentException(reason, nameof(relativePath));
        }

        return key;
    }

    /// <summary>
    /// Makes a key from a folder-relative path without naming the folder. Callers that have the
    /// folder check containment afterwards with <see cref="FolderPathComparer"/>.
    /// </summary>
    public static bool TryFrom(string? relativePath, out FolderPathKey key, out string? reason)
    {
        key = Root;
        // Backslashes are separators only on Windows; elsewhere they are legal file name
        // characters and are left for the structural rules.
        if (relativePath is not null && OperatingSystem.IsWindows())
        {
            relativePath = relativePath.Replace('\\', '/');
            // A drive prefix such as "C:" or "c:/x" is absolute on Windows even without a leading
            // slash.
            if (relativePath.Length >= 2 && relativePath[1] == ':' && char.IsAsciiLetter(relativePath[0]))
            {
                reason = "The path must be relative to the folder.";
                return false;
            }
        }

        // Runs on the slash form, so the rules see the same separators on every platform.
        reason = FolderPathRules.StructuralReason(relativePath);
        if (reason is not null)
        {
            return false;
        }

        string canonical;
        try
        {
            // Null was refused by the structural rules, so the null-forgiving operator holds.
            canonical = relativePath!.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            // Not valid Unicode (an unpaired surrogate).
            reason = "The name isn't valid Unicode.";
            return false;
        }

        // "e" plus combining acute and the single "é" become the same key here.
        key = new FolderPathKey(canonical);
        return true;
    }

    /// <summary>
    /// This path with a relative path appended beneath it.
    /// </summary>
    /// <param name="relativePath">The path to append, relative to this one.</param>
    public FolderPathKey Append(string relativePath)
    {
        var added = From(relativePath);
        // The appended path is checked on its own, so it cannot climb out of this one; appending
        // to Root returns it unchanged.
        return IsRoot ? added : new FolderPathKey(Value + "/" + added.Value);
    }

    /// <summary>
    /// Ordinal and case-sensitive; a case-insensitive disk needs FolderPathComparer in sets and
    /// dictionaries.
    /// </summary>
    public bool Equals(FolderPathKey other) => string.Equals(Value, other.Value, StringComparison.Ordinal);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    public override string ToString() => Value;
}
