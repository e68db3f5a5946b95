using Zensavex.Domain.Dto;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Git;

/// <summary>
/// Parses <c>git log --format=%H%x09%G?</c> output for signature trust level.
/// </summary>
/// <remarks>
/// Values from <c>gpg-interface.c</c>: G good, B bad, U good-but-untrusted,
/// X good-but-expired, Y good-from-expired-key, R good-from-revoked-key,
/// E cannot check (missing key), N no signature. A missing status defaults to N
/// so verification is never fabricated.
/// </remarks>
public static class SignatureStatusParser
{
    /// <summary>
    /// Returns rows in input order. Lines with an empty sha are skipped, and the status is never
    /// checked against the known letters.
    /// </summary>
    public static IReadOnlyList<CommitSignatureStatus> Parse(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return [];
        }

        var list = new List<CommitSignatureStatus>();
        foreach (var raw in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0)
            {
                continue;
            }

            var tabIndex = line.IndexOf('\t');
            string sha;
            char status;
            if (tabIndex < 0)
            {
                // Some producers may emit just "<sha>" when the format string drifts;
                // default to N (no signature) so the UI shows no label rather than a crash.
                sha = line.Trim();
                status = 'N';
            }
            else
            {
                sha = line[..tabIndex].Trim();
                var statusPart = line[(tabIndex + 1)..].Trim();
                // An empty status is read as N (no signature).
                status = statusPart.Length > 0 ? statusPart[0] : 'N';
            }

            if (sha.Length == 0)
            {
                continue;
            }

            // Sha is built straight from the trimmed text; whatever Sha does with odd input
            // decides the outcome.
            list.Add(new CommitSignatureStatus(new Sha(sha), status));
        }

        return list;
    }
}
