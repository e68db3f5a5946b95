using System.Collections.Immutable;
using System.Globalization;

using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Format
{
    /// <summary>
    /// The shape and borders of a workflow's reply channel, as plain reads of the projection.
    /// </summary>
    ///
    /// <remarks>
    ///
    /// The borders, exactly as they are enforced (and as the error messages name them):
    ///
    ///  -- destination     . reply.destinations is a sequence of mappings { origin, pathPrefix, network }
    ///  -- origin          . https only, host and an optional port, no user info, and nothing after the
    ///                      authority: https://example.com, https://localhost:8080 (and https://[::1] / [::1]:8080)
    ///  -- path prefix     . an absolute path: it starts with /, a trailing / marks a directory, and it holds no
    ///                      backslash, escaped slash or dot, no query or fragment, and no empty, . or .. segment
    ///  -- doUrl           . reply.defaultUrl
    ///  -- schema from the request .
    ///                      reply.schemaFromRequest: a plain true turns it on
    ///
    /// Every URL a request hands over is matched against the destination list, textually -- never resolved: a
    /// destination must hold its origin and a path under its prefix.
    ///
    /// </remarks>
    public static class WorkflowReplyRules
    {
        /// <summary>
        /// The public network of a destination.
        /// </summary>
        public const string Public = "public";

        /// <summary>
        /// The private network of a destination.
        /// </summary>
        public const string Private = "private";

        /// <summary>
        /// What is wrong with an origin, or none when it is an origin.
        /// </summary>
        ///
        /// <remarks>
        /// The origin must be written exactly in its serialized form: scheme "://" host [ ":" port ], with the host
        /// lower case, an IPv6 host in brackets, and the scheme's default port left out.
        /// </remarks>
        ///
        /// <param name="origin">The origin.</param>
        ///
        /// <returns>The problem to tell the author, or null when the text is an origin.</returns>
        public static string OriginProblem(string origin)
        {
            if (string.IsNullOrWhiteSpace(origin))
                return "A destination needs an origin, such as https://example.com.";

            if (!Uri.TryCreate(origin, UriKind.Absolute, out Uri uri)
                || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
            {
                return $"“{origin}” is no https origin: write it as https://host or https://host:port.";
            }
            if (uri.UserInfo.Length > 0)
                return $"“{origin}” carries user info: an origin is the scheme, the host and the port only.";

            if (!string.Equals(CanonicalOrigin(uri), origin, StringComparison.Ordinal))
            {
                return "Write the origin exactly as https://host[:port], lower case and without a path: "
                       + $"“{CanonicalOrigin(uri)}”.";
            }
            return null;
        }

        /// <summary>
        /// What is wrong with a path prefix, or none when it is a path prefix.
        /// </summary>
        ///
        /// <remarks>
        /// The other border: an absolute path -- it starts with /, and a trailing / marks a directory -- that holds
        /// no backslash, escaped slash or dot, no query or fragment, and no empty, . or .. segment.
        /// </remarks>
        ///
        /// <param name="prefix">The path prefix.</param>
        ///
        /// <returns>The problem to tell the author, or null when the text is a path prefix.</returns>
        public static string PathPrefixProblem(string prefix)
        {
            if (string.IsNullOrEmpty(prefix))
                return "A destination needs a path prefix, such as /hooks/zensavex/.";

            // PathProblem drops the first character and assumes it is /, so the leading / is
            // checked first.
            if (prefix[0] != '/')
                return $"The path prefix “{prefix}” must start with /.";

            string problem = PathProblem(prefix, allowTrailingSlash: true);
            // The problems PathProblem returns are sentence fragments that finish the message
            // after the prefix.
            return problem is null ? null : $"The path prefix “{prefix}” {problem}.";
        }

        /// <summary>
        /// The destinations of a trigger, read raw off the projection.
        /// </summary>
        ///
        /// <remarks>
        /// An absence, a non-mapping reply and a non-mapping entry read as "no destination".
        /// </remarks>
        ///
        /// <param name="trigger">The trigger node.</param>
        ///
        /// <returns>The destinations, empty when the trigger offers no reply channel.</returns>
        public static ImmutableArray<WorkflowReplyDestination> DestinationsOf(WorkflowNode trigger)
        {
            ArgumentNullException.ThrowIfNull(trigger);

            // A missing reply, a reply that is not a mapping, or destinations that are not a
            // sequence all end in null here.
            YamlSequence sequence = (trigger.Get("reply") as YamlMapping)?.Get("destinations") as YamlSequence;

            if (sequence is null)
                return ImmutableArray<WorkflowReplyDestination>.Empty;

            ImmutableArray<WorkflowReplyDestination>.Builder builder = ImmutableArray.CreateBuilder<WorkflowReplyDestination>();

            foreach (YamlItem item in sequence.Items)
            {
                // Entries that are not mappings are skipped silently, never reported.
                if (item.Value is not YamlMapping mapping)
                    continue;

                // A missing origin or prefix becomes an empty string that fails its border at
                // match time, so such an entry is skipped. A missing network defaults to public.
                builder.Add(new WorkflowReplyDestination(
                    Text(mapping, "origin") ?? "",
                    Text(mapping, "pathPrefix") ?? "",
                    Text(mapping, "network") ?? Public));
            }

            return builder.ToImmutable();
        }

        /// <summary>
        /// The doUrl the trigger's reply holds, or none when the trigger holds none.
        /// </summary>
        ///
        /// <param name="trigger">The trigger node.</param>
        ///
        /// <returns>The default URL, or null when there is none.</returns>
        public static string DefaultUrlOf(WorkflowNode trigger)
        {
            ArgumentNullException.ThrowIfNull(trigger);

            YamlMapping reply = trigger.Get("reply") as YamlMapping;
            return reply is null ? null : Text(reply, "defaultUrl");
        }

        /// <summary>
        /// Whether a webhook holds the switch demanding its request's response schema.
        /// </summary>
        ///
        /// <remarks>
        /// Only a plain scalar written as true turns it on. An absence, another value and a quoted "true" all read
        /// as off.
        /// </remarks>
        ///
        /// <param name="trigger">The trigger node.</param>
        ///
        /// <returns>Whether the switch is on.</returns>
        public static bool SchemaFromRequest(WorkflowNode trigger)
        {
            ArgumentNullException.ThrowIfNull(trigger);

            YamlMapping reply = trigger.Get("reply") as YamlMapping;
            YamlScalar scalar = reply?.Get("schemaFromRequest") as YamlScalar;
            // The comparison is ordinal, so True or TRUE also read as off, and IsPlain excludes a
            // quoted "true".
            return scalar is not null && scalar.IsPlain && scalar.Value is "true";
        }

        /// <summary>
        /// Matches a URL against the destination borders, or says what is wrong with it.
        /// </summary>
        ///
        /// <remarks>
        /// Nothing is resolved, joined or canonicalized: http, user info, a fragment and a path with dot segments,
        /// an escaped separator or a backslash fail by the textual borders of <see cref="PathPrefixProblem"/>.
        /// </remarks>
        ///
        /// <param name="destinations">The destinations read off the definition.</param>
        /// <param name="url">The URL the request runs at.</param>
        /// <param name="problem">What is wrong, when nothing matches.</param>
        ///
        /// <returns>The matching destination, or null.</returns>
        public static WorkflowReplyDestination Match(
            IReadOnlyList<WorkflowReplyDestination> destinations, string url, out string problem)
        {
            ArgumentNullException.ThrowIfNull(destinations);

            // Whitespace-only text is refused before parsing.
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                problem = "It is no absolute URL.";
                return null;
            }
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
            {
                problem = "Only https is allowed.";
                return null;
            }

            // Uri.AbsolutePath would already have removed dot segments and turned backslashes into
            // slashes, so the path is cut from the raw text and checked as written.
            string path = RawPathOf(url);

            // The raw authority is checked as well, so an @ anywhere before the path fails even
            // when the parsed Uri reports no user info.
            if (uri.UserInfo.Length > 0 || AuthorityOf(url).Contains('@', StringComparison.Ordinal))
            {
                problem = "A URL with user info is not allowed.";
                return null;
            }
            if (url.Contains('#', StringComparison.Ordinal))
            {
                problem = "A URL with a fragment is not allowed.";
                return null;
            }
            if (path.Length is 0 || path[0] != '/' || PathProblem(path, allowTrailingSlash: true) is not null)
            {
                problem = "Its path is not a plain path (no %2F, %2E, \\, ., .. or empty segment).";
                return null;
            }

            string origin = CanonicalOrigin(uri);

            foreach (WorkflowReplyDestination destination in destinations)
            {
                // Destinations are read raw, so each is checked again here; an invalid origin,
                // prefix or network skips that entry rather than failing the match.
                if (OriginProblem(destination.Origin) is not null
                    || PathPrefixProblem(destination.PathPrefix) is not null
                    || destination.Network is not (Public or Private))
                {
                    continue;
                }

                if (string.Equals(destination.Origin, origin, StringComparison.Ordinal)
                    && UnderPrefix(path, destination.PathPrefix))
                {
                    problem = null;
                    return destination;
                }
            }

            problem = "It is outside every reply destination of the workflow.";
            return null;

        }

        /// <summary>
        /// The serialized origin: scheme "://" host [ ":" port ], host lower case, IPv6 host bracketed.
        /// </summary>
        ///
        /// <remarks>
        /// No trailing slash, and the port is written only when it is not the scheme's default port.
        /// </remarks>
        ///
        /// <param name="uri">The absolute https URI.</param>
        ///
        /// <returns>The serialized origin.</returns>
        public static string CanonicalOrigin(Uri uri)
        {
            ArgumentNullException.ThrowIfNull(uri);

            // IdnHost gives the ASCII form of an international host, and lower-casing it lets
            // origins be compared ordinally.
            string host = uri.IdnHost.ToLowerInvariant();

            // Brackets are added only when IdnHost leaves them off, so an IPv6 origin always reads
            // [::1].
            if (uri.HostNameType == UriHostNameType.IPv6 && !host.StartsWith('['))
                host = $"[{host}]";

            // The default port 443 is left out, and any other port is formatted with the invariant
            // culture.
            return uri.IsDefaultPort
                ? $"{uri.Scheme}://{host}"
                : string.Create(CultureInfo.InvariantCulture, $"{uri.Scheme}://{host}:{uri.Port}");
        }

        /// <summary>
        /// The path the raw URL text holds, undecoded, so an escaped separator fails its border.
        /// </summary>
        ///
        /// <param name="url">The raw URL text.</param>
        ///
        /// <returns>The path, or empty when the text holds none.</returns>
        private static string RawPathOf(string url)
        {
            int schemeEnd = url.IndexOf("//", StringComparison.Ordinal);
            int pathStart = schemeEnd < 0 ? -1 : url.IndexOfAny(new[] { '/', '?', '#', '\\' }, schemeEnd + 2);

            if (pathStart < 0)
                return "";

            int cut = url.IndexOfAny(new[] { '?', '#' }, pathStart);
            return cut < 0 ? url[pathStart..] : url[pathStart..cut];
        }

        /// <summary>
        /// The text between the scheme delimiter and the path: the authority.
        /// </summary>
        ///
        /// <param name="url">The raw URL text.</param>
        ///
        /// <returns>The authority, empty when the text holds none.</returns>
        private static string AuthorityOf(string url)
        {
            int schemeEnd = url.IndexOf("//", StringComparison.Ordinal);

            if (schemeEnd < 0)
                return "";

            int pathStart = url.IndexOfAny(new[] { '/', '?', '#', '\\' }, schemeEnd + 2);
            // This uses the same boundary characters as RawPathOf, so authority and path meet at
            // one point.
            return pathStart < 0 ? url[(schemeEnd + 2)..] : url[(schemeEnd + 2)..pathStart];
        }

        /// <summary>
        /// What is wrong with a path under the borders of the channel, or none.
        /// </summary>
        ///
        /// <remarks>
        /// Shared by the prefix border and the URL match, so both hold one set of rules: no backslash, no escaped
        /// slash or dot, no query or fragment, and no empty, . or .. segment. A trailing slash (a directory prefix
        /// ends with one) is allowed exactly when asked.
        /// </remarks>
        ///
        /// <param name="path">The path, absolute.</param>
        /// <param name="allowTrailingSlash">Whether a trailing slash may end the path.</param>
        ///
        /// <returns>The problem to tell the author, or null when the path holds none.</returns>
        private static string PathProblem(string path, bool allowTrailingSlash)
        {
            if (path.Contains('\\', StringComparison.Ordinal))
                return "holds a backslash";

            // Escapes are matched ignoring case, since %2F and %2f decode alike.
            if (path.Contains("%2f", StringComparison.OrdinalIgnoreCase)
                || path.Contains("%2e", StringComparison.OrdinalIgnoreCase)
                || path.Contains("%5c", StringComparison.OrdinalIgnoreCase))
            {
                return "holds an escaped slash, dot or backslash";
            }

            if (path.Contains('?', StringComparison.Ordinal) || path.Contains('#', StringComparison.Ordinal))
                return "holds a query or a fragment";

            // /hooks/zensavex/ splits into hooks, zensavex and an empty last segment, and that
            // last segment is the trailing slash. / alone gives one empty segment.
            string[] segments = path[1..].Split('/');

            for (int index = 0; index < segments.Length; index++)
            {
                string segment = segments[index];

                // An empty segment is allowed only in last place and only when a trailing slash is
                // allowed, so //a and /a//b always fail.
                if (segment.Length is 0 && (!allowTrailingSlash || index != segments.Length - 1))
                    return "holds an empty segment";

                if (segment is "." or "..")
                    return "holds a . or .. segment";
            }

            return null;
        }

        /// <summary>
        /// Whether a path sits under a prefix.
        /// </summary>
        ///
        /// <param name="path">The path, absolute.</param>
        /// <param name="prefix">The prefix, absolute.</param>
        ///
        /// <returns>True when the path is under the prefix.</returns>
        private static bool UnderPrefix(string path, string prefix)
        {
            // A prefix ending in / is itself the boundary: everything under its directory matches.
            if (prefix.EndsWith('/'))
                return path.StartsWith(prefix, StringComparison.Ordinal);

            // Without a trailing slash, the prefix must end on a segment boundary: /hooks matches
            // /hooks and /hooks/a but not /hooksx.
            return string.Equals(path, prefix, StringComparison.Ordinal) || path.StartsWith(prefix + "/", StringComparison.Ordinal);
        }

        /// <summary>
        /// The text of a scalar child, or null when the scalar is an absence or the key is missing.
        /// </summary>
        ///
        /// <param name="mapping">The mapping.</param>
        /// <param name="key">The key.</param>
        ///
        /// <returns>The text, null otherwise.</returns>
        private static string Text(YamlMapping mapping, string key)
        {
            YamlScalar scalar = mapping.Get(key) as YamlScalar;
            // An absent scalar reads the same as a missing key.
            return scalar is null || scalar.IsAbsent ? null : scalar.Value;
        }
    }
}
