/*
 * Holds one co-author's name and email and renders them either for display or as a commit trailer
 * line. TryParse turns typed text into an entry, reporting failure through its error message
 * rather than throwing.
 */
using System.Diagnostics.CodeAnalysis;

using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>A single co-author piece of information (name and email) with a <c>Name &lt;email&gt;</c> display.</summary>
public class CoauthorEntryViewModel : ObservableObject
{
    public string Name { get; }
    public string Email { get; }

    public CoauthorEntryViewModel(string name, string email)
    {
        this.Name = name;
        this.Email = email;
    }

    public string Display => $"{this.Name} <{this.Email}>";

    /// <summary>The trailer entry, e.g. <c>Co-authored-by: Name &lt;email@example.com&gt;</c>.</summary>
    public string Trailer => $"Co-authored-by: {this.Name} <{this.Email}>";

    /// <summary>Parses <c>Name &lt;email@example.com&gt;</c> into a co-author entry.</summary>
    public static bool TryParse(string raw, [NotNullWhen(true)] out CoauthorEntryViewModel? entry, out string? error)
    {
        entry = null;
        error = null;
        // Both brackets are found by their last occurrence, so in "A <x> B <b@c>" the email is
        // "b@c" and the name is "A <x> B". Any text after the final ">" is ignored.
        var open = raw.LastIndexOf('<');
        var close = raw.LastIndexOf('>');
        // This also rejects empty brackets "<>" and a ">" that comes before "<".
        if (open < 0 || close < 0 || close <= open + 1)
        {
            error = "Expected format: Name <email@example.com>";
            return false;
        }
        var name = raw[..open].Trim();
        var email = raw[(open + 1)..close].Trim();
        if (name.Length == 0)
        {
            error = "Name is required.";
            return false;
        }
        // An "@" at index 0 fails, so "@x" is rejected while "a@x" passes.
        if (email.Length == 0 || email.IndexOf('@') <= 0)
        {
            error = "A valid email is required.";
            return false;
        }
        entry = new CoauthorEntryViewModel(name, email);
        return true;
    }
}
