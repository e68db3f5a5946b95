using System.Text;

namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>An MCP server install line as Zensavex can run it: the server's name and either its
/// remote address (<see cref="McpInstallTransport.Http"/>, <see cref="McpInstallTransport.Sse"/>) or
/// the local command that starts it (<see cref="McpInstallTransport.Stdio"/>).</summary>
public sealed record McpInstallSpec(
    string Name,
    McpInstallTransport Transport,
    string? Url,
    IReadOnlyList<string> Command);

/// <summary>
/// Reads the directory's Claude Code install line for an MCP server (<c>claude mcp add ...</c>) and
/// turns it into each harness's own <c>mcp add</c> arguments. Only a line Zensavex can run as it
/// stands is accepted: one that needs the user's own values (keys, headers, environment, a
/// placeholder) is not, and neither is anything that is not <c>claude mcp add</c>.
/// </summary>
public static class McpInstallCommandParser
{
    /// <summary>The install line of a directory command text: its first line that starts with
    /// <c>claude mcp add</c>, trimmed; null when the text has none.</summary>
    public static string? CommandLine(string? claudeCodeCommand) =>
        Lines(claudeCodeCommand).FirstOrDefault(IsAddLine);

    /// <summary>Whatever the directory's command text says besides its install line (the setup
    /// steps around it), or null when there is nothing else.</summary>
    public static string? SetupNotes(string? claudeCodeCommand)
    {
        var command = CommandLine(claudeCodeCommand);
        var rest = Lines(claudeCodeCommand)
            .Where(l => l != command)
            .Select(l => l.TrimStart('#', ' ').Trim())
            .Where(l => l.Length > 0)
            .ToList();
        return rest.Count == 0 ? null : string.Join("\n", rest);
    }

    /// <summary>The server an install line adds, or null when the line is not one Zensavex runs.</summary>
    public static McpInstallSpec? Parse(string? commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine) || Tokenize(commandLine.Trim()) is not { } tokens)
        {
            return null;
        }
        if (tokens.Count < 4 || tokens[0] != "claude" || tokens[1] != "mcp" || tokens[2] != "add")
        {
            return null;
        }

        string? transport = null;
        var positional = new List<string>();
        List<string>? command = null;
        for (var i = 3; i < tokens.Count; i++)
        {
            var token = tokens[i];
            if (token == "--")
            {
                command = tokens.Skip(i + 1).ToList();
                break;
            }
            if (token.StartsWith("--transport=", StringComparison.Ordinal))
            {
                transport = token["--transport=".Length..];
            }
            else if (token is "--transport" or "-t")
            {
                if (++i >= tokens.Count) return null;
                transport = tokens[i];
            }
            else if (token is "--scope" or "-s")
            {
                // The scope is the target's to choose, so the line's own is dropped.
                if (++i >= tokens.Count) return null;
            }
            else if (token.StartsWith("--scope=", StringComparison.Ordinal))
            {
            }
            else if (token.StartsWith('-'))
            {
                // --env, --header and anything else carry values the user must supply or that
                // Zensavex does not know how to pass on.
                return null;
            }
            else
            {
                positional.Add(token);
            }
        }

        // A placeholder anywhere means the line needs the user's own value.
        if (tokens.Any(HasPlaceholder))
        {
            return null;
        }
        if (positional.Count == 0 || !ValidName(positional[0]))
        {
            return null;
        }
        var name = positional[0];

        var kind = transport?.ToLowerInvariant();
        switch (kind)
        {
            case "http" or "sse":
                if (command is not null || positional.Count != 2 || !IsHttpUrl(positional[1]))
                {
                    return null;
                }
                return new McpInstallSpec(name,
                    kind == "sse" ? McpInstallTransport.Sse : McpInstallTransport.Http,
                    positional[1], Array.Empty<string>());

            case null or "stdio":
                // Without a transport Claude reads a URL as nothing but a command, so a bare URL
                // is refused rather than guessed at.
                var run = command ?? positional.Skip(1).ToList();
                if (command is not null && positional.Count != 1 || run.Count == 0 || IsHttpUrl(run[0]))
                {
                    return null;
                }
                return new McpInstallSpec(name, McpInstallTransport.Stdio, null, run);

            default:
                return null;
        }
    }

    /// <summary><c>claude mcp add</c> arguments for the server at <paramref name="scope"/>.</summary>
    public static string[] ClaudeArguments(McpInstallSpec spec, string scope) => spec.Transport switch
    {
        McpInstallTransport.Stdio => ["mcp", "add", "--scope", scope, spec.Name, "--", .. spec.Command],
        McpInstallTransport.Sse => ["mcp", "add", "--transport", "sse", "--scope", scope, spec.Name, spec.Url!],
        _ => ["mcp", "add", "--transport", "http", "--scope", scope, spec.Name, spec.Url!],
    };

    /// <summary><c>codex mcp add</c> arguments for the server, or null when Codex cannot speak its
    /// transport (SSE).</summary>
    public static string[]? CodexArguments(McpInstallSpec spec) => spec.Transport switch
    {
        McpInstallTransport.Stdio => ["mcp", "add", spec.Name, "--", .. spec.Command],
        McpInstallTransport.Http => ["mcp", "add", spec.Name, "--url", spec.Url!],
        _ => null,
    };

    private static IEnumerable<string> Lines(string? text) =>
        (text ?? string.Empty).Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);

    private static bool IsAddLine(string line) =>
        line.StartsWith("claude mcp add ", StringComparison.Ordinal);

    private static bool ValidName(string name) =>
        name.Length is > 0 and <= 64 && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.');

    private static bool IsHttpUrl(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    private static bool HasPlaceholder(string token) =>
        token.Contains('<') || token.Contains('>') || token.Contains('$')
        || token.Contains("YOUR_", StringComparison.OrdinalIgnoreCase);

    /// <summary>Splits a line the way a POSIX shell splits words, honouring single and double
    /// quotes and backslash escapes; null for an unterminated quote or shell syntax (pipes,
    /// redirects, command separators) that is more than one plain command.</summary>
    private static List<string>? Tokenize(string line)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        var inToken = false;
        char? quote = null;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quote is { } q)
            {
                if (c == q)
                {
                    quote = null;
                }
                else if (c == '\\' && q == '"' && i + 1 < line.Length && line[i + 1] is '"' or '\\')
                {
                    current.Append(line[++i]);
                }
                else
                {
                    current.Append(c);
                }
                continue;
            }
            switch (c)
            {
                case '\'' or '"':
                    quote = c;
                    inToken = true;
                    break;
                case '\\' when i + 1 < line.Length:
                    current.Append(line[++i]);
                    inToken = true;
                    break;
                case '|' or ';' or '&' or '`':
                    return null;
                default:
                    if (char.IsWhiteSpace(c))
                    {
                        if (inToken)
                        {
                            tokens.Add(current.ToString());
                            current.Clear();
                            inToken = false;
                        }
                    }
                    else
                    {
                        current.Append(c);
                        inToken = true;
                    }
                    break;
            }
        }
        if (quote is not null)
        {
            return null;
        }
        if (inToken)
        {
            tokens.Add(current.ToString());
        }
        return tokens;
    }
}
