/*
 * Turns tab-separated tag lines into TagInfo records, in input order. Each line holds six fields:
 * name, object type, object SHA, peeled SHA, date and subject.
 */
using System.Globalization;

using Zensavex.Domain.Dto;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Git;

public static class TagListParser
{
    public static IReadOnlyList<TagInfo> Parse(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return Array.Empty<TagInfo>();
        }

        List<TagInfo> infos = [];
        // Lines with fewer than six fields are skipped, and extra fields are ignored. A trailing
        // \r is removed by the Trim calls below.
        foreach (string line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = line.Split('\t');
            if (parts.Length < 6)
                continue;

            string name = parts[0].Trim();
            string objectType = parts[1].Trim();
            string objectSha = parts[2].Trim();
            string peeledSha = parts[3].Trim();
            string dateRaw = parts[4].Trim();
            string subject = parts[5].Trim();

            // An annotated tag names a tag object, so its peeled SHA is preferred as the target.
            // Lightweight tags, or annotated tags with an empty peeled field, use the object SHA.
            bool annotated = string.Equals(objectType, "tag", StringComparison.Ordinal);

            string targetShaRaw = annotated && !string.IsNullOrEmpty(peeledSha)
                ? peeledSha
                : objectSha;

            DateTimeOffset? date = null;
            // A date without an offset is taken as UTC. An unparseable or empty date leaves
            // CreatedAt null, and an empty subject also becomes null.
            if (DateTimeOffset.TryParse(dateRaw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset parsed))
            {
                date = parsed;
            }

            infos.Add(new TagInfo(
                Name: name,
                IsAnnotated: annotated,
                TargetSha: new Sha(targetShaRaw),
                CreatedAt: date,
                Subject: string.IsNullOrEmpty(subject) ? null : subject));
        }

        return infos;
    }
}
