using System.Text.RegularExpressions;

namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

internal static class KnownHosts
{
    /// <summary>
    /// Public developer infrastructure that stays verbatim; collapsing these names
    /// would wreck debugging. Hosts match case-insensitively.
    /// </summary>
    private static readonly HashSet<string> Public = new(StringComparer.OrdinalIgnoreCase)
    {
        // Code hosting
        "github.com", "api.github.com", "codeload.github.com", "uploads.github.com",
        "gist.github.com", "docs.github.com",
        "raw.githubusercontent.com", "objects.githubusercontent.com",
        "gitlab.com", "bitbucket.org",
        "dev.azure.com", "ssh.dev.azure.com", "vs-ssh.visualstudio.com", "app.vssps.visualstudio.com",

        // Issue tracking
        "linear.app", "api.linear.app", "uploads.linear.app",

        // AI providers and tools
        "anthropic.com", "api.anthropic.com", "console.anthropic.com", "statsig.anthropic.com",
        "claude.ai", "claude.com",
        "openai.com", "api.openai.com", "chatgpt.com",
        "opencode.ai", "models.dev",

        // Package registries
        "nuget.org", "api.nuget.org",
        "registry.npmjs.org",
        "docker.io", "registry-1.docker.io", "hub.docker.com", "ghcr.io",
        "pypi.org", "crates.io", "rubygems.org",

        // Platform documentation and identity
        "aka.ms", "learn.microsoft.com", "go.microsoft.com",
        "login.microsoftonline.com", "graph.microsoft.com",
        "id.atlassian.com", "api.atlassian.com", "auth.atlassian.com",
        "localhost"
    };

    /// <summary>
    /// SaaS suffixes whose leftmost label is a customer tenant. Do not add anything
    /// that hosts public code in a tenant label (users.noreply.github.com,
    /// *.blogspot.com, *.wordpress.com, *.netlify.app, *.vercel.app, *.herokuapp.com,
    /// *.firebaseapp.com, *.web.app) — those labels stay verbatim.
    /// </summary>
    private static readonly string[] TenantSuffixes =
    [
        "atlassian.net", "visualstudio.com", "ghe.com", "youtrack.cloud", "myjetbrains.com",
        "webhook.office.com", "github.io", "gitlab.io"
    ];

    /// <summary>
    /// The top-level-domain list, embedded as a resource and loaded lazily. When the
    /// resource is missing or cannot be read, MissingTldList is set and the fallback
    /// TLD test applies.
    /// </summary>
    internal const string TldResourceName = "Zensavex.Diagnostics.Scrubbing.tlds.txt";
    /// <summary>
    /// Lazy loads the list once, on the first TLD test, in a thread-safe way.
    /// </summary>
    private static readonly Lazy<HashSet<string>> TldSet = new(LoadTlds);
    /// <summary>
    /// Set only inside LoadTlds, so read it only after TldSet.Value has been forced.
    /// </summary>
    private static bool MissingTldList { get; set; }

    private static HashSet<string> LoadTlds()
    {
        // Internal-network suffixes that always count as TLDs.
        var tlds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "corp", "lan", "internal", "local", "intranet", "localdomain", "home"
        };

        try
        {
            using var stream = typeof(KnownHosts).Assembly.GetManifestResourceStream(TldResourceName);
            if (stream == null)
            {
                // The internal-network suffixes are still returned, so those stay TLDs even
                // without the list.
                MissingTldList = true;
                return tlds;
            }

            using var reader = new StreamReader(stream);
            while (reader.ReadLine() is { } line)
            {
                var entry = line.Trim();
                // Blank lines and lines starting with '#' are skipped; entries are trimmed before
                // being added.
                if (entry.Length != 0 && !entry.StartsWith('#'))
                {
                    tlds.Add(entry);
                }
            }
        }
        catch
        {
            MissingTldList = true;
        }

        return tlds;
    }

    public static bool IsPublic(string host)
    {
        // A trailing root dot is dropped, so "github.com." counts as "github.com".
        host = host.Trim().TrimEnd('.');
        return Public.Contains(host) || IsLoopback(host) || IsOurs(host);
    }

    public static bool IsLoopback(string host)
    {
        host = host.Trim('[', ']');
        return host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
               || host == "::1"
               || host == "0.0.0.0"
               || host.StartsWith("127.", StringComparison.Ordinal);
    }

    /// <summary>The product's own hosts stay verbatim.</summary>
    public static bool IsOurs(string host)
        => host.Equals("product-portal.example", StringComparison.OrdinalIgnoreCase)
           || host.EndsWith(".product-portal.example", StringComparison.OrdinalIgnoreCase)
           || host.Equals("product-home.example", StringComparison.OrdinalIgnoreCase)
           || host.EndsWith(".product-home.example", StringComparison.OrdinalIgnoreCase);

    public static string? TenantSuffix(string host)
    {
        foreach (var suffix in TenantSuffixes)
        {
            // The extra character requires at least one label before the dot, so a bare
            // "github.io" is no tenant.
            if (host.Length > suffix.Length + 1
                && host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase))
            {
                return suffix;
            }
        }

        return null;
    }

    public static bool IsTld(string label) => TldSet.Value.Contains(label);

    /// <summary>
    /// The scan-time TLD test: the loaded list, or — only when the list is missing —
    /// any all-letters label of at least two characters.
    /// </summary>
    public static bool IsTldOrFallback(string label)
        => IsTld(label) || (MissingTldList && label.Length >= 2 && label.All(char.IsAsciiLetter));

    /// <summary>The loaded list's size.</summary>
    internal static int TldCount => TldSet.Value.Count;

    /// <summary>
    /// The public hosts standing alone, longest first, not part of a longer host
    /// name or identifier.
    /// </summary>
    public static readonly Regex PublicHostPattern = new(
        @"(?<![\w.\-])(?:"
        + string.Join("|", Public.OrderByDescending(h => h.Length).Select(Regex.Escape))
        + @")(?![\w\-]|\.\w)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));
}
