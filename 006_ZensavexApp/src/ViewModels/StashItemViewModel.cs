/*
 * Wraps a StashEntry for display by copying its fields once and building a one-line label from its
 * ref, short SHA, message and local creation time.
 */
using Zensavex.Domain.Dto;

namespace Zensavex.App.ViewModels;

public sealed class StashItemViewModel
{
    public int Index { get; }
    public string Ref { get; }
    public string Sha { get; }
    public string Message { get; }
    public DateTimeOffset CreatedAt { get; }

    public string ShortSha { get; }

    /// <summary>
    /// Converted to the machine's local time zone on every read.
    /// </summary>
    public string CreatedAtLocal => CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    public string DisplayLabel => $"{Ref}  {ShortSha}: {Message}  ({CreatedAtLocal})";

    public StashItemViewModel(StashEntry entry)
    {
        Index = entry.Index;
        Ref = entry.Ref;
        // The Sha value is cast explicitly to string, while its Short form is stored separately
        // for the label.
        Sha = (string)entry.Sha;
        ShortSha = entry.Sha.Short;
        Message = entry.Message;
        CreatedAt = entry.CreatedAt;
    }
}
