using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Git;

/// <summary>
/// Parses `git submodule status` output:
///   ` <sha> <path>` initialized, recorded commit matches the submodule's checked-out HEAD
///   `-<sha> <path>` not yet initialized
///   `+<sha> <path>` recorded commit differs from the submodule's checked-out HEAD
///   `U<sha> <path>` merge conflict inside submodule
/// A trailing `(description)` may follow the path; it is split off.
/// </summary>
public static class SubmoduleStatusParser
{
    public static IReadOnlyList<SubmoduleInfo> Parse(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return [];
        }

        var list = new List<SubmoduleInfo>();
        foreach (var raw in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0)
            {
                continue;
            }

            // Any other prefix, including a space, counts as Normal, and that first character is
            // dropped even if it is a sha digit.
            var prefix = line[0];
            var state = prefix switch
            {
                '-' => SubmoduleState.Uninitialized,
                '+' => SubmoduleState.OutOfDate,
                'U' => SubmoduleState.Conflict,
                _ => SubmoduleState.UpToDate,
            };
            var rest = line[1..].TrimStart();

            // <sha> <space> <path> [(<desc>)]
            var firstSpace = rest.IndexOf(' ');
            if (firstSpace <= 0)
            {
                continue;
            }

            var sha = rest[..firstSpace];
            var afterSha = rest[(firstSpace + 1)..].Trim();

            string? description = null;
            string pathAndMaybeDesc = afterSha;
            if (pathAndMaybeDesc.EndsWith(')'))
            {
                var openParen = pathAndMaybeDesc.LastIndexOf('(');
                // openParen > 0 means a path that is wholly in parentheses is kept as the path.
                if (openParen > 0)
                {
                    description = pathAndMaybeDesc[(openParen + 1)..^1];
                    pathAndMaybeDesc = pathAndMaybeDesc[..openParen].Trim();
                }
            }

            var path = pathAndMaybeDesc;
            if (path.Length == 0)
            {
                continue;
            }

            // An empty description "()" becomes null.
            list.Add(new SubmoduleInfo(path, new Sha(sha), string.IsNullOrEmpty(description) ? null : description, state));
        }

        return list;
    }
}
