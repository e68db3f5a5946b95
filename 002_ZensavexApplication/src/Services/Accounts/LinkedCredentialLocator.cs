namespace Zensavex.Application.Services.Accounts;

/// <summary>The Zensavex-owned form of a <c>link:</c> locator.</summary>
/// <remarks>
/// <para>
/// Providers adopt this at different times and the field is shared, so the two forms stay distinguishable:
/// an unadopted provider's locator does not carry <see cref="Prefix"/> and is resolved by its own code as
/// before, and a locator that does not parse as this shape is not Zensavex's to read at all.
/// </para>
/// <para>
/// <b>Parameters are ordered and compared as written</b> (<see cref="Equals"/>, which the secret cache's
/// key also uses): two locators that name the same source but hold different parameters are different
/// credentials, so sorting them would blur a distinction that is already drawn.
/// </para>
/// </remarks>
public sealed class LinkedCredentialLocator : IEquatable<LinkedCredentialLocator>
{
    /// <summary>The source when a tool has no place of its own to be.</summary>
    public static class Sources
    {
        /// <summary>GitHub CLI (<c>gh auth</c>).</summary>
        public const string Gh = "gh";
        /// <summary>GitLab CLI (<c>glab auth</c>).</summary>
        public const string Glab = "glab";
        /// <summary>Azure CLI (<c>az account</c>).</summary>
        public const string Az = "az";
        /// <summary>Atlassian CLI (<c>jira-cli</c>).</summary>
        public const string JiraCli = "jira-cli";
        /// <summary>go-jira (<c>~/.jira.d</c>), which predates jira-cli and shares its object model.</summary>
        public const string GoJira = "go-jira";
        /// <summary>Linear CLI.</summary>
        public const string LinearCli = "linear-cli";
        /// <summary>An environment variable of the Zensavex process.</summary>
        public const string Env = "env";
        /// <summary>The server registered in Claude Code's MCP configuration.</summary>
        public const string Mcp = "mcp";
    }

    /// <summary>Marks a credential reference that belongs to Zensavex.</summary>
    public const string Prefix = "link:";

    /// <summary>A practical ceiling on a locator: enough for a file path and a server name, not an invitation to store data in one.</summary>
    public const int MaxLength = 200;

    /// <remarks>What string form is supposed to be cannot drift from what a pair of references compares as equal.</remarks>
    private readonly KeyValuePair<string, string>[] _parameters;
    /// <summary>
    /// The canonical text, built once; equality, hashing and ToString all use it, so they cannot
    /// disagree.
    /// </summary>
    private readonly string _text;

    private LinkedCredentialLocator(string source, KeyValuePair<string, string>[] parameters)
    {
        Source = source;
        _parameters = parameters;

        // Values are percent-escaped but names are not, since Create and TryParse only admit names
        // made of lowercase letters, digits and '-'.
        System.Text.StringBuilder text = new System.Text.StringBuilder(Prefix).Append(source);
        for (var i = 0; i < parameters.Length; i++)
        {
            // Example: source gh with host=a b gives "link:gh?host=a%20b".
            text.Append(i == 0 ? '?' : '&').Append(parameters[i].Key).Append('=').Append(Uri.EscapeDataString(parameters[i].Value));
        }

        _text = text.ToString();
    }

    /// <summary>The tool the credential is read from.</summary>
    public string Source { get; }

    /// <summary>The parameters, in the order they were written.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Parameters => _parameters;

    /// <summary>The value for a parameter, with the same ordinal case-sensitive lookup as the rest of this.</summary>
    public string? this[string name]
    {
        get
        {
            foreach (KeyValuePair<string, string> parameter in _parameters)
            {
                // The first matching name wins, so a repeated name only ever returns its first
                // value here.
                if (string.Equals(parameter.Key, name, StringComparison.Ordinal))
                {
                    return parameter.Value;
                }
            }

            return null;
        }
    }

    /// <summary>Where the credential is kept, phrased for a person rather than as a string someone would type.</summary>
    /// <remarks>
    /// The account settings surface names this in a short line without implying Zensavex did anything, so a
    /// reference that is enough to read a token is never printed in full through the surface either.
    /// </remarks>
    public string DisplaySource => Source switch
    {
        Sources.Env => this["name"] ?? "an environment variable",
        Sources.Mcp => "an MCP config",
        _ => Source,
    };

    /// <summary>Builds a locator from a source and its parameters, so the canonical text is never assembled by hand.</summary>
    /// <exception cref="ArgumentException">
    /// Either word is empty, uses characters outside lowercase ASCII letters, digits and <c>-</c>, or a
    /// parameter is.
    /// </exception>
    public static LinkedCredentialLocator Create(string source, params (string Name, string Value)[] parameters)
    {
        // Source and names share the word rule: 1 to 32 characters, starting with a lowercase
        // letter.
        if (!IsWord(source))
        {
            throw new ArgumentException("A source is a lowercase word.", nameof(source));
        }

        var kept = new List<KeyValuePair<string, string>>();
        foreach ((var name, var value) in parameters)
        {
            if (!IsWord(name))
            {
                throw new ArgumentException("A parameter name is a lowercase word.", nameof(parameters));
            }

            // An empty value is an absent parameter. Recording it would let two locators that mean the
            // same source be unequal only because one carried the blank forms another omitted.
            if (!string.IsNullOrEmpty(value))
            {
                kept.Add(new KeyValuePair<string, string>(name, value));
            }
        }

        // The parameter order is kept as passed; two calls with the same pairs in another order
        // produce unequal locators.
        return new LinkedCredentialLocator(source, kept.ToArray());
    }

    /// <summary>Whether the reference belongs to Zensavex at all, before deciding whether it is well formed.</summary>
    public static bool IsLocator(string? credentialRef) => credentialRef is not null && credentialRef.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>Parses the reference, or returns <c>null</c> when it is not one this release can read.</summary>
    /// <remarks>
    /// Ambiguous forms are not tolerated here: a locator that two spellings could come from would splinter
    /// <see cref="ToString"/> and with it every comparison and cache key built from it. Whose credential is
    /// named lives in the account record, under the provider discriminator the reference cannot also carry,
    /// so nothing is lost by refusing the spelling-dependent forms.
    /// </remarks>
    public static LinkedCredentialLocator? TryParse(string? credentialRef)
    {
        if (!IsLocator(credentialRef))
        {
            return null;
        }

        // Everything after the first '?' is the query, so a source can never contain '?'.
        var remainder = credentialRef![Prefix.Length..];
        var queryStart = remainder.IndexOf('?');
        var source = queryStart < 0 ? remainder : remainder[..queryStart];
        if (!IsWord(source))
        {
            return null;
        }

        var parameters = new List<KeyValuePair<string, string>>();
        if (queryStart >= 0)
        {
            var query = remainder[(queryStart + 1)..];
            foreach (var pair in query.Split('&'))
            {
                var separator = pair.IndexOf('=');
                // A pair with no '=', or one starting with '=', rejects the whole reference rather
                // than skipping that pair.
                if (separator <= 0)
                {
                    return null;
                }

                var name = pair[..separator];
                if (!IsWord(name))
                {
                    return null;
                }

                string value;
                try
                {
                    value = Uri.UnescapeDataString(pair[(separator + 1)..]);
                }
                catch (UriFormatException)
                {
                    return null;
                }

                // Create drops empty values, so an empty one here could never round-trip to the
                // same text.
                if (value.Length == 0)
                {
                    return null;
                }

                parameters.Add(new KeyValuePair<string, string>(name, value));
            }
        }

        LinkedCredentialLocator locator = new(source, parameters.ToArray());
        // Rebuilding and comparing rejects every alternative spelling in one place, such as
        // uppercase escapes or escaping a character the builder leaves as is.
        if (!string.Equals(locator._text, credentialRef, StringComparison.Ordinal))
        {
            // Accepting a non-canonical spelling would register two credentials for one account under
            // two keys, and drop one the next time the reference is assembled and stored.
            return null;
        }

        return locator;
    }

    private static bool IsWord(string value)
    {
        // The 32-character cap keeps any single word short, separately from the locator's
        // MaxLength.
        if (string.IsNullOrEmpty(value) || value.Length > 32 || !char.IsAsciiLetterLower(value[0]))
        {
            return false;
        }

        foreach (var c in value)
        {
            if (!char.IsAsciiLetterLower(c) && !char.IsAsciiDigit(c) && c != '-')
            {
                return false;
            }
        }

        return true;
    }

    /// <inheritdoc />
    public override string ToString() => _text;

    /// <inheritdoc />
    public bool Equals(LinkedCredentialLocator? other) => other is not null && string.Equals(_text, other._text, StringComparison.Ordinal);

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as LinkedCredentialLocator);

    /// <inheritdoc />
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(_text);
}
