namespace Zensavex.Domain.Enums;

// Provider-agnostic merge strategy the merge gear sends on accept. Each
// adapter translates this to its native vocabulary (GitHub
// merge_method = merge | squash | rebase; AzDO MergeStrategy =
// noFastForward | squash | rebase) and rejects an unsupported value
// with ValidationException before the HTTP call.
public enum PrMergeStrategy
{
    /// <summary>
    /// Merge is zero, so an unset strategy reads as Merge.
    /// </summary>
    Merge = 0,
    Squash = 1,
    Rebase = 2
}
