using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A display wrapper around a coauthor's name and email. Derived from the raw definition by Name and Email.
/// </summary>
public class CoauthorEntryViewModel : ObservableObject
{
    /// <summary>Initialises with the raw definition split into Name and Email.</summary>
    public CoauthorEntryViewModel(string name, string email)
    {
        Name = name;
        Email = email;
    }

    /// <summary>The author's name (left segment of the raw definition).</summary>
    public string Name { get; }

    /// <summary>The author's email address (right segment between the angle brackets).</summary>
    public string Email { get; }

    /// <summary>The formatted display string, e.g. "Alice Example &lt;alice@example.com&gt;".</summary>
    public string Display => Name + " <" + Email + ">";

    /// <summary>The full Co-authored-by trailer line for this coauthor.</summary>
    public string Trailer => $"Co-authored-by: {Name} <{Email}>";

    /// <summary>
    /// Parses the raw definition into an entry. Returns false with a message when malformed.
    /// </summary>
    public static bool TryParse(string raw, [NotNullWhen(true)] out CoauthorEntryViewModel? entry, out string? error)
    {
        entry = null;
        error = null;
        // The last '<' and '>' are used, so a name that itself contains angle brackets still
        // parses; "A <x> <b@c>" gives name "A <x>" and email "b@c".
        var lt = raw.LastIndexOf('<');
        var gt = raw.LastIndexOf('>');
        // gt must be at least lt + 2 so there is at least one character between the brackets; a
        // '>' before the '<' also fails here.
        if (lt < 0 || gt < 0 || gt <= lt + 1)
        {
            error = "Expected format: Name <email@example.com>";
            return false;
        }

        // Any text after the closing '>' is ignored.
        var name = raw[..lt].Trim();
        var email = raw[(lt + 1)..gt].Trim();
        if (name.Length == 0)
        {
            error = "Name is required.";
            return false;
        }

        // The '@' must not be the first character; this is a loose shape check, not full address
        // validation.
        if (email.Length == 0 || email.IndexOf('@') <= 0)
        {
            error = "A valid email is required.";
            return false;
        }

        entry = new CoauthorEntryViewModel(name, email);
        return true;
    }
}
