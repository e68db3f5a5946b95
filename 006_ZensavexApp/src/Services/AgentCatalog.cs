using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Zensavex.App.Services;

/// <summary>
/// The agent catalog — Zensavex's bundled catalog of standard agents.
/// </summary>
public static partial class AgentCatalog
{
    /// <summary>The embedded resource: Zensavex's agents.json.</summary>
    internal const string ResourceName = "Zensavex.App.agents.json";

    /// <summary>
    /// The kinds and executables Zensavex does not take from the catalog, even if one of the file's
    /// own entries names them.
    /// </summary>
    private static readonly HashSet<string> ReservedKinds = new(StringComparer.Ordinal)
    {
        "claude", "codex", "opencode", "antigravity", "custom", "shell", "agy", "zensavex",
    };

    /// <summary>
    /// Null until the first read of Agents. After that it holds the vetted list, even when that
    /// list is empty.
    /// </summary>
    private static IReadOnlyList<CatalogAgent>? _agents;

    /// <summary>
    /// The catalog — agents.json's entries that pass the vetting below, in the file's order.
    ///
    /// Read once, on first use. Empty if the file is absent, malformed, or none of its
    /// entries survive the vetting.
    /// </summary>
    public static IReadOnlyList<CatalogAgent> Agents => _agents ??= Load();

    /// <summary>The catalog entry of one kind, or null if Zensavex's catalog has no such entry.</summary>
    public static CatalogAgent? Find(string? kind)
    {
        // A null or empty kind never matches, because every accepted kind has at least two
        // characters.
        if (string.IsNullOrEmpty(kind))
            return null;
        foreach (var agent in Agents)
            if (string.Equals(agent.Kind, kind, StringComparison.Ordinal))
                return agent;
        return null;
    }

    /// <summary>Whether Zensavex's catalog has an entry of this kind.</summary>
    public static bool IsCatalogKind(string? kind) => Find(kind) is not null;

    private static IReadOnlyList<CatalogAgent> Load()
    {
        try
        {
            // A build without the resource gives a null stream, which means an empty catalog
            // rather than an error.
            using var stream = typeof(AgentCatalog).Assembly.GetManifestResourceStream(ResourceName);
            if (stream is null)
                return Array.Empty<CatalogAgent>();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            // Load discards the problem list, so a rejected entry simply goes missing from the
            // catalog.
            return Parse(reader.ReadToEnd(), out _);
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
        {
            // Zensavex taking no agent from Zensavex's bundled catalog, never failing to boot on a
            // damaged resource.
            return Array.Empty<CatalogAgent>();
        }
    }

    /// <summary>
    /// Parses an agents.json document, vetted and in file order. A document without an
    /// "agents" array is none; a malformed entry is that one, named in <paramref name="problems"/>.
    /// </summary>
    internal static IReadOnlyList<CatalogAgent> Parse(string json, out IReadOnlyList<string> problems)
    {
        var accepted = new List<CatalogAgent>();
        var names = new List<string>();
        // Comments and trailing commas are tolerated. Any other malformed JSON throws
        // JsonException, which Load catches.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });
        // A root that is not an object, or has no "agents" array, rejects the whole document and
        // not a single entry.
        if (!document.RootElement.TryGetProperty("agents", out var entries) ||
            entries.ValueKind != JsonValueKind.Array)
        {
            problems = new[] { "no \"agents\" array" };
            return Array.Empty<CatalogAgent>();
        }
        var kinds = new HashSet<string>(StringComparer.Ordinal);
        var executables = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;
        foreach (var element in entries.EnumerateArray())
        {
            // The index counts from 1 and includes rejected entries, so each problem points at the
            // entry's position in the file.
            index++;
            var agent = Read(element, out var problem);
            if (agent is null)
            {
                names.Add($"entry {index}: {problem}");
                continue;
            }
            // One agent one tile: neither a kind nor an executable a second entry repeats.
            if (!kinds.Add(agent.Kind) || !executables.Add(agent.Executable))
            {
                names.Add($"entry {index} ({agent.Kind}): its kind or executable repeats an earlier entry");
                continue;
            }
            accepted.Add(agent);
        }
        problems = names;
        return new ReadOnlyCollection<CatalogAgent>(accepted);
    }

    /// <summary>Vets one entry; null, with the reason, if it is not safe to fit.</summary>
    private static CatalogAgent? Read(JsonElement element, out string problem)
    {
        // Callers read this only when the result is null, and every null return sets a reason
        // first.
        problem = string.Empty;
        if (element.ValueKind != JsonValueKind.Object)
        {
            problem = "not an object";
            return null;
        }
        var kind = Text(element, "kind");
        var name = Text(element, "name");
        var executable = Text(element, "executable");
        // Kinds such as "a" (too short) or "Kimi" (uppercase) fail the shape before the reserved
        // list is checked.
        if (kind is null || !KindShape().IsMatch(kind) || ReservedKinds.Contains(kind))
        {
            problem = "a missing, malformed or reserved kind";
            return null;
        }
        // The 40-character limit applies before trimming, so surrounding whitespace counts toward
        // it.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 40)
        {
            problem = "a missing or overlong name";
            return null;
        }
        // The reserved list is checked against executables as well, so an entry cannot take over a
        // built-in program under a new kind.
        if (executable is null || !ExecutableShape().IsMatch(executable) || ReservedKinds.Contains(executable))
        {
            problem = "a missing, malformed or reserved executable";
            return null;
        }
        // How the one prompt is carried.
        var prompt = CatalogPromptStyle.Typed;
        string? promptFlag = null;
        var promptAfterDashDash = true;
        if (element.TryGetProperty("prompt", out var promptObject) &&
            promptObject.ValueKind == JsonValueKind.Object)
        {
            // A missing or blank style falls to the "typed" case, because Text returns null for
            // both.
            switch (Text(promptObject, "style"))
            {
                case null or "typed":
                    prompt = CatalogPromptStyle.Typed;
                    break;
                case "positional":
                    prompt = CatalogPromptStyle.Positional;
                    // Only a literal JSON false turns the "--" separator off. A missing field, or
                    // any other value, keeps it on.
                    promptAfterDashDash = !promptObject.TryGetProperty("dashDash", out var dashDash) ||
                                          dashDash.ValueKind != JsonValueKind.False;
                    break;
                case "flag":
                    promptFlag = Text(promptObject, "flag");
                    if (promptFlag is null || !GluedFlagShape().IsMatch(promptFlag))
                    {
                        problem = "a prompt flag that is not a long flag ending in '='";
                        return null;
                    }
                    prompt = CatalogPromptStyle.Flag;
                    break;
                default:
                    problem = "an unknown prompt style";
                    return null;
            }
        }
        // Words drops non-string items and empty strings without reporting them, so they never
        // reach the shape checks.
        var promptFlags = Words(element, "promptFlags");
        var valueFlags = Words(element, "valueFlags");
        var carry = Words(element, "continue");
        if (promptFlags.Concat(valueFlags).Any(w => !FlagShape().IsMatch(w)))
        {
            problem = "a flag list holding something other than plain flags";
            return null;
        }
        // For example, ["--resume", "last"] is accepted, while ["last"] fails because its first
        // word is not a flag.
        if (carry.Count > 0 && (!FlagShape().IsMatch(carry[0]) || carry.Skip(1).Any(w => !ArgumentShape().IsMatch(w))))
        {
            problem = "a continue that is not a flag and its plain values";
            return null;
        }
        // Each sign-in command runs the agent's own executable with plain arguments — never
        // a shell line.
        IReadOnlyList<string> signInStatus = Array.Empty<string>();
        IReadOnlyList<string> signIn = Array.Empty<string>();
        if (element.TryGetProperty("signIn", out var signInObject) &&
            signInObject.ValueKind == JsonValueKind.Object)
        {
            signInStatus = Words(signInObject, "status");
            signIn = Words(signInObject, "login");
            // An absent status or login list passes, since StartsWithExecutable accepts an empty
            // list.
            if (!StartsWithExecutable(signInStatus, executable) || !StartsWithExecutable(signIn, executable) ||
                signInStatus.Concat(signIn).Any(w => !ArgumentShape().IsMatch(w)))
            {
                problem = "a sign-in command that does not run the agent's own executable with plain arguments";
                return null;
            }
        }
        var credentialVariables = Words(element, "credentialVariables");
        if (credentialVariables.Any(v => !VariableShape().IsMatch(v)))
        {
            problem = "a credential variable that is not a plain name";
            return null;
        }
        var questionMarkers = Words(element, "questionMarkers");
        // The bounds are 8 to 80 characters, and control characters are refused as well.
        if (questionMarkers.Any(m => m.Length < 8 || m.Length > 80 || m.Any(char.IsControl)))
        {
            problem = "a question marker shorter than 8 or longer than 80 characters";
            return null;
        }
        var docs = Text(element, "docs");
        // The comparison is ordinal, so only the lowercase scheme is accepted.
        if (docs is not null && !docs.StartsWith("https://", StringComparison.Ordinal))
        {
            problem = "a docs link that is not https";
            return null;
        }
        string? installMac = null, installWindows = null;
        if (element.TryGetProperty("install", out var install) && install.ValueKind == JsonValueKind.Object)
        {
            installMac = Text(install, "macos");
            installWindows = Text(install, "windows");
            // Each platform's line is checked on its own. Either one may be absent.
            if (new[] { installMac, installWindows }.Any(line => line is not null && (line.Length > 300 || line.Any(char.IsControl))))
            {
                problem = "an install line that is not one short line";
                return null;
            }
        }
        var icon = Text(element, "icon");
        // The length cap comes first, so the pattern never runs on more than 8000 characters.
        if (icon is not null &&
            (icon.Length > 8000 || !IconShape().IsMatch(icon)))
        {
            problem = "an icon that is not SVG path data";
            return null;
        }
        var color = Text(element, "color");
        if (color is not null && !ColorShape().IsMatch(color))
        {
            problem = "a colour that is not #RRGGBB";
            return null;
        }
        // Vendor and Verified are stored as given, with no check beyond being a non-blank string.
        return new CatalogAgent
        {
            Kind = kind,
            Name = name.Trim(),
            Executable = executable,
            Vendor = Text(element, "vendor"),
            Docs = docs,
            InstallMac = installMac,
            InstallWindows = installWindows,
            Prompt = prompt,
            PromptAfterDashDash = promptAfterDashDash,
            PromptFlag = promptFlag,
            PromptFlags = promptFlags,
            ValueFlags = valueFlags,
            Continue = carry,
            SignInStatus = signInStatus,
            SignIn = signIn,
            CredentialVariables = credentialVariables,
            QuestionMarkers = questionMarkers,
            Icon = icon,
            Color = color,
            Verified = Text(element, "verified"),
        };
    }

    /// <summary>
    /// Whether a command's first word names the agent's own executable. A catalog agent's
    /// sign-in commands run that executable and nothing else.
    /// </summary>
    private static bool StartsWithExecutable(IReadOnlyList<string> words, string executable) =>
        words.Count == 0 || string.Equals(words[0], executable, StringComparison.Ordinal);

    /// <summary>A non-empty string field, or null.</summary>
    private static string? Text(JsonElement element, string name)
    {
        // A field that is missing or not a string reads as null, just like a blank one.
        if (!element.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String)
            return null;
        var text = value.GetString();
        // Non-blank text is returned untrimmed. For kind and executable, the shape patterns then
        // rule out any whitespace.
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>The non-empty strings of a word list; empty when the field is not one.</summary>
    private static IReadOnlyList<string> Words(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        // Whitespace-only words are kept here, unlike in Text. The callers' patterns then decide
        // whether they pass.
        var words = new List<string>();
        foreach (var item in value.EnumerateArray())
            if (item.ValueKind == JsonValueKind.String &&
                item.GetString() is { Length: > 0 } word)
                words.Add(word);
        return words;
    }

    /// <summary>
    /// A letter followed by 1 to 23 more characters, giving 2 to 24 in total.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[a-z][a-z0-9-]{1,23}$")]
    private static partial System.Text.RegularExpressions.Regex KindShape();

    /// <summary>
    /// A letter followed by up to 31 more characters, giving 1 to 32 in total.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[a-z][a-z0-9._-]{0,31}$")]
    private static partial System.Text.RegularExpressions.Regex ExecutableShape();

    /// <summary>
    /// One or two dashes, then letters, digits and hyphens, such as "-p" or "--model". No '=' or
    /// value is allowed.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^--?[A-Za-z0-9][A-Za-z0-9-]*$")]
    private static partial System.Text.RegularExpressions.Regex FlagShape();

    /// <summary>
    /// Lowercase only, with the '=' last, so the prompt is joined directly onto the flag.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^--[a-z][a-z0-9-]*=$")]
    private static partial System.Text.RegularExpressions.Regex GluedFlagShape();

    /// <summary>
    /// Either a plain value such as "auth/status" or "key=v", or a plain flag.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._:/=-]*$|^--?[A-Za-z0-9][A-Za-z0-9-]*$")]
    private static partial System.Text.RegularExpressions.Regex ArgumentShape();

    /// <summary>
    /// Uppercase environment-style names of 2 to 64 characters, such as "API_KEY".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Z][A-Z0-9_]{1,63}$")]
    private static partial System.Text.RegularExpressions.Regex VariableShape();

    /// <summary>SVG path data: path commands, numbers, commas and signs — no markup, no references, no CSS.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[MmLlHhVvCcSsQqTtAaZz0-9 ,.+-]+$")]
    private static partial System.Text.RegularExpressions.Regex IconShape();

    /// <summary>
    /// Exactly six hex digits. Short forms such as #FFF and alpha forms are rejected.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^#[0-9A-Fa-f]{6}$")]
    private static partial System.Text.RegularExpressions.Regex ColorShape();
}
